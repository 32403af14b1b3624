/*
 * Describes a SIP device by its id, registrar, peer, provisioning link and phone web password, and
 * prints all five through the ToString and PrintMembers pair.
 */
using System.Runtime.Serialization;
using System.Text;

namespace XAPI.Models;

[DataContract(Name = "SipDevice")]
public record XSipDevice
{
    [DataMember]
    public int Id { get; set; }

    [DataMember]
    public XPhoneRegistrar Registrar { get; set; }

    [DataMember]
    public XPeer DN { get; set; }

    [DataMember]
    public string ProvLink { get; set; }

    [DataMember]
    public string PhoneWebPassword { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(XSipDevice));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');

        return builder.ToString();
    }

    /// <inheritdoc/>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        // Throws when the stack is nearly exhausted, since Registrar and DN print through their
        // own ToString and may nest further.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Id = ");
        // Id is a non-nullable int, so it always prints a number, which is 0 when it was never
        // set.
        builder.Append(Id.ToString());
        builder.Append(", Registrar = ");
        builder.Append(Registrar);
        builder.Append(", DN = ");
        builder.Append(DN);
        builder.Append(", ProvLink = ");
        builder.Append(ProvLink);
        builder.Append(", PhoneWebPassword = ");
        builder.Append(PhoneWebPassword);

        return true;
    }
}
