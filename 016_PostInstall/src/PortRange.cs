/*
 * Immutable inclusive port range; the one-port constructor sets MinPort equal to MaxPort. The
 * default value of the struct is 0-0.
 */
using System;
using System.Globalization;

namespace PostInstall;

public struct PortRange
{
    public PortRange(ushort port)
    {
        MinPort = port;
        MaxPort = port;
    }

    public PortRange(ushort minPort, ushort maxPort)
    {
        // Reversed bounds throw, while equal bounds are allowed and form a single port.
        if (minPort > maxPort)
        {
            throw new ArgumentException("MinPort can not be greater than MaxPort");
        }

        MinPort = minPort;
        MaxPort = maxPort;
    }

    /// <summary>The <paramref name="length"/> ports from <paramref name="minPort"/> on.</summary>
    public static PortRange CreateFromLenght(ushort minPort, ushort length) => new(minPort, (ushort)(minPort + length - 1));

    public ushort MinPort { get; }
    public ushort MaxPort { get; }

    public override string ToString()
    {
        // A single port prints as "5060" and a range as "10000-10010", both in invariant culture.
        if (MinPort == MaxPort)
        {
            return MinPort.ToString(CultureInfo.InvariantCulture);
        }
        return MinPort.ToString(CultureInfo.InvariantCulture) + "-" + MaxPort.ToString(CultureInfo.InvariantCulture);
    }
}
