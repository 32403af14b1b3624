/*
 * Maps codec names to E-model factors that MediaStat looks up by exact, case-sensitive name; an
 * unlisted codec scores 0.
 */
namespace _BRIVOLIA.QualityMonitor
{
    using System.Collections.Generic;

    public class Codecs
    {
        // ITU.T G.107.1
        public static readonly Dictionary<string, Factor> Values = new Dictionary<string, Factor>
        {
            { "PCMU", new Factor(false, 0, 10) },
            { "PCMA", new Factor(false, 0, 10) },
            { "G729", new Factor(false, 10, 19.0) },
            { "G722", new Factor(true, 5.0, 7.1) },
            { "opus", new Factor(true, 16, 17.0) }
        };

        /// <summary>
        /// Wideband selects the 120-point R scale, while Ie and Bpl set the loss impairment.
        /// </summary>
        public record Factor(bool Wideband, double Ie, double Bpl);
    }
}
