/*
 * Wraps WMI calls to the Storage namespace. FindFirst runs a query and keeps one result. Invoke
 * calls a method on that object and returns null on success or an error text, built from
 * ReturnValue and any ExtendedStatus message.
 */
using System.Management;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Helpers over the Windows Storage Management API (<c>MSFT_Volume</c>) through System.Management.
/// </summary>
internal static class StorageManagementApi
{
  internal const string StorageNamespace = @"\\.\root\Microsoft\Windows\Storage";

  internal static ManagementObject FindFirst(ManagementScope scope, string query)
  {
    using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
    using (var results = searcher.Get())
    {
      ManagementObject first = null;
      foreach (ManagementBaseObject item in results)
      {
        // Every other result is disposed here, so only the returned object stays alive, and the
        // caller must dispose it.
        if (first is null && item is ManagementObject managementObject)
          first = managementObject;
        else
          item.Dispose();
      }
      return first;
    }
  }

  /// <summary>
  /// Invokes a method with success judged by ReturnValue. A non-zero value is reported together
  /// with the text in ExtendedStatus, when there is any.
  /// </summary>
  internal static string Invoke(
    ManagementObject obj,
    string method,
    Action<ManagementBaseObject> setParameters,
    Action<ManagementBaseObject> readResult = null)
  {
    // With no setter, null parameters are passed, so the method is called without input arguments.
    using (ManagementBaseObject inParams = setParameters is null ? null : obj.GetMethodParameters(method))
    {
      setParameters?.Invoke(inParams);
      using (ManagementBaseObject outParams = obj.InvokeMethod(method, inParams, options: null))
      {
        // A missing ReturnValue reads as 0 and so counts as success.
        uint returnValue = ToUInt32(outParams["ReturnValue"]);
        if (returnValue != 0)
          return DescribeError(method, returnValue, outParams);
        readResult?.Invoke(outParams);
        return null;
      }
    }
  }

  private static string DescribeError(string method, uint returnValue, ManagementBaseObject result)
  {
    try
    {
      // A ManagementException while reading the extended status falls back to the message with
      // only the code.
      var extended = result.Properties["ExtendedStatus"]?.Value as ManagementBaseObject;
      string message = extended?["Message"]?.ToString();
      if (!string.IsNullOrWhiteSpace(message))
        return $"{method} failed ({returnValue}): {message.Trim()}";
    }
    catch (ManagementException)
    {
    }
    return $"{method} failed ({returnValue})";
  }

  private static uint ToUInt32(object value)
    => value is null ? 0 : Convert.ToUInt32(value);
}
