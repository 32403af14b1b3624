/*
 * Supplies the IVR types to the call updater: each IVR becomes an IVRInfo, and a deletion is an
 * Updated message with one item marked Deleted. The state covers all IVRs except those numbered
 * "QCB".
 */
using System;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common;

internal class IVRUpdater : CallUpdater<IVR, MyPhone.Notifications.IVRs,IVRInfo>
{
    protected override IVRInfo? buildItem(IVR entity)
    {
        return new IVRInfo(entity);
    }

    protected override IVRs buildDeleteItemMessage(int id)
    {
        var res = buildRootMessageType(ActionType.Updated);
        res.Items.Add(new IVRInfo() { Action = ActionType.Deleted, Id = id });
        return res;
    }

    protected override IVRs buildRootMessageType(ActionType type)
    {
        return new IVRs() { Action = type };
    }

    protected override IArrayDisposer<IVR>? getAllEntities()
    {
        return PhoneSystem.Root.GetIVRs().GetDisposer(x => x.Number != "QCB");
    }
}
