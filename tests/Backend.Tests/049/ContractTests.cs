using System.Reflection;
using MyPhone.Notifications;
using ProtoBuf;
using Xunit;

namespace Backend.Tests.Part049;

public class ContractTests
{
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
            var back = BaseMessageProcessor.FromGenericMessage(Serializer.Deserialize<GenericMessage>(wire));
            Assert.IsType(slot.PropertyType, back);
            Assert.Equal(slot.PropertyType.Name, BaseMessageProcessor.NameFromMessageId(tag));
        }
    }
}
