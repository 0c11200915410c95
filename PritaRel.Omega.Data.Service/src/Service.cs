/*
 * Hosts a Windows service that builds a message-handling pipeline and serves it through a TCP
 * server. The constructor loads configuration from DefaultConfig.config beside the executing
 * assembly. OnStartService wires database-backed processors for results, competition programme and
 * start lists, an optional UDP forwarder observer, a receiver and the TCP server, and then starts
 * the server. OnStopService disposes the server and drops the receiver. A resume from suspend runs
 * stop and then start, so the pipeline is rebuilt. _tcpServer and _messageReceiver hold the
 * running pipeline between start and stop.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.IO;
using log4net;
using PrireNix.Database;
using WelmeTia.Omega.Data;
using WelmeTia.Omega.Data.Events;
using WelmeTia.Omega.Data.Infrastructure.Configuration;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Observers;
using WelmeTia.Omega.Data.Receiving;
using WelmeTia.Omega.Data.Results;


namespace PritaRel.Omega.Data.Service
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Loaded once in the constructor and reused on every restart, so a power-event restart
        /// does not pick up changes to the config file.
        /// </summary>
        private readonly IConfiguration _configuration;
        private TcpServer _tcpServer;
        private IMessageReceiver _messageReceiver;
        private IContainer components;
        private static readonly ILog Log = LogManager.GetLogger(typeof(Service));

        public Service()
        {
            InitializeComponent();

            var configPath = Path.Combine(GetBaseDirectory(), "DefaultConfig.config");

            _configuration = DefaultConfiguration.LoadFromProgramData(configPath);

            if (!string.IsNullOrEmpty(_configuration.TestEventIdentification))
            {
                Log.Info("Loaded test event identification = " + _configuration.TestEventIdentification);
            }


        }

        protected override void OnStart(string[] args)
        {
            Log.Info("Service started");
            
            OnStartService();
            // Old logs are cleared only on a normal start, after the pipeline is running, and not
            // on a power-event restart.
            LogHelper.ClearOldLogFiles(30);
        }

        protected override void OnStop()
        {
            Log.Info("Service stopped");
            OnStopService();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            switch (powerStatus)
            {
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                    Log.InfoFormat("Restarting WelmeTia.Omega.Data service after power event '{0}'", powerStatus);
                    // Stopping first disposes the old server before a new pipeline is built from
                    // the same configuration.
                    OnStopService();
                    OnStartService();
                    break;
            }

            // Returning true accepts the power event, and no branch here refuses one.
            return true;
        }

        private IRemoteBoardResultsSender GetRemoteBoardResultsSender()
        {
            // Returns null when no remote board is configured or it is disabled, and that null is
            // passed straight to ResultsMessageProcessor.
            return _configuration.RemoteBoard != null && _configuration.RemoteBoard.IsEnabled ? new RemoteBoardResultsSender(_configuration.RemoteBoard, new UdpClient()) : null;
        }

        private void OnStartService()
        {
            // A null connection string lets DalObjects fall back to the app config's dbConnection.
            var dalObjects = new DalObjects(new DalObjectsSettings { ConnectionString = _configuration.DataConnectionString });
            var competitionRepository = new OnlineAkCompetitionRepository(dalObjects);

            var processors = new IMessageProcessor[]
            {
                new ResultsMessageProcessor(new OnlineAkEventResultRepository(dalObjects), new Ak2EventResultRepository(_configuration), new ResultsMessageFilter(),
                    new RemoteResultsSender(_configuration.SendRemote, new UdpClient()), _configuration, GetRemoteBoardResultsSender()),
                new CompetitionProgramMessageProcessor(_configuration, competitionRepository),
                new StartListMessageProcessor(_configuration, competitionRepository)
            };

            // The forwarder's endpoints are null while it is disabled, so it is only built when enabled.
            var observers = _configuration.UdpForwarder.IsEnabled ? new IMessageObserver[] { new UDPForwarderObserver(_configuration) } : null;

            _messageReceiver = new DefaultMessageReceiver(new DefaultMessageParser(), processors, _configuration, observers);
            _tcpServer = new TcpServer(_configuration, _messageReceiver);
            _tcpServer.Start();
        }

        private void OnStopService()
        {
            // The null check lets stop run when start never set the server, or run twice in a row.
            if (_tcpServer != null)
            {
                _tcpServer.Dispose();
                _tcpServer = null;
            }

            _messageReceiver = null;
        }

        private string GetBaseDirectory()
        {
            // CodeBase is a file URI, and UriBuilder.Path keeps escapes such as %20, so it is
            // unescaped before the directory is taken; a folder shown as My%20App becomes My App.
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        #region Windows service specific stuff...

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "PritaRelOmegaData";
            // Without it the service manager sends no power events, so OnPowerEvent never runs.
            this.CanHandlePowerEvent = true;
        }

        #endregion
    }
}
