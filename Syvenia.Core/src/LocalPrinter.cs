/*
 * Records for local printers with sharing and default flags, and remote printers tied to an owner,
 * a machine and a local name.
 */
namespace Syvenia.Core;

public sealed record LocalPrinter(string Name, bool Shared, bool IsDefault);
public sealed record RemotePrinter(
    string DeviceId, string Owner, string PcName, string Name, bool Online, string LocalName);
