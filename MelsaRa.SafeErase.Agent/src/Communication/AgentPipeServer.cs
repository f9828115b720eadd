using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MelsaRa.SafeErase.Agent.Core;
using MelsaRa.SafeErase.Agent.Operations;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Agent.Communication
{
    /// <summary>
    /// Serves the agent's named pipe: each connection sends one JSON request per line; each request runs as
    /// its operation (checked by <see cref="MessageProtocol.ValidateRequest"/> and
    /// <see cref="AgentOperationAccess.Decide"/>), sends its <see cref="ProgressUpdate"/> lines (with
    /// heartbeats while it is quiet) and ends with one <see cref="AgentResponse"/> line.
    /// </summary>
    public sealed class AgentPipeServer : BackgroundService
    {
        private readonly string _pipeName;
        private readonly ILogger<AgentPipeServer> _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly LocalOperationExecutor _engine = new();
        private readonly AgentRequestCancellation _cancellation = new();

        public AgentPipeServer(string pipeName, ILogger<AgentPipeServer> logger, ILoggerFactory loggerFactory)
        {
            _pipeName = pipeName;
            _logger = logger;
            _loggerFactory = loggerFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Agent listening on pipe {PipeName}", _pipeName);
            while (!stoppingToken.IsCancellationRequested)
            {
                // On Windows every signed-in user may talk to the agent (the default lets them only read);
                // what a caller may do is decided per request.
                var pipe = OperatingSystem.IsWindows()
                    ? NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                      PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, PipeAccess())
                    : new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    break;
                }

                // The next client is accepted while this one is served.
                _ = Task.Run(() => ServeConnectionAsync(pipe, stoppingToken), CancellationToken.None);
            }
            _engine.Dispose();
        }

        private async Task ServeConnectionAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
        {
            // Cancelled when the client goes away, so its requests stop with it.
            using var closed = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            using var connection = new AgentRequestConnection(closed.Token);
            var running = new List<Task>();
            object writeLock = new();
            (string? callerSid, bool callerIsAdministrator) = CallerOf(pipe);

            void Send(object message) => connection.TrySend(() =>
            {
                byte[] line = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, LineSettings) + "\n");
                lock (writeLock)
                {
                    pipe.Write(line);
                    pipe.Flush();
                }
            }, ex => _logger.LogInformation("Client gone: {Message}", ex.Message), ex => _logger.LogWarning(ex, "A line could not be sent"));

            await using (pipe.ConfigureAwait(false))
            {
                using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                while (!connection.Token.IsCancellationRequested)
                {
                    string? line;
                    try
                    {
                        line = await reader.ReadLineAsync(connection.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (AgentRequestConnection.IsConnectionFailure(ex))
                    {
                        break;
                    }
                    if (line == null)
                    {
                        break;
                    }
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    AgentRequest request;
                    try
                    {
                        request = MessageProtocol.DeserializeRequest(Encoding.UTF8.GetBytes(line));
                    }
                    catch (Exception ex)
                    {
                        Send(Error(string.Empty, "InvalidRequest", "The request is not valid JSON: " + ex.Message));
                        continue;
                    }

                    running.Add(Task.Run(() => HandleRequestAsync(request, pipe, connection, Send, callerSid, callerIsAdministrator)));
                }

                // A broken connection cancels its requests; they end before the pipe is closed.
                await closed.CancelAsync().ConfigureAwait(false);
                await Task.WhenAll(running).ConfigureAwait(false);
            }
        }

        private async Task HandleRequestAsync(AgentRequest request, NamedPipeServerStream pipe, AgentRequestConnection connection,
                                              Action<object> send, string? callerSid, bool callerIsAdministrator)
        {
            if (!MessageProtocol.ValidateRequest(request, out string? validationError))
            {
                send(Error(request.RequestId, "InvalidRequest", validationError ?? "Invalid request"));
                return;
            }

            AgentAccess access = AgentOperationAccess.Decide(request.MessageType, callerIsAdministrator);
            if (access == AgentAccess.Denied)
            {
                send(Error(request.RequestId, "AccessDenied", $"{request.MessageType} is not allowed for this caller"));
                return;
            }

            switch (request.MessageType)
            {
                case "Cancel":
                    string target = request.Payload != null && request.Payload.TryGetValue("requestId", out var id) ? id?.ToString() ?? string.Empty : string.Empty;
                    if (string.IsNullOrEmpty(target))
                    {
                        send(Error(request.RequestId, "InvalidRequest", "requestId is required"));
                        return;
                    }
                    var outcome = _cancellation.Cancel(target, callerSid, callerIsAdministrator);
                    send(new AgentResponse { RequestId = request.RequestId, Success = outcome != AgentRequestCancellation.CancelResult.Refused,
                                             Payload = new Dictionary<string, object> { { "result", outcome.ToString() } } });
                    return;
                case "GetStatus":
                    send(new AgentResponse { RequestId = request.RequestId, Success = true,
                                             Payload = new Dictionary<string, object> { { "running", _cancellation.RunningCount } } });
                    return;
            }

            // A recycle bin handled with the client's rights is the client's own.
            if (access == AgentAccess.AsClient && callerSid != null && request.MessageType is "ProcessTrash" or "EnumerateTrashFiles")
            {
                request.Payload ??= [];
                request.Payload["userSid"] = callerSid;
            }

            BaseAgentOperation? operation = Create(request);
            if (operation == null)
            {
                send(Error(request.RequestId, "UnknownMessageType", $"Unknown message type {request.MessageType}"));
                return;
            }
            if (!operation.Validate(out string operationError))
            {
                send(Error(request.RequestId, "InvalidRequest", operationError));
                return;
            }

            operation.Logger = _loggerFactory.CreateLogger(operation.GetType());
            AgentRequestCancellation.Registration registration;
            try
            {
                registration = _cancellation.Register(request.RequestId, connection.Token, callerSid);
            }
            catch (Exception ex)
            {
                send(Error(request.RequestId, "InvalidRequest", ex.Message));
                return;
            }
            using var registrationScope = registration;
            var heartbeat = new ProgressHeartbeat(p => send(p),
                                                  () => new ProgressUpdate { RequestId = request.RequestId, OperationType = request.MessageType });
            operation.Progress = heartbeat.Send;

            OperationResult result;
            try
            {
                // A request limited to the client's rights runs as the client (Windows impersonation).
                result = access == AgentAccess.AsClient && OperatingSystem.IsWindows()
                    ? RunImpersonatingClient(pipe, () => operation.ExecuteAsync(registration.Token).GetAwaiter().GetResult())
                    : await operation.ExecuteAsync(registration.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                result = OperationResult.Failed("Cancelled");
            }
            catch (Exception ex)
            {
                // E.g. the client could not be impersonated; the client gets an answer all the same.
                result = OperationResult.Failed(ex.Message);
            }
            finally
            {
                await heartbeat.DisposeAsync().ConfigureAwait(false);
            }

            send(new AgentResponse { RequestId = request.RequestId, Success = result.Success, Payload = result.Data, ErrorMessage = result.ErrorMessage });
        }

        /// <summary>One operation per message type the engine's client sends.</summary>
        private BaseAgentOperation? Create(AgentRequest request)
        {
            string id = request.RequestId;
            var payload = request.Payload;
            return request.MessageType switch
            {
                "Ping" => new PingOperation(id, _engine, payload),
                "GetVersion" => new GetVersionOperation(id, _engine, payload),
                "IsEalReady" => new IsEalReadyOperation(id, _engine, payload),
                "RefreshDrives" => new RefreshDrivesOperation(id, _engine, payload),
                "GetDriveCount" => new GetDriveCountOperation(id, _engine, payload),
                "GetDriveRegionsCount" => new GetDriveRegionsCountOperation(id, _engine, payload),
                "GetDriveProperty" => new GetDrivePropertyOperation(id, _engine, payload),
                "GetRegionProperty" => new GetRegionPropertyOperation(id, _engine, payload),
                "GetAllDriveProperties" => new GetAllDrivePropertiesOperation(id, _engine, payload),
                "EnumerateTrashFiles" => new EnumerateTrashFilesOperation(id, _engine, payload),
                "ProcessTrash" => new ProcessTrashOperation(id, _engine, payload),
                "EraseFreespace" => new EraseFreespaceOperation(id, _engine, payload),
                "GetShadowCopies" => new GetShadowCopiesOperation(id, _engine, payload),
                "RunList" => new RunListOperation(id, _engine, payload),
                "MoveFiles" => new MoveFilesOperation(id, _engine, payload),
                "EraseRegion" => new EraseRegionOperation(id, _engine, payload),
                "EraseDisk" => new EraseDiskOperation(id, _engine, payload),
                "GetMillisecondsForGigabyteDeletion" => new GetMillisecondsForGigabyteDeletionOperation(id, _engine, payload),
                "GetMaxActionsPossible" => new GetMaxActionsPossibleOperation(id, _engine, payload),
                "WriteToLog" => new WriteToLogOperation(id, _engine, payload),
                "DelFromWebcacheV01" => new DelFromWebcacheV01Operation(id, _engine, payload),
                "WhoIsLocking" => new WhoIsLockingOperation(id, _engine, payload),
                "QueryPartitions" => new QueryPartitionsOperation(id),
                "ScanPartition" => new ScanPartitionOperation(id, _engine, payload),
                "CheckResetForSale" => new CheckResetForSaleOperation(id, _engine, payload),
                "PrepareResetForSale" => new PrepareResetForSaleOperation(id, _engine, payload),
                "StartResetForSale" => new StartResetForSaleOperation(id, _engine, payload),
                "CancelResetForSale" => new CancelResetForSaleOperation(id, _engine, payload),
                "BeginErasureRecord" => new BeginErasureRecordOperation(id, _engine, payload),
                "SetErasureRecordTask" => new SetErasureRecordTaskOperation(id, _engine, payload),
                "CompleteErasureRecord" => new CompleteErasureRecordOperation(id, _engine, payload),
                "GetErasureRecordSigning" => new GetErasureRecordSigningOperation(id, _engine, payload),
                "GetErasureRecordChain" => new GetErasureRecordChainOperation(id, _engine, payload),
                "DeleteErasureRecord" => new DeleteErasureRecordOperation(id, _engine, payload),
                "SetErasureRecordTimestamping" => new SetErasureRecordTimestampingOperation(id, _engine, payload),
                "StampPendingErasureRecords" => new StampPendingErasureRecordsOperation(id, _engine, payload),
                "SetErasureRecordSigningCertificate" => new SetErasureRecordSigningCertificateOperation(id, _engine, payload),
                _ => null
            };
        }

        /// <summary>
        /// The caller's account: its SID and whether it is an administrator, as the pipe's impersonation tells on
        /// Windows. Elsewhere the pipe carries no account; the caller counts as the agent's own user.
        /// </summary>
        private static (string? Sid, bool IsAdministrator) CallerOf(NamedPipeServerStream pipe)
        {
            if (!OperatingSystem.IsWindows())
            {
                return (null, Environment.IsPrivilegedProcess);
            }

            try
            {
                return RunAsClient(pipe, () =>
                {
                    using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                    return (identity.User?.Value, new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator));
                });
            }
            catch (Exception)
            {
                return (null, false);
            }
        }

        /// <summary>
        /// Runs the work as the client: the pipe impersonates on the calling thread only, so the client's
        /// token is taken under it and the work runs impersonated with it, which carries into its tasks.
        /// </summary>
        private static T RunImpersonatingClient<T>(NamedPipeServerStream pipe, Func<T> work)
        {
            using WindowsIdentity client = RunAsClient(pipe, () => WindowsIdentity.GetCurrent(TokenAccessLevels.Query | TokenAccessLevels.Impersonate | TokenAccessLevels.Duplicate));
            return WindowsIdentity.RunImpersonated(client.AccessToken, work);
        }

        /// <summary>Signed-in users may read and write the pipe; the system, administrators and the agent's account hold it fully.</summary>
        private static PipeSecurity PipeAccess()
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // The agent's own account opens the further instances of the pipe.
            using (var self = WindowsIdentity.GetCurrent())
                security.AddAccessRule(new PipeAccessRule(self.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }

        private static T RunAsClient<T>(NamedPipeServerStream pipe, Func<T> work)
        {
            T result = default!;
            pipe.RunAsClient(() => result = work());
            return result;
        }

        private static AgentResponse Error(string requestId, string code, string message)
            => new() { RequestId = requestId, Success = false, ErrorCode = code, ErrorMessage = message };

        private static readonly JsonSerializerSettings LineSettings = new() { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None };
    }
}
