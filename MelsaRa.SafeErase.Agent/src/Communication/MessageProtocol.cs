/*
 * Converts agent requests and responses between UTF-8 JSON bytes and model objects, and checks
 * that a decoded request carries its required fields. A caller decodes incoming bytes with
 * DeserializeRequest, checks the result with ValidateRequest, and encodes its reply with
 * SerializeResponse. Both conversions share one settings object.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MelsaRa.SafeErase.Function.Agent.Models;
using System.Text;

namespace MelsaRa.SafeErase.Agent.Communication
{
    /// <summary>
    /// JSON操作プロトコル
    /// </summary>
    public static class MessageProtocol
    {
        /// <summary>
        /// Used in both directions: null-valued members are skipped when writing and when reading,
        /// and output is written without indentation.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        public static AgentRequest DeserializeRequest(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentException("Data cannot be null or empty", nameof(data));
            }

            string json = Encoding.UTF8.GetString(data);
            AgentRequest? request = JsonConvert.DeserializeObject<AgentRequest>(json, JsonSettings);

            // The JSON text null deserializes to a null object, which is turned into an exception
            // here rather than returned.
            return request ?? throw new InvalidOperationException("Failed to deserialize request");
        }

        public static byte[] SerializeResponse(AgentResponse response)
        {
            ArgumentNullException.ThrowIfNull(response);

            string json = JsonConvert.SerializeObject(response, JsonSettings);
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Checks stop at the first failure, so only one message is reported, and the request
        /// itself must not be null.
        /// </summary>
        public static bool ValidateRequest(AgentRequest request, out string? errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(request.RequestId))
            {
                errorMessage = "RequestId is required";
                return false;
            }

            if (string.IsNullOrWhiteSpace(request.MessageType))
            {
                errorMessage = "MessageType is required";
                return false;
            }

            return true;
        }
    }
}
