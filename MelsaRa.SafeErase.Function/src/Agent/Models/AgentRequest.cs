using System;
using System.Text.Json;

namespace MelsaRa.SafeErase.Function.Agent.Models
{
    /// <summary>
    /// Message format for IPC communication between GUI and Agent Service.
    /// All requests and responses use this JSON structure.
    /// </summary>
    public class AgentRequest
    {
        /// <summary>
        /// Unique identifier for correlating requests and responses.
        /// </summary>
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// Message type identifying the operation to perform.
        /// </summary>
        public string MessageType { get; set; } = string.Empty;

        /// <summary>
        /// Message payload containing operation-specific data.
        /// Contents vary by <see cref="MessageType"/>.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object>? Payload { get; set; }

        /// <summary>
        /// Timestamp when this request was created (UTC).
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
}
