using System.IO.Pipes;
using System.Text;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaRa.Shared.Lib.Base;

/// <summary>
/// The transport to the Agent service: a named pipe on the given server ("." is this machine). Each request is
/// one line of UTF-8 JSON (<see cref="MessageProtocol"/>); the agent answers with <see cref="ProgressUpdate"/>
/// lines of that request, raised as <see cref="ProgressChanged"/>, and ends with one <see cref="AgentResponse"/>
/// line (MessageType "Response").
/// </summary>
/// <remarks>
/// It speaks the engine's protocol types, so it is compiled into the engine (003) that defines them.
/// </remarks>
public sealed class SafeEraseAgentClient : IDisposable
{
  /// <summary>The pipe the agent serves; the agent (012) listens on this name.</summary>
  public const string PipeName = "MelsaRa.SafeErase.Agent";

  /// <param name="serverName">The machine of the agent, "." for this one.</param>
  /// <param name="pipeName">The pipe name; <see cref="DefaultPipeName"/> when none is given.</param>
  public SafeEraseAgentClient(string serverName, string? pipeName = null)
  {
    _serverName = serverName;
    _pipeName = pipeName ?? DefaultPipeName;
  }

  /// <summary>The pipe name of clients created without one: <see cref="PipeName"/>, unless set to reach another agent instance.</summary>
  public static string DefaultPipeName { get; set; } = PipeName;

  public event EventHandler<ProgressEventArgs>? ProgressChanged;

  public bool IsConnected => _pipe?.IsConnected == true;

  public async Task ConnectAsync(int timeoutMs, CancellationToken cancellationToken)
  {
    var pipe = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    try
    {
      await pipe.ConnectAsync(timeoutMs, cancellationToken).ConfigureAwait(false);
    }
    catch
    {
      await pipe.DisposeAsync().ConfigureAwait(false);
      throw;
    }
    _pipe = pipe;
    _reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
  }

  /// <summary>
  /// Sends one request and waits for its response; the progress lines in between are raised as
  /// <see cref="ProgressChanged"/>. One request at a time: a second caller waits for the first.
  /// </summary>
  public async Task<AgentResponse> SendRequestAsync(string messageType, Dictionary<string, object>? payload, CancellationToken cancellationToken)
  {
    if (_pipe == null || _reader == null || !_pipe.IsConnected)
    {
      throw new InvalidOperationException("Not connected to the agent");
    }

    var request = new AgentRequest
    {
      RequestId = Guid.NewGuid().ToString(),
      MessageType = messageType,
      Payload = payload,
      ProtocolVersion = AgentProtocol.Version
    };

    await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      byte[] line = MessageProtocol.SerializeRequest(request);
      await _pipe.WriteAsync(line, cancellationToken).ConfigureAwait(false);
      await _pipe.WriteAsync(NewLine, cancellationToken).ConfigureAwait(false);
      await _pipe.FlushAsync(cancellationToken).ConfigureAwait(false);

      // A cancelled wait asks the agent to stop the request; its response still ends the exchange.
      using var cancelRegistration = cancellationToken.Register(() => SendCancel(request.RequestId));

      while (true)
      {
        string? text = await _reader.ReadLineAsync(CancellationToken.None).ConfigureAwait(false);
        if (text == null)
        {
          throw new IOException("The agent closed the connection");
        }
        if (string.IsNullOrWhiteSpace(text))
        {
          continue;
        }

        JObject message = JObject.Parse(text);
        if ((string?)message["MessageType"] == "Response")
        {
          AgentResponse response = message.ToObject<AgentResponse>()!;
          if (response.RequestId == request.RequestId || string.IsNullOrEmpty(response.RequestId))
          {
            return response;
          }
          continue;
        }

        // A heartbeat only tells that the agent is still working; it carries no progress to raise.
        ProgressUpdate? progress = message.ToObject<ProgressUpdate>();
        if (progress != null && !progress.IsHeartbeat)
        {
          ProgressChanged?.Invoke(this, new ProgressEventArgs(progress));
        }
      }
    }
    finally
    {
      _sendLock.Release();
    }
  }

  /// <summary>Asks the agent to stop the request <paramref name="requestId"/>.</summary>
  public void SendCancel(string requestId)
  {
    try
    {
      var cancel = new AgentRequest
      {
        RequestId = Guid.NewGuid().ToString(),
        MessageType = "Cancel",
        Payload = new Dictionary<string, object> { { "requestId", requestId } },
        ProtocolVersion = AgentProtocol.Version
      };
      byte[] line = MessageProtocol.SerializeRequest(cancel);
      lock (_cancelWriteLock)
      {
        _pipe?.Write(line);
        _pipe?.Write(NewLine);
        _pipe?.Flush();
      }
    }
    catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
    {
      // The connection is gone; the request ends with it.
    }
  }

  public void Dispose()
  {
    _reader?.Dispose();
    _pipe?.Dispose();
    _sendLock.Dispose();
  }

  private static readonly byte[] NewLine = "\n"u8.ToArray();
  private readonly string _serverName;
  private readonly string _pipeName;
  private readonly SemaphoreSlim _sendLock = new(1, 1);
  private readonly object _cancelWriteLock = new();
  private NamedPipeClientStream? _pipe;
  private StreamReader? _reader;
}
