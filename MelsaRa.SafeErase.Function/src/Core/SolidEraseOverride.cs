using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// The solid erase mode: with it on, a partition on an SSD is wiped with the solid method instead
/// of the chosen one (the same choice as EraseMethodSelector makes).
/// </summary>
public static class SolidEraseOverride
{
  public static EraseMethod GetEffectiveMethod(PartitionTarget target, EraseMethod method, bool solidErase)
    => EraseMethodSelector.ResolveMethod(method, target.DiskType == XmlDiskType.SSD, solidErase);

  /// <summary>
  /// Appends the override hint when the target's effective method is not the one chosen; any other
  /// message is returned as it is.
  /// </summary>
  public static string Annotate(string message, EraseTarget target, EraseMethod selectedMethod, bool solidErase)
    => target is PartitionTarget partition && GetEffectiveMethod(partition, selectedMethod, solidErase) != selectedMethod
      ? message + " " + Strings.SolidEraseOverride
      : message;
}
