/*
 * Describes a firmware entry: its identity, its locally installed version and the alternative
 * firmware builds offered for it.
 */
using _BRIVOLIA.Firmwares;
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Items;

public interface IFirmware
{
    string Revision { get; }
    string Name { get; }
    string Description { get; }
    string LocalVersion { get; }
    List<FirmwareAlternative> FirmwareAlternatives { get; }
}
