/*
 * Checks the message envelope contract. Every IExtensible property of GenericMessage is a slot: a
 * default payload of that type must wrap into an envelope whose MessageId is the slot's
 * ProtoMember tag, survive protobuf serialization, unwrap to the same type and map back to the
 * type's name. A second test checks that the wire date type drops sub-second parts.
 */
using System.Reflection;
using MyPhone.Notifications;
using ProtoBuf;
using Xunit;

namespace Backend.Tests.Part049;

public class ContractTests
{
    /// <summary>
    /// Slots are found by property type alone, so a new IExtensible property on GenericMessage is
    /// put under test without changing this file.
    /// </summary>
    static IEnumerable<PropertyInfo> Slots() =>
        typeof(GenericMessage).GetProperties().Where(p => p.PropertyType.IsAssignableTo(typeof(IExtensible)));

    [Fact]
    public void EverySlotRoundTripsThroughTheEnvelope()
    {
        foreach (var slot in Slots())
        {
            var tag = slot.GetCustomAttribute<ProtoMemberAttribute>()!.Tag;
            var payload = (IExtensible)Activator.CreateInstance(slot.PropertyType)!;
            var envelope = BaseMessageProcessor.ToGenericMessage(payload);
            Assert.Equal(tag, envelope.MessageId);
            using var wire = new MemoryStream();
            Serializer.Serialize(wire, envelope);
            wire.Position = 0;
            // The envelope is read back from the serialized bytes before unwrapping, so the test
            // covers the wire form and not just the in-memory object.
            var back = BaseMessageProcessor.FromGenericMessage(Serializer.Deserialize<GenericMessage>(wire));
            Assert.IsType(slot.PropertyType, back);
            Assert.Equal(slot.PropertyType.Name, BaseMessageProcessor.NameFromMessageId(tag));
        }
    }

    [Fact]
    public void WireDateTimeConvertsBothWaysAtSecondPrecision()
    {
        var time = new System.DateTime(2026, 5, 4, 3, 2, 1, 789, DateTimeKind.Utc);
        MyPhone.Notifications.DateTime wire = time;
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, wire);
        stream.Position = 0;
        System.DateTime back = Serializer.Deserialize<MyPhone.Notifications.DateTime>(stream);
        // The 789 milliseconds are lost on the way: the value read back equals the input with its
        // sub-second part removed.
        Assert.Equal(time.AddMilliseconds(-789), back);
    }
}
