/*
 * Wraps one agent client in synchronous methods that each build a string-keyed payload, send it
 * under a fixed message-type name, block on the task's Result and read one named entry from the
 * reply. Most wrappers catch every exception and fall back to a per-method default (false, 0, -1,
 * 1, an empty collection or a new property object), so an agent-reported failure and a transport
 * failure look the same to the caller. Typed values are read through GetFromPayload, which accepts
 * both Json.NET tokens and ordinary boxed values. ConnectAsync, SendRequestAsync, EraseRegion and
 * EraseDisk pass a caller's cancellation token, and the other request wrappers send
 * CancellationToken.None.
 */
using System;
using System.Collections.Generic;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Agent.Models;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using System.Linq;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.Base;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MelsaRa.SafeErase.Function.Agent.Communication;

public class NamedPipeAgentClient : IDisposable
{
    /// <summary>
    /// The single inner client that every request, cancel and progress subscription goes through,
    /// and that Dispose releases.
    /// </summary>
    private readonly SafeEraseAgentClient _client;
    /// <summary>
    /// Set at the end of Dispose, so a second call returns at once.
    /// </summary>
    private bool _disposed;
    private readonly CancellationTokenSource _operationCts;

    public NamedPipeAgentClient()
    {
        _client = new SafeEraseAgentClient(".");
    }

    /// <summary>
    /// Subscriptions are forwarded to the inner client's event, so handlers attach to it directly
    /// and this class keeps no handler list of its own.
    /// </summary>
    public event EventHandler<ProgressEventArgs> ProgressChanged
    {
        add => _client.ProgressChanged += value;
        remove => _client.ProgressChanged -= value;
    }

