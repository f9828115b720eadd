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
  ebtBusTypeFileBackedVirtual
}
