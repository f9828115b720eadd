using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNano;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.FunctionNano.ServiceInterface;
using System.ServiceProcess;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace MelsaRa.SafeErase.AgentLib
{
    /// <summary>
    /// The SafeEraseAgent service.
    /// </summary>
    public partial class SafeEraseAgent : ServiceBase
    {
        public static bool PauseEngine = false;

        /// <summary>
        /// Static, so every agent instance shares one callback; the lock makes each read or write
        /// atomic.
        /// </summary>
        public static ISafeEraseCallback Callback
        {
            get
            {
                lock (CallbackLock)
                {
                    return _callback;
                }
            }
            set
            {
                lock (CallbackLock)
                {
                    _callback = value;
                }
            }
        }

        private static ISafeEraseCallback _callback = null;
        private static object CallbackLock = new object();

        private ServiceHost _hostSafeErase = null;
        private ServiceHost _hostEal = null;
        private ServiceHost _hostAgent = null;

        /// <summary>
        /// Startup parameter for service.
        /// </summary>
        public string currentProduct { get; private set; } = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        public SafeEraseAgent()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Without a registered callback every prompt is answered with ANSWER_NO.
        /// </summary>
        private NativeMethods.ESafeErasePromptAnswer PFUserPromptCallback(NativeMethods.PROMPT_CALLBACK data)
        {
            if (Callback != null)
            {
                return (NativeMethods.ESafeErasePromptAnswer)Callback.UserPrompt(data);
            }
            return NativeMethods.ESafeErasePromptAnswer.ANSWER_NO;
        }

        /// <summary>
        /// currentProduct is set only after OnStart returns, so it stays empty if opening a host
        /// throws.
        /// </summary>
        public void Start(string product)
        {
            OnStart(new string[] { product });
            currentProduct = product;
        }

        /// <summary>
        /// Start the service.
        /// </summary>
        /// <param name="args">Command line parameter.</param>
        protected override void OnStart(string[] args)
        {
            // ReceiveTimeout also bounds how long an idle session stays alive, so sessions may sit
            // unused for up to seven days.
            var safeEraseBinding = new NetTcpBinding()
            {
                /* Setting the timeouts to that very high defaults, that were established in WCF 3.0  */
                OpenTimeout = new TimeSpan(0, 15, 0),
                CloseTimeout = new TimeSpan(0, 15, 0),
                ReceiveTimeout = new TimeSpan(7, 0, 0, 0),
                SendTimeout = new TimeSpan(7, 0, 0, 0)
            };
            /* This disables the wire encryption on calls to the service. */
            safeEraseBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            /* Setting the buffer pool size to the maximum allowed amount. */
            safeEraseBinding.MaxBufferPoolSize = long.MaxValue - 1;
            /* Setting the services buffer sizes to the maximum allowed amount (created for the ability to send long strings). */
            safeEraseBinding.MaxBufferSize = int.MaxValue - 1;
            // In buffered transfer mode WCF requires MaxBufferSize and MaxReceivedMessageSize to
            // be equal, otherwise opening the host fails.
            safeEraseBinding.MaxReceivedMessageSize = int.MaxValue - 1;

            var ealBinding = new NetTcpBinding()
            {
                /* Setting the timeouts to that very high defaults, that were established in WCF 3.0  */
                OpenTimeout = new TimeSpan(0, 15, 0),
                CloseTimeout = new TimeSpan(0, 15, 0),
                ReceiveTimeout = new TimeSpan(7, 0, 0, 0),
                SendTimeout = new TimeSpan(7, 0, 0, 0)
            };
            /* This disables the wire encryption on calls to the service. */
            ealBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            /* Setting the buffer pool size to the maximum allowed amount. */
            ealBinding.MaxBufferPoolSize = long.MaxValue - 1;
            /* Setting the services buffer sizes to the maximum allowed amount (created for the ability to send long strings). */
            ealBinding.MaxBufferSize = int.MaxValue - 1;
            ealBinding.MaxReceivedMessageSize = int.MaxValue - 1;

            var agentBinding = new NetTcpBinding()
            {
                /* Setting the timeouts to that very high defaults, that were established in WCF 3.0  */
                OpenTimeout = new TimeSpan(0, 15, 0),
                CloseTimeout = new TimeSpan(0, 15, 0),
                ReceiveTimeout = new TimeSpan(7, 0, 0, 0),
                SendTimeout = new TimeSpan(7, 0, 0, 0)
            };
            /* This disables the wire encryption on calls to the service. */
            agentBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            /* Setting the buffer pool size to the maximum allowed amount. */
            agentBinding.MaxBufferPoolSize = long.MaxValue - 1;
            /* Setting the services buffer sizes to the maximum allowed amount (created for the ability to send long strings). */
            agentBinding.MaxBufferSize = int.MaxValue - 1;
            agentBinding.MaxReceivedMessageSize = int.MaxValue - 1;

            // Null, empty or whitespace-only product names all select the fixed endpoint names; in
            // this mode no ports are written to SharedConfig.
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                // without product name and no pipe name, it runs in EngineTest mode
                _hostSafeErase = new ServiceHost(typeof(SafeErase));
                // Port 0 with ListenUriMode.Unique lets the OS pick a free port, so several agents
                // can run side by side.
                _hostSafeErase.AddServiceEndpoint(typeof(ISafeErase), safeEraseBinding, "net.tcp://localhost:0/PipeSafeErase").ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                _hostSafeErase.Open();

                _hostEal = new ServiceHost(typeof(SafeEraseEal));
                _hostEal.AddServiceEndpoint(typeof(ISafeEraseEAL), ealBinding, "net.tcp://localhost:0/PipeSafeEraseEAL").ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                _hostEal.Open();

                _hostAgent = new ServiceHost(typeof(SafeEraseAgentImpl));
                _hostAgent.AddServiceEndpoint(typeof(ISafeEraseAgent), agentBinding, "net.tcp://localhost:0/PipeSafeEraseAgent").ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                _hostAgent.Open();
            }
            else
            {
                _hostSafeErase = new ServiceHost(typeof(SafeErase));
                _hostSafeErase.AddServiceEndpoint(typeof(ISafeErase), safeEraseBinding, "net.tcp://localhost:0/PipeProduct" + args[0]).ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                _hostSafeErase.Open();

                _hostEal = new ServiceHost(typeof(SafeEraseEal));
                _hostEal.AddServiceEndpoint(typeof(ISafeEraseEAL), ealBinding, "net.tcp://localhost:0/PipeEAL" + args[0]).ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                _hostEal.Open();

                _hostAgent = new ServiceHost(typeof(SafeEraseAgentImpl));
                _hostAgent.AddServiceEndpoint(typeof(ISafeEraseAgent), agentBinding, "net.tcp://localhost:0/PipeAgent" + args[0]).ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                _hostAgent.Open();

                // The real port is only known after Open; index 0 is the single endpoint each host
                // has.
                SharedConfig.GlobalSettings.HostSafeEraseEndpointPort = _hostSafeErase.ChannelDispatchers[0].Listener.Uri.Port;
                SharedConfig.GlobalSettings.HostEalEndpointPort = _hostEal.ChannelDispatchers[0].Listener.Uri.Port;
                SharedConfig.GlobalSettings.HostAgentEndpointPort = _hostAgent.ChannelDispatchers[0].Listener.Uri.Port;
            }

            // Runs only after all three hosts opened; if an Open throws, the EAL is not
            // initialised and no native handlers are installed, while hosts opened earlier stay
            // open.
            SafeEraseEal.InitEal();
            NativeMethods.InstallUserPrompt(PFUserPromptCallback);
            NativeMethods.InstallInvalidParameterHandler(PFInvalidParameterCallback);
        }

        /// <summary>
        /// A null pointer or a missing callback yields ANSWER_NO without reading the structure.
        /// </summary>
        private NativeMethods.ESafeErasePromptAnswer PFUserPromptCallback(IntPtr ptranswer)
        {
            if (ptranswer == IntPtr.Zero || Callback == null) return NativeMethods.ESafeErasePromptAnswer.ANSWER_NO;
            NativeMethods.PROMPT_CALLBACK param = (NativeMethods.PROMPT_CALLBACK)Marshal.PtrToStructure(ptranswer, typeof(NativeMethods.PROMPT_CALLBACK));
            return (NativeMethods.ESafeErasePromptAnswer)Callback.UserPrompt(param);
        }

        private void PFInvalidParameterCallback(IntPtr ptranswer)
        {
            NativeTypes.InvalidParameterHandlerData param = (NativeTypes.InvalidParameterHandlerData)Marshal.PtrToStructure(ptranswer, typeof(NativeTypes.InvalidParameterHandlerData));
            // Without a registered callback the report is dropped.
            Callback?.ExceptionCallback(param);
        }

        /// <summary>
        /// Stop the service.
        /// </summary>
        protected override void OnStop()
        {
            // Null-conditional because OnStart may have failed before every host was created.
            _hostSafeErase?.Close();
            _hostEal?.Close();
            _hostAgent?.Close();
            // The EAL is shut down last, after all hosts have stopped accepting calls.
            SafeEraseEal.DeinitEal();
        }
    }
}
