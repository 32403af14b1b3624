/*
 * Internal interfaces for call update messages. A message holds a list of items. Each item can
 * give its full state, apply an Operation from an ActiveConnection, or update from an entity, and
 * returns an item.
 */
using System.Collections.Generic;
using MyPhone.Notifications;

namespace MyPhoneServer.Common;

    internal interface ICallUpdaterMessage<TExtensionType, TMessageTypeItem> where TMessageTypeItem : ICallUpdaterItem<TExtensionType, TMessageTypeItem>
    {
        List<TMessageTypeItem> Items { get; }
    }

    internal interface ICallUpdaterItem<TExtensionType, TMessageTypeItem>
    {
        TMessageTypeItem GetFullState();
        TMessageTypeItem UpdateCalls(Operation op, SOLLAVEX.Configuration.ActiveConnection ac);
        TMessageTypeItem Update(TExtensionType entity);
    }