    public async Task ConnectAsync(int timeoutMs, CancellationToken cancellationToken = default)
    {
        await _client.ConnectAsync(timeoutMs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Asks the agent to stop a running request (its id comes with each progress update).</summary>
    public void CancelRequest(string requestId) => _client.SendCancel(requestId);

    // Expose IsConnected property
    public bool IsConnected => _client.IsConnected;

    /// <summary>
    /// Asynchronous pass-through with no catch: unlike the wrappers below, faults and cancellation
    /// reach the caller.
    /// </summary>
    public System.Threading.Tasks.Task<AgentResponse> SendRequestAsync(string messageType, Dictionary<string, object> payload, CancellationToken cancellationToken)
    {
        return _client.SendRequestAsync(messageType, payload, cancellationToken);
    }

    #region IJobLogWriter methods
    /// <summary>
    /// Converts one reply value to T; a null value gives default(T), so a missing number reads as 0
    /// and a missing flag as false.
    /// </summary>
    private static T? GetFromPayload<T>(object? value)
    {
        if (value == null)
            return default;

        if (value is JToken jt)
            return jt.Value<T>();

        // Plain boxed values go through Convert.ChangeType, so a boxed 42L read as int gives 42,
        // while a value outside T's range or of an unconvertible type throws, and the calling
        // wrapper's catch then returns its default.
        return (T?)Convert.ChangeType(value, typeof(T));
    }

    private static int GetInt32FromPayload(object? value) => GetFromPayload<int>(value);
    private static uint GetUInt32FromPayload(object? value) => GetFromPayload<uint>(value);
    private static long GetInt64FromPayload(object? value) => GetFromPayload<long>(value);
    private static bool GetBooleanFromPayload(object? value) => GetFromPayload<bool>(value);

    /// <summary>
    /// Only a JArray yields strings; null or any other runtime type, including an already-built
    /// string[], gives an empty array.
    /// </summary>
    private static string[] GetStringArrayFromPayload(object? value)
    {
        if (value == null)
            return Array.Empty<string>();

        if (value is JArray ja)
            return ja.Values<string>().ToArray()! ?? Array.Empty<string>();

        return Array.Empty<string>();
    }

    public bool WriteToLog(string logEntry)
    {
        try
        {
            var payload = new Dictionary<string, object> { { "logEntry", logEntry } };
            // Blocking on Result waits until the agent answers, and a faulted task throws here;
            // the catch below absorbs that and returns false.
            var response = _client.SendRequestAsync("WriteToLog", payload, CancellationToken.None).Result;
            return response.Success;
        }
        catch
        {
            return false;
        }
    }

    public int DelFromWebcacheV01(string path, string toDelete)
    {
        try
        {
            var payload = new Dictionary<string, object>
            {
                { "path", path },
                { "toDelete", toDelete }
            };
            var response = _client.SendRequestAsync("DelFromWebcacheV01", payload, CancellationToken.None).Result;

            // A success reply without a "result" entry is treated the same as a failed request.
            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("result", out var resultObj))
            {
                return GetInt32FromPayload(resultObj);
            }

            // 1 is the failure value for both an unusable reply and an exception; any other value
            // comes from the agent's "result" entry.
            return 1; // Error
        }
        catch
        {
            return 1;
        }
    }

    public List<string> WhoIsLocking(string path)
    {
        try
        {
            var payload = new Dictionary<string, object> { { "path", path } };
            var response = _client.SendRequestAsync("WhoIsLocking", payload, CancellationToken.None).Result;

            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("processes", out var processesObj))
            {
                // A reply without a "processes" entry, or a null conversion, gives an empty list,
                // so an empty result can also mean the request failed.
                return Helper.GetObjectFromPayload<List<string>>(processesObj) ?? new List<string>();
            }

            return new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }
    #endregion

    #region Additional methods for native eal functionality

    public bool Ping()
    {
        try
        {
            // A null payload is sent; the outcome depends only on the reply's Success flag.
            var response = _client.SendRequestAsync("Ping", null, CancellationToken.None).Result;
            return response.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The protocol and product version the agent reports; null when it can't be asked.
    /// </summary>
    public AgentVersionInfo? GetAgentVersion()
    {
        try
        {
            var response = _client.SendRequestAsync("GetVersion", null, CancellationToken.None).Result;

            // ProtocolVersion is required for a result, while a missing AgentVersion becomes an
            // empty string rather than null.
            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("ProtocolVersion", out var protocolVersion))
            {
                response.Payload.TryGetValue("AgentVersion", out var agentVersion);
                return new AgentVersionInfo(GetInt32FromPayload(protocolVersion), agentVersion?.ToString() ?? string.Empty);
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    public bool IsEalReady()
    {
        try
        {
            var response = _client.SendRequestAsync("IsEalReady", null, CancellationToken.None).Result;
            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("ready", out var readyObj))
            {
                // A missing "ready" entry or any failure counts as not ready.
                return GetBooleanFromPayload(readyObj);
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    public void RefreshDrives()
    {
        try
        {
            // The reply is discarded and exceptions are swallowed, so the caller only learns that
            // the agent answered or that the call gave up.
            var response = _client.SendRequestAsync("RefreshDrives", null, CancellationToken.None).Result;
        }
        catch
        {
        }
    }

    public uint GetDriveCount()
    {
        try
        {
            var response = _client.SendRequestAsync("GetDriveCount", null, CancellationToken.None).Result;
            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("count", out var countObj))
            {
                // 0 stands for both "no drives" and a failed request.
                return GetUInt32FromPayload(countObj);
            }
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    public uint GetDriveRegionsCount(uint diskId)
    {
        try
        {
            // The uint id is boxed into the payload unchanged; its JSON form is decided by the
            // inner client's serialization.
            var payload = new Dictionary<string, object> { { "diskId", diskId } };
            var response = _client.SendRequestAsync("GetDriveRegionsCount", payload, CancellationToken.None).Result;

            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("count", out var countObj))
            {
                return GetUInt32FromPayload(countObj);
            }

            return 0;
        }
        catch
        {
            return 0;
        }
    }

    public DriveProperty GetDriveProperty(uint driveNumber)
    {
        try
        {
            var payload = new Dictionary<string, object> { { "driveNumber", driveNumber } };
            var response = _client.SendRequestAsync("GetDriveProperty", payload, CancellationToken.None).Result;

            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("property", out var propObj))
            {
                // Any failure returns a default-constructed DriveProperty, so callers must tell a
                // real drive from an empty one by its contents.
                return Helper.GetObjectFromPayload<DriveProperty>(propObj) ?? new DriveProperty();
            }

            return new DriveProperty();
        }
        catch
        {
            return new DriveProperty();
        }
    }

    public RegionProperty GetRegionProperty(uint diskId, uint regionNumber)
    {
        try
        {
            var payload = new Dictionary<string, object>
            {
                { "diskId", diskId },
                { "regionNumber", regionNumber }
            };
            var response = _client.SendRequestAsync("GetRegionProperty", payload, CancellationToken.None).Result;

            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("property", out var propObj))
            {
                return Helper.GetObjectFromPayload<RegionProperty>(propObj) ?? new RegionProperty();
            }

            return new RegionProperty();
        }
        catch
        {
            return new RegionProperty();
        }
    }

    public DriveProperty[] GetAllDriveProperties()
    {
        try
        {
            var response = _client.SendRequestAsync("GetAllDriveProperties", null, CancellationToken.None).Result;
            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("properties", out var propsObj))
            {
                // Returns an empty array when the reply lacks "properties" or converts to null.
                return Helper.GetObjectFromPayload<DriveProperty[]>(propsObj) ?? Array.Empty<DriveProperty>();
            }
            return Array.Empty<DriveProperty>();
        }
        catch (Exception ex)
        {
            // Unlike most wrappers, this one logs the exception message before returning the empty
            // array.
            Logging.Internals.Log?.Warning("GetAllDriveProperties failed: " + ex.Message);
            return Array.Empty<DriveProperty>();
        }
    }

    public int EnumerateTrashFiles(string szUserSid, bool bgetRecycleBinFolderPerDrive, out string[] files)
    {
        // Assigned before the try, so the out parameter holds an empty array on every failure
        // path.
        files = Array.Empty<string>();
        try
        {
            var payload = new Dictionary<string, object>
            {
                { "userSid", szUserSid },
                { "getRecycleBinFolderPerDrive", bgetRecycleBinFolderPerDrive }
            };
            var response = _client.SendRequestAsync("EnumerateTrashFiles", payload, CancellationToken.None).Result;

            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("count", out var countObj))
            {
                // "files" is optional: the returned count comes from "count" alone and need not
                // equal the number of names in files.
                if (response.Payload.TryGetValue("files", out var filesObj))
                {
                    var fileArray = GetStringArrayFromPayload(filesObj);
                    // OfType drops null entries, so a reply list ["a", null, "b"] gives files
                    // ["a", "b"].
                    files = fileArray?.OfType<string>()?.ToArray() ?? Array.Empty<string>();
                }
                return GetInt32FromPayload(countObj);
            }
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    public bool ProcessTrash(string szUserSid, EraseMethod sem, bool bAnalyzeOnly)
    {
        try
        {
            // The erase method goes over the wire as its integer value, so both sides must number
            // EraseMethod the same way.
            var payload = new Dictionary<string, object>
            {
                { "userSid", szUserSid },
                { "method", (int)sem },
                { "analyzeOnly", bAnalyzeOnly }
            };
            var response = _client.SendRequestAsync("ProcessTrash", payload, CancellationToken.None).Result;
            return response.Success;
        }
        catch
        {
            return false;
        }
    }

    public bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips, bool doFsRecords, bool doFreeSpace, EraseMethod sem,
        EraseTargetIdentity? identity = null, bool advancedWiping = false, bool deleteShadowCopies = false)
    {
        try
        {
            // The null-forgiving identity! only silences the compiler; a null identity is still
            // stored in the dictionary as a null value.
            var payload = new Dictionary<string, object>
            {
                { "diskId", diskId },
                { "regionNumber", regionNumber },
                { "analyzeOnly", analyzeOnly },
                { "doClusterTips", doClusterTips },
                { "doFsRecords", doFsRecords },
                { "doFreeSpace", doFreeSpace },
                { "method", (int)sem },
                { "identity", identity! },
                { "advancedWiping", advancedWiping },
                { "deleteShadowCopies", deleteShadowCopies }
            };
            var response = _client.SendRequestAsync("EraseFreespace", payload, CancellationToken.None).Result;
            return response.Success;
        }
        catch (Exception ex)
        {
            // Logs the exception together with disk and region before reporting failure as false.
            Logging.Internals.Log?.Error(ex, "EraseFreespace request to agent failed (disk {0}, region {1})", diskId, regionNumber);
            return false;
        }
    }

    public bool RunList(string[] paths, EraseMethod sem, bool bAnalyzeOnly, bool followLinks = false)
    {
        try
        {
            // The path array is sent under the key "files", not "paths".
            var payload = new Dictionary<string, object>
            {
                { "files", paths },
                { "method", (int)sem },
                { "analyzeOnly", bAnalyzeOnly },
                { "followLinks", followLinks }
            };
            var response = _client.SendRequestAsync("RunList", payload, CancellationToken.None).Result;
            return response.Success;
        }
        catch
        {
            return false;
        }
    }

    public bool MoveFiles(string[] szList, string szTarget, EraseMethod sem)
    {
        try
        {
            var payload = new Dictionary<string, object>
            {
                { "list", szList },
                { "target", szTarget },
                { "method", (int)sem }
            };
            var response = _client.SendRequestAsync("MoveFiles", payload, CancellationToken.None).Result;
            return response.Success;
        }
        catch
        {
            return false;
        }
    }

    public bool EraseRegion(uint dwDriveId, uint dwRegionNumber, EraseMethod sem, bool bAnalyzeOnly, CancellationToken cancellationToken = default(CancellationToken),
        EraseTargetIdentity? identity = null)
    {
        try
        {
            var payload = new Dictionary<string, object>
            {
                { "driveId", dwDriveId },
                { "regionNumber", dwRegionNumber },
                { "method", (int)sem },
                { "analyzeOnly", bAnalyzeOnly },
                { "identity", identity! }
            };
            // The caller's token is passed to the inner client; cancellation ends the blocking
            // wait with an exception, which the catch turns into false.
            var response = _client.SendRequestAsync("EraseRegion", payload, cancellationToken).Result;
            return response.Success;
        }
        catch
        {
            return false;
        }
    }

    public bool EraseDisk(uint dwDriveId, EraseMethod sem, bool analyzeOnly, CancellationToken cancellationToken = default(CancellationToken),
        EraseTargetIdentity? identity = null, bool formatAfterErase = false)
    {
        try
        {
            var payload = new Dictionary<string, object>
            {
                { "driveId", dwDriveId },
                { "method", (int)sem },
                { "analyzeOnly", analyzeOnly },
                { "identity", identity! },
                { "formatAfterErase", formatAfterErase }
            };
            var response = _client.SendRequestAsync("EraseDisk", payload, cancellationToken).Result;
            return response.Success;
        }
        catch
        {
            return false;
        }
    }

    public long GetMillisecondsForGigabyteDeletion(string tempfile)
    {
        try
        {
            var payload = new Dictionary<string, object> { { "tempfile", tempfile } };
            var response = _client.SendRequestAsync("GetMillisecondsForGigabyteDeletion", payload, CancellationToken.None).Result;

            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("milliseconds", out var msObj))
            {
                return GetInt64FromPayload(msObj);
            }

            // -1 marks "no measurement", both for a reply without "milliseconds" and for a failed
            // request.
            return -1;
        }
        catch
        {
            return -1;
        }
    }

    public int GetMaxActionsPossible()
    {
        try
        {
            var response = _client.SendRequestAsync("GetMaxActionsPossible", null, CancellationToken.None).Result;
            if (response.Success && response.Payload != null &&
                response.Payload.TryGetValue("maxActions", out var actionsObj))
            {
                // -1 is returned when the reply has no "maxActions" or the request fails.
                return GetInt32FromPayload(actionsObj);
            }
            return -1;
        }
        catch
        {
            return -1;
        }
    }
    #endregion
    #region IDisposable

    public void Dispose()
    {
        // Repeated calls return here, so the inner client is disposed only once.
        if (_disposed) return;

        // The token source is cancelled before it is disposed and before the inner client is
        // disposed.
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _client?.Dispose();
        _disposed = true;
    }

    #endregion
}
