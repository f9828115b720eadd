/*
 * Turns agent requests into UTF-8 JSON bytes and turns reply bytes back into an AgentResponse,
 * with one settings object shared by both directions. Null properties are left out of the written
 * JSON, and the output is unindented, so each message is compact text.
 */
using Newtonsoft.Json;
using MelsaRa.SafeErase.Function.Agent.Models;
using System;

namespace MelsaRa.SafeErase.Function.Agent.Communication;

/// <summary>
/// Handles JSON serialization/deserialization for Named Pipe messages
/// </summary>
public static class MessageProtocol
{
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None
    };

    public static byte[] SerializeRequest(AgentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var json = JsonConvert.SerializeObject(request, JsonSettings);
        return System.Text.Encoding.UTF8.GetBytes(json);
    }

    public static AgentResponse DeserializeResponse(byte[] data)
    {
        if (data == null || data.Length == 0)
            throw new ArgumentException("Data cannot be null or empty", nameof(data));

        var json = System.Text.Encoding.UTF8.GetString(data);
        var response = JsonConvert.DeserializeObject<AgentResponse>(json, JsonSettings);

        // A reply whose JSON text is the literal null deserializes to null and is turned into
        // InvalidOperationException here, while malformed JSON already throws inside Json.NET.
        return response ?? throw new InvalidOperationException("Failed to deserialize response");
    }
}
