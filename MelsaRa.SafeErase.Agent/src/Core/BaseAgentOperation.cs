using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Agent.Core
{
    /// <summary>
    /// One request the agent carries out: checked with <see cref="Validate"/>, then run with
    /// <see cref="ExecuteAsync"/>. The pipe server builds one per request from its message type.
    /// </summary>
    public abstract class BaseAgentOperation
    {
        protected BaseAgentOperation(string requestId, string operationType)
        {
            RequestId = requestId;
            OperationType = operationType;
        }

        public string RequestId { get; }

        /// <summary>The message type; progress lines of the operation carry it as their OperationType.</summary>
        public string OperationType { get; }

        public ILogger? Logger { get; set; }

        /// <summary>Where the operation's progress goes: the caller's pipe, as <see cref="ProgressUpdate"/> lines.</summary>
        public Action<ProgressUpdate>? Progress { get; set; }

        public abstract bool Validate(out string errorMessage);

        public abstract Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken);

        /// <summary>Sends one progress line stamped with this request and operation.</summary>
        protected void ReportProgress(ProgressUpdate progress)
        {
            progress.RequestId = RequestId;
            progress.OperationType = OperationType;
            Progress?.Invoke(progress);
        }
    }
}
