/*
 * Defines interfaces for messages that carry an optional Id and ActionType. They come either as a
 * single item that takes a full update and returns a T, or as a list of items.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace MyPhone.Notifications
{
    public interface IExtensibleExt
    {
        int? Id { get; set; }
        ActionType? Action { get; set; }
    }
    public interface IExtensibleExtGeneric<T> : IExtensibleExt
    {
        T CompareAndUpdate(T fullUpdate);
    }

    public interface IExtensibleExtList<T> : IExtensibleExt
    {
        List<T> Items { get; }
    }
}
