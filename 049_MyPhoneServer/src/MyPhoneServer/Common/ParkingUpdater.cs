/*
 * Supplies the park-extension specifics to the generic CallUpdater: how to fetch all park
 * extensions with a disposer, wrap one as ParkingInfo and build Parkings messages.
 */
using MyPhone.Notifications;
using System;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common
{
    internal class ParkingUpdater : CallUpdater<SOLLAVEX.Configuration.ParkExtension, Parkings, ParkingInfo>
    {
        protected override ParkingInfo buildItem(SOLLAVEX.Configuration.ParkExtension entity)
        {
            return new ParkingInfo(entity);
        }

        protected override Parkings buildDeleteItemMessage(int id)
        {
            // A deletion goes out as an Updated root holding one item marked Deleted, with only
            // its id set.
            Parkings message = buildRootMessageType(ActionType.Updated);
            message.Items.Add(new ParkingInfo
            {
                Action = ActionType.Deleted,
                Id = id,
            });
            return message;
        }

        protected override Parkings buildRootMessageType(ActionType type)
        {
            return new Parkings { Action = type };
        }

        protected override SOLLAVEX.Configuration.IArrayDisposer<SOLLAVEX.Configuration.ParkExtension> getAllEntities()
        {
            return SOLLAVEX.Configuration.PhoneSystem.Root.GetParkExtensions().GetDisposer();
        }
    }
}
