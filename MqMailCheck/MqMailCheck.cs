using System;
using System.ServiceProcess;
using System.Timers;

using MqRulesNET;
using MqUtilsNET;
using MqCenCore;
using System.Threading;

namespace MqMailCheck
{
    public class MqMailCheck : ServiceBase, IMqServiceControl
    {
        private System.ComponentModel.Container components;
        /// <summary>
        /// Static timers and session are shared by the static Elapsed handlers.
        /// </summary>
        private static System.Timers.Timer _timer = new System.Timers.Timer();
        private static System.Timers.Timer _timerSend = new System.Timers.Timer();
        public const int SENDTIME = 10;
        private static RunningState _runningState = new RunningState();
        private static MqCensusSessionCore _session = null;

        public MqMailCheck() 
        {
            InitializeComponent();
            ServiceName = BRAVOVIOServices.MqMailCheckService.ServiceName;
            MqEventLog.Source = BRAVOVIOServices.MqMailCheckService.ServiceName;
        }

        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new MqMailCheck() };
            ServiceBase.Run(ServicesToRun);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    _session = session;
                    int pollMinutes = 2;

                    try
                    {
                        // The setting is read as minutes (see the conversion below). If the read
                        // fails, the default of 2 stays; a value of 0 or less turns incoming
                        // polling off.
                        pollMinutes = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.MailServicePollInterval));
                    }
                    catch
                    {}

                    try // In this thread we are just sending emails, it's not using interval time.
                    {
                        // The send timer fires every 10 s, no matter what the poll interval is.
                        _timerSend = new System.Timers.Timer(SENDTIME * 1000);
                        _timerSend.Elapsed += new ElapsedEventHandler(ExecuteSend);
                        _timerSend.Start();
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    }               

                    if (pollMinutes > 0)
                    {
                        // Convert minutes to milliseconds
                        _timer = new System.Timers.Timer(pollMinutes * 60 * 1000);
                        _timer.Elapsed += new System.Timers.ElapsedEventHandler(ExecuteTimer);
                        _timer.Start();
                    }
                }

                // A session that did not open is closed here; the one kept in _session stays open
                // for the send handler.
                if (_session != session)
                    session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// Executes the timer when it is elapsed. Send all emails
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ExecuteSend(object sender, ElapsedEventArgs e)
        {
            // Stopping before the work and restarting afterwards means runs never overlap; the 10
            // s wait counts from the end of each run.
            _timerSend.Stop();
            SendMail sendMail = new SendMail(_session);
            sendMail.SendAllProjects();
            _timerSend.Start();
        }

        /// <summary>
        /// Executes the timer when it is elapsed. Here emails are integrated.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private static void ExecuteTimer(object source, ElapsedEventArgs e)
        {
            // Same stop/start pattern, so a slow integration pass never overlaps the next one.
            _timer.Stop();

            IncomingMailMonitor mailMonitor = new IncomingMailMonitor();
            // The monitor receives this flag; OnStop clears it.
            _runningState.Running = true;
            mailMonitor.ParentThread = _runningState;
            mailMonitor.Start();

            // Run garbage collection
            GC.Collect();

            _timer.Start();
        }

        /// <summary>
        /// Stop the service.
        /// </summary>
        protected override void OnStop()
        {
            // Only the incoming timer is stopped; the send timer keeps running.
            _timer.Stop();
            _runningState.Running = false;
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        void IMqServiceControl.StopService()
        {
            MqEventLog.LogError("Stopping " + ServiceName + " service because an exception occured.");
            ServiceController service = new ServiceController(ServiceName);
            service.Stop();
        }
    }


    /// <summary>
    /// A shared flag that tells the monitor whether the service is still running.
    /// </summary>
    internal class RunningState : IMqServiceThread
    {
        public bool Running { set; get; }

        public RunningState()
        { }
    }
}
