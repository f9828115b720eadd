using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Agent.Communication;
using MelsaRa.SafeErase.Agent.Logging;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.Shared.Lib.Base;

namespace MelsaRa.SafeErase.Agent
{
    /// <summary>
    /// The agent: a Windows service (SharedGlobals.AgentName) on Windows, a console program elsewhere, serving the
    /// engine's requests on the pipe <see cref="SafeEraseAgentClient.PipeName"/> (another with --PipeName name).
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(options => options.ServiceName = SharedGlobals.AgentName);
            if (OperatingSystem.IsWindows())
            {
                builder.Logging.AddEventLog();
            }
            // The program's "Enable logging" setting (it restarts the service when it changes).
            SharedConfig.Load(false);
            if (SharedConfig.GlobalSettings.LogEnabled)
            {
                builder.Logging.AddFile(config =>
                {
                    config.LogFilePath = builder.Configuration["LogFile"] ?? string.Empty;
                    config.MinLogLevel = LogLevel.Information;
                });
            }

            string pipeName = builder.Configuration["PipeName"] ?? SafeEraseAgentClient.PipeName;
            builder.Services.AddHostedService(services => new AgentPipeServer(
                pipeName, services.GetRequiredService<ILogger<AgentPipeServer>>(), services.GetRequiredService<ILoggerFactory>()));

            await builder.Build().RunAsync();
        }
    }
}
