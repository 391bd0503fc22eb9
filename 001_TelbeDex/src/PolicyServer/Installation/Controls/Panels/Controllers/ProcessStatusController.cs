/*
 * Runs a MonitoredProcess behind a status screen. GoForward resets the screen, disables its
 * buttons and the main window's close box, subscribes to the process's events and starts the
 * process. Each started or status record adds a line; completion or failure unsubscribes,
 * re-enables the buttons and shows the exception message when the record carries one. Process must
 * be set before GoForward.
 */
using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Diagnostics;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// Runs the install or uninstall process and shows its status lines; the buttons and the main window's
    /// close box are disabled until it ends, and its failure is shown if it fails.
    /// </summary>
    public sealed class ProcessStatusController : BasePanelController
    {
        private readonly PolicyServerInstallController _installController;
        private readonly ProcessStatusPanel _statusPanel = new ProcessStatusPanel();

        public ProcessStatusController(PolicyServerInstallController psInstallController, Control.ControlCollection parentControl, string name)
            : base(parentControl)
        {
            _installController = psInstallController;
            SetupPanel(_statusPanel, name);
        }

        public MonitoredProcess Process { get; set; }

        public void HideBackButton()
        {
            _statusPanel.BackButton.Visible = false;
        }

        /// <summary>Shows the screen and starts the process.</summary>
        public override void GoForward()
        {
            _statusPanel.StatusLines.Items.Clear();
            _statusPanel.Failure.Text = "";
            _statusPanel.BackButton.Visible = true;
            _statusPanel.EnableButtons(false);
            _statusPanel.DisplayPanel();
            if (_installController.MainInstallerForm != null)
            {
                _installController.MainInstallerForm.ControlBox = false;
            }
            // Handlers are attached on every GoForward and Ended removes them, so running the
            // screen again after an end does not add a second set that would double every line.
            Process.ProcessStarted += Status;
            Process.ProcessStatus += Status;
            Process.ProcessComplete += Ended;
            Process.ProcessFailed += Ended;
            Process.Start();
        }

        private void Status(MonitoredProcess sender, TraceRecord record)
        {
            // The events may come from the process's own thread, so the line is added through
            // BeginInvoke. BeginInvoke queues the work onto the thread that owns the panel rather
            // than touching the list directly.
            _statusPanel.BeginInvoke(new Action(() => _statusPanel.StatusLines.Items.Add(record.Message.ToString())));
        }

        private void Ended(MonitoredProcess sender, TraceRecord record)
        {
            sender.ProcessStarted -= Status;
            sender.ProcessStatus -= Status;
            sender.ProcessComplete -= Ended;
            sender.ProcessFailed -= Ended;
            _statusPanel.BeginInvoke(new Action(() =>
            {
                // A record without an exception leaves the failure text empty, as GoForward set
                // it.
                if (record.CallSite.Exception != null)
                {
                    _statusPanel.Failure.Text = record.CallSite.Exception.Message;
                }
                _statusPanel.EnableButtons(true);
            }));
        }
    }
}
