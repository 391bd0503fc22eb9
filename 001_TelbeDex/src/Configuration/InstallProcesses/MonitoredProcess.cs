using System;
using System.Threading;

using CydaNia.Data.AdminTypes;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.InstallProcesses
{
    /// <summary>
    /// Base class for Policy Server processes that run with progress monitoring.
    /// Derived objects can set wait times and messages to customize how the
    /// installation process monitors the work being done.
    /// </summary>
    public class MonitoredProcess
    {
        /// <summary>
        /// Reference to the thread created to manage this particular process.
        /// </summary>
        private Thread _processingThread;

        /// <summary>
        /// Non-branded message displayed by installer on the "Wait, installing" 
        /// progress box. Each process can overwrite the base wait message to make
        /// the waitbox display more appropriate messages relevant to the process.
        /// </summary>
        private string _waitMessage;

        /// <summary>
        /// Seconds to wait between verification checks. The default setting is 5
        /// seconds. A shorter wait time just makes waiting messages appear more
        /// frequently. A longer wait time waits a relatively longer time before
        /// showing the next waiting message. For actual steps in the installation
        /// process, there is no difference in total install time, because the
        /// verification check does not begin until _all_ processing work is
        /// complete.
        /// </summary>
        private int _waitTime;

        /// <summary>
        /// Stores most recent trace message generated for command-line logging.
        /// </summary>
        private TraceRecord _record;

        public delegate void EventHandler(MonitoredProcess sender, TraceRecord e);

        /// <summary>
        /// Event triggered when processing thread begins its work. Event handler 
        /// on other side of event can choose to display a new, fresh Wait screen
        /// with a new message and logging information.
        /// </summary>
        public event EventHandler ProcessStarted;

        /// <summary>
        /// Event triggered when this process has generated new information. 
        /// Listening objects should do something in response, usually to log this
        /// information, and are also welcome to change the font, colors, or other
        /// formatting settings in response to the content of the progress message.
        /// 
        /// By default, this should be triggered by every Monitored Process. 
        /// </summary>
        public event EventHandler ProcessStatus;

        /// <summary>
        /// Event triggered when the current process detects some kind of error.
        /// Listening objects should completely stop, unwind their state, display
        /// an error message, and any other cleanup that is required. When this
        /// event triggers, it means the installation process has failed and cannot
        /// proceed.
        /// </summary>
        public event EventHandler ProcessFailed;

        /// <summary>
        /// Event triggered when the job of this current process has fully 
        /// completed. Listening objects that wait for this event should flush any
        /// remaining content to detailed logs and logical user interface
        /// components, then move on to the next step in the installation process.
        /// </summary>
        public event EventHandler ProcessComplete;


        /// <summary>
        /// Protected, so only derived processes are built. The thread is created here but not
        /// started until Start. Omitting waitTime gives 5 seconds; a null waitMessage falls back to
        /// the default wait message.
        /// </summary>
        protected MonitoredProcess(int waitTime = 5, string waitMessage = null)
        {
            _waitMessage = waitMessage ?? NonBrandedResources.DefaultWaitMessage;
            _record = Logging.Post(TraceCategory.CydaNiaSetup, ActivityLogLevel.Notify, TraceMessage.PS_SetupProcessMonitoredStart, waitMessage);
            _processingThread = new Thread(Run);
            _waitTime = waitTime;
        }

        /// <summary>
        /// Both values are always replaced: calling with no arguments restores 5 seconds and the
        /// default message rather than keeping the current ones.
        /// </summary>
        public void ResetWait(int waitTime = 5, string waitMessage = null)
        {
            _waitTime = waitTime;
            _waitMessage = waitMessage ?? NonBrandedResources.DefaultWaitMessage;
        }

        public string WaitMessage
        {
            get { return _waitMessage; }
        }

        public int WaitTime
        {
            get { return _waitTime; }
        }

        public string LastStatusMessage
        {
            // Reflects whichever trace record was posted last, because every step overwrites
            // _record.
            get { return _record.Message.ToString(); }
        }

        public Exception LastException
        {
            get { return _record.CallSite.Exception; }
        }

        /// <summary>
        /// False before the first Start, after Run finishes, and while failure handlers run,
        /// because Run swaps in an unstarted thread before raising ProcessFailed.
        /// </summary>
        public bool Running
        {
            get { return _processingThread != null && _processingThread.IsAlive; }
        }

        public void Start()
        {
            if (Running == false)
            {
                // A stopped Thread object cannot be started again, so a finished process needs a
                // fresh thread to run a second time. An unstarted thread is reused as is.
                if (_processingThread.ThreadState == ThreadState.Stopped)
                {
                    _processingThread = new Thread(Run);
                }

                _processingThread.Start();
            }
        }

        /// <summary>
        /// Steps run in this fixed order. An exception from any step, including one thrown by an
        /// event handler, skips the remaining steps and ends in OnProcessFailed. A throw from
        /// OnProcessAfterComplete therefore raises ProcessFailed after ProcessComplete has already
        /// fired.
        /// </summary>
        public void Run()
        {
            try
            {
                OnProcessStarted();
                OnProcessRun();
                OnProcessComplete();
                OnProcessAfterComplete();
            }
            catch (Exception e)
            {
                // Replaced before the failure events fire, so Running already reports false to
                // failure handlers and a later Start launches a new thread.
                _processingThread = new Thread(Run);
                OnProcessFailed(e);
            }
        }

        private void OnProcessStarted()
        {
            _record = Logging.Post(TraceCategory.CydaNiaSetup, ActivityLogLevel.Notify, TraceMessage.PS_SetupProcessMonitoredInitiation, _waitMessage);
            if (ProcessStarted != null)
            {
                ProcessStarted(this, _record);
            }
        }

        /// <summary>
        /// Virtual version of OnProcessRun uses most basic process status update.
        /// </summary>
        protected virtual void OnProcessRun()
        {
            // The base version does no work and posts a single status message.
            OnProcessStatus(TraceMessage.PS_SetupProcessMonitoredOngoing, _waitMessage);
        }

        protected virtual void OnProcessAfterComplete()
        { }

        /// <summary>
        /// Derived processes call this from OnProcessRun to report progress. Handlers run
        /// synchronously on the calling thread, which is the processing thread when the process was
        /// launched through Start.
        /// </summary>
        public virtual void OnProcessStatus(TraceMessage message, params object[] substitutions)
        {
            _record = Logging.Post(1,
                TraceCategory.CydaNiaSetup, ActivityLogLevel.Notify, message, substitutions);
            if (ProcessStatus != null)
            {
                ProcessStatus(this, _record);
            }
        }

        private void OnProcessComplete()
        {
            _record = Logging.Post(TraceCategory.CydaNiaSetup, ActivityLogLevel.Notify, TraceMessage.PS_SetupProcessMonitoredComplete, _waitMessage);
            if (ProcessComplete != null)
            {
                ProcessComplete(this, _record);
            }
        }

        private bool IsExceptionAboutIISSetting(PolicyServerException exception)
        {
            if (exception == null)
            {
                return false;
            }
            if (exception.PsException == PSException.FailedToImportDll ||
                exception.PsException == PSException.Iis7SettingFailedIsapiRestrictionNoLongerApplies ||
                exception.PsException == PSException.Iis7SettingFailedIsapiRestrictionApplies ||
                exception.PsException == PSException.Iis7SettingFailedAspNet4NoLongerApplies ||
                exception.PsException == PSException.Iis7SettingFailedAspNet4Applies)
            {
                return true;
            }
            return false;
        }

        private void OnProcessFailed(Exception excep)
        {
            _record = Logging.PostFatal(TraceCategory.CydaNiaSetup, excep, TraceMessage.PS_SetupProcessMonitoredFailure, _waitMessage);
            // Null for any other exception type; IsExceptionAboutIISSetting then returns false and
            // the first fatal record is what handlers receive.
            var policyServerExcep = excep as PolicyServerException;

            if (IsExceptionAboutIISSetting(policyServerExcep))
            {
                // Swaps the IIS-setting error for one matched to the detected OS. Unsupported and
                // unlisted systems keep the original exception.
                var currentOS = Configuration.Installation.InstallProcess.EnvironmentChecker.CurrentOS();
                PolicyServerException ex;
                switch (currentOS)
                {
                    case Configuration.Installation.InstallProcess.PolicyServerSupportedOperatingSystems.UnSupported:
                        ex = policyServerExcep;
                        break;
                    case Configuration.Installation.InstallProcess.PolicyServerSupportedOperatingSystems.Win2003:
                    case Configuration.Installation.InstallProcess.PolicyServerSupportedOperatingSystems.Win2003_R2:
                    case Configuration.Installation.InstallProcess.PolicyServerSupportedOperatingSystems.Win2008:
                    case Configuration.Installation.InstallProcess.PolicyServerSupportedOperatingSystems.Win2008_R2:
                        ex = new PolicyServerException(PSException.Iis7SettingFailedAspNet4SettingsNoLongerApplies);
                        break;
                    case Configuration.Installation.InstallProcess.PolicyServerSupportedOperatingSystems.Win2012:
                    case Configuration.Installation.InstallProcess.PolicyServerSupportedOperatingSystems.Win2012R2:
                        ex = new PolicyServerException(PSException.Iis7SettingFailedIsapiRestrictionSettingsNoLongerApplies);
                        break;
                    case Configuration.Installation.InstallProcess.PolicyServerSupportedOperatingSystems.WindowsServer2016:
                        ex = new PolicyServerException(PSException.Iis7SettingFailedRestrictionSettingsNoLongerApplies);
                        break;
                    default:
                        ex = policyServerExcep;
                        break;

                }
                // A second fatal entry is posted; the original was already logged above, and
                // handlers get this replacement record.
                _record = Logging.PostFatal(TraceCategory.CydaNiaSetup, ex, TraceMessage.PS_SetupProcessMonitoredFailure, _waitMessage);
            }
            if (ProcessFailed != null)
            {
                ProcessFailed(this, _record);
            }
        }
    }
}
