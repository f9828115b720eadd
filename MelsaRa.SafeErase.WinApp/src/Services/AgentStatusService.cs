using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.WinApp.Services
{
    /// <summary>
    /// Provides centralized access to agent service status information for UI components.
    /// </summary>
    public class AgentStatusService : INotifyPropertyChanged
    {
        private static AgentStatusService _instance;
        private bool _isAgentAvailable;

        /// <summary>
        /// Created on first access; the constructor refreshes the status, so the first read already
        /// reflects the agent state.
        /// </summary>
        public static AgentStatusService Instance => _instance ?? (_instance = new AgentStatusService());

        private AgentStatusService()
        {
            // Initialize status
            RefreshStatus();
        }

        /// <summary>
        /// Gets whether the agent service is currently available.
        /// </summary>
        public bool IsAgentAvailable
        {
            get => _isAgentAvailable;
            private set
            {
                // Notifies only on a real change. StatusMessage is derived from this value, so it
                // is raised too.
                if (_isAgentAvailable != value)
                {
                    _isAgentAvailable = value;
                    OnPropertyChanged(nameof(IsAgentAvailable));
                    OnPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        /// <summary>
        /// Gets whether the agent service start is currently disabled.
        /// </summary>
        public static bool IsServiceStartDisabled => !AgentStatusChecker.IsServiceEnabled();

        /// <summary>
        /// Gets a user-friendly status message describing the agent service state.
        /// </summary>
        public string StatusMessage => IsAgentAvailable
            ? "Agent service available - privileged operations enabled"
            : "Agent service not available - using direct execution mode";

        /// <summary>
        /// Refreshes the agent availability status by checking the current state.
        /// </summary>
        public void RefreshStatus()
        {
            // Use SafeEraseEngine for agent availability check
            try
            {
                // Any exception, including one from constructing the engine, marks the agent as
                // unavailable.
                using (var engine = new SafeEraseEngine())
                {
                    // Reads the static flag while the engine instance is alive; the instance is
                    // disposed right after.
                    IsAgentAvailable = SafeEraseEngine.IsAgentAvailable;
                }
            }
            catch
            {
                IsAgentAvailable = false;
            }
        }

        /// <summary>
        /// Checks the agent version and compatibility.
        /// </summary>
        /// <returns>Agent version information if available, null otherwise.</returns>
        public static AgentVersionInfo CheckAgentVersion() => AgentStatusChecker.QueryAgentVersion(5000);

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
