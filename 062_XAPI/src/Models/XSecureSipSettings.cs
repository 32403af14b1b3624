/*
 * Holds the private key and certificate for secure SIP as two concealed data files and prints both
 * through the ToString and PrintMembers pair.
 */
using System.Runtime.Serialization;
using System.Text;

namespace XAPI.Models;

/// <summary>
/// Represents the current and desired 3cxsecuresip settings.
/// </summary>
[DataContract(Name = "SecureSipSettings")]
public record XSecureSipSettings
{
    /// <summary>
    /// The current private key file.
    /// </summary>
    [DataMember]
    public XConcealedDataFile PrivateKey { get; set; }

    /// <summary>
    /// The current certificate.
    /// </summary>
    [DataMember]
    public XConcealedDataFile Certificate { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(XSecureSipSettings));
        builder.Append(" { ");
        // PrintMembers always returns true here, so the output always ends with a space before the
        // closing brace.
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');

        return builder.ToString();
    }

    /// <inheritdoc/>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("PrivateKey = ");
        // Each file prints through its own ToString, and a null file adds nothing after the equals
        // sign.
        builder.Append(PrivateKey);
        builder.Append(", Certificate = ");
        builder.Append(Certificate);

        return true;
    }
}
