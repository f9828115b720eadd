namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models;

/// <summary>
/// The bus a disk is attached by, as far as the erase targets tell them apart.
/// </summary>
public enum XmlBusType
{
  ebtUnknown,
  ebtBusTypeUsb,
  ebtBusTypeSd,
  ebtBusTypeMmc,
  ebtBusTypeFileBackedVirtual,

  /// <summary>
  /// The BlueCon device's data partition, where the WinApp keeps the reports in BlueCon mode. The
  /// engine's disk list (ManagedMethods) reports no such bus.
  /// </summary>
  MultiData
}
