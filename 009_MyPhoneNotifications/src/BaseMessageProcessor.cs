/*
 * Turns typed chat payloads into a GenericMessage envelope and back, using two tables built once
 * by reflection over GenericMessage's properties whose type implements IExtensible. One table maps
 * a payload type to a compiled builder, and the other maps a ProtoMember tag to the property's
 * type name and getter. Both are built in the static initializer, so a property without
 * ProtoMember, or two properties sharing a type or tag, makes the first use of the class throw.
 */
using System.Linq.Expressions;
using System.Reflection;
using ProtoBuf;

namespace MyPhone.Notifications;

public static class BaseMessageProcessor
{
    /// <summary>
    /// Matches the exact runtime type only; an unknown type yields an empty envelope with no
    /// MessageId, which FromGenericMessage then rejects.
    /// </summary>
    public static GenericMessage ToGenericMessage(IExtensible message)
    {
        if (serializers.TryGetValue(message.GetType(), out var serialize))
        {
            return serialize(message);
        }

        return new GenericMessage();
    }

    public static IExtensible FromGenericMessage(GenericMessage message)
    {
        var messageId = message.MessageId ?? throw new Exception("MessageId expected");

        // Unknown ids return the envelope itself; a known id whose property is unset returns null.
        if (!intToMessages.TryGetValue(messageId, out var unpack))
        {
            return message;
        }

        return unpack.Item2(message);
    }

    /// <summary>
    /// Returns the property type's Name without namespace, or an empty string for an unknown id.
    /// </summary>
    public static string NameFromMessageId(int messageId)
    {
        if (intToMessages.TryGetValue(messageId, out var info))
        {
            return info.Name;
        }

        return string.Empty;
    }

    private static readonly Dictionary<Type, Func<IExtensible, GenericMessage>> serializers =
        typeof(GenericMessage)
            .GetProperties()
            .Where(prop => prop.PropertyType.IsAssignableTo(typeof(IExtensible)))
            .ToDictionary(prop => prop.PropertyType, prop =>
            {
                var arg = Expression.Parameter(typeof(IExtensible));
                var newGenericMessage = typeof(GenericMessage);
                // Builds new GenericMessage { Prop = arg as PropType, MessageId = (int?)tag }; the
                // tag is read once here and compiled in as a constant.
                return Expression.Lambda<Func<IExtensible, GenericMessage>>(
                        Expression.MemberInit(Expression.New(newGenericMessage),
                            Expression.Bind(prop, Expression.TypeAs(arg, prop.PropertyType)),
                            Expression.Bind(
                                newGenericMessage.GetProperty(nameof(GenericMessage.MessageId))
                                ?? throw new Exception("MessageId prop expected"),
                                Expression.Convert(
                                    Expression.Constant(
                                        prop.GetCustomAttribute<ProtoMemberAttribute>()?.Tag ??
                                        throw new Exception("ProtoMemberAttribute expected")), typeof(int?)))), arg)
                    .Compile();
            });

    private static readonly Dictionary<int, (string Name, Func<GenericMessage, IExtensible>)> intToMessages =
        typeof(GenericMessage)
            .GetProperties()
            .Where(prop => prop.PropertyType.IsAssignableTo(typeof(IExtensible)))
            .ToDictionary(
                prop => prop.GetCustomAttribute<ProtoMemberAttribute>()?.Tag ??
                        throw new Exception("ProtoMemberAttribute expected"),
                prop =>
                {
                    var arg = Expression.Parameter(typeof(GenericMessage));
                    return (prop.PropertyType.Name, Expression.Lambda<Func<GenericMessage, IExtensible>>(
                        Expression.Property(arg, prop), arg
                    ).Compile());
                });
}
