/*
 * Runs one monitored process behind a modal wait window. The process starts only once the window
 * is shown, and each status it reports is added to the list. Completion or failure sets the dialog
 * result, which closes the window and ends ShowDialog. Handlers are attached on show and removed
 * on close.
 */
using System;
using System.Windows.Forms;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.Controls.Forms
{
    /// <summary>
    /// Runs a monitored process while showing its wait message and its status lines.
    /// ShowDialog returns OK when the process completes and Abort when it fails.
    /// </summary>
    public class MonitoredProcessWaitForm : Form
    {
        private readonly MonitoredProcess _process;
        internal readonly ListBox StatusLines = new ListBox { Dock = DockStyle.Fill };

        public MonitoredProcessWaitForm(Form owner, MonitoredProcess process)
        {
            _process = process;
            Owner = owner;
            Text = BrandedResources.PolicyServerInstallation;
            Width = 480;
            Height = 240;
            StartPosition = FormStartPosition.CenterParent;
            // Without a close box the user cannot dismiss the window during the run; only
            // completion or failure ends it.
            ControlBox = false;
            Controls.Add(StatusLines);
            Controls.Add(new Label { Text = process.WaitMessage, Dock = DockStyle.Top, Height = 32 });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Subscribing before Start means no event raised early in the run is missed.
            _process.ProcessStatus += Status;
            _process.ProcessComplete += Complete;
            _process.ProcessFailed += Failed;
            _process.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _process.ProcessStatus -= Status;
            _process.ProcessComplete -= Complete;
            _process.ProcessFailed -= Failed;
            base.OnFormClosed(e);
        }

        private void Status(MonitoredProcess sender, TraceRecord record)
        {
            // BeginInvoke queues the change on the form's thread, so a process reporting from
            // another thread never touches the list directly.
            BeginInvoke(new Action(() => StatusLines.Items.Add(record.Message.ToString())));
        }

        private void Complete(MonitoredProcess sender, TraceRecord record)
        {
            // Setting DialogResult on a modal form closes it, and ShowDialog then returns OK.
            BeginInvoke(new Action(() => DialogResult = DialogResult.OK));
        }

        private void Failed(MonitoredProcess sender, TraceRecord record)
        {
            BeginInvoke(new Action(() => DialogResult = DialogResult.Abort));
        }
    }
}
