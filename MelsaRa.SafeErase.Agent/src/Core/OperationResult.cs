namespace MelsaRa.SafeErase.Agent.Core
{
    /// <summary>
    /// The outcome of an operation; it becomes the request's response (Success, Payload, ErrorMessage).
    /// </summary>
    public sealed class OperationResult
    {
        private OperationResult(bool success, Dictionary<string, object>? data, string? errorMessage)
        {
            Success = success;
            Data = data;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; }

        public Dictionary<string, object>? Data { get; }

        public string? ErrorMessage { get; }

        public static OperationResult Successful(Dictionary<string, object>? data = null) => new(true, data, null);

        public static OperationResult Failed(string errorMessage) => new(false, null, errorMessage);
    }
}
