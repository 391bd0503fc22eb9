/*
 * Shows a wizard form and, on a 50 ms WinForms timer, answers each open message box so that the
 * code showing it can return. The timer ticks inside the box's modal loop, so a synchronous button
 * click in a test still gets its box answered. Each box's caption and text go into Messages. Its
 * result is the next queued answer, or OK when the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.SqlServer;
using Xunit;

namespace PolicyServerSetup.Tests.Wizard
{
	/// <summary>
	/// A shown window for the wizard's screens. It answers the message boxes they show (OK, or the answers queued)
	/// and keeps their texts as "caption: text".
	/// </summary>
	internal sealed class Screens : IDisposable
	{
		/// <summary>
		/// Reads the text of the platform's private message-box form by reflection. The field's
		/// declaring type also tells which open forms are message boxes.
		/// </summary>
		private static readonly FieldInfo MessageText = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
			.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);

		private readonly Timer _timer = new Timer { Interval = 50 };

		public readonly Form Window = new Form();
		public readonly List<string> Messages = new List<string>();
		public readonly Queue<DialogResult> Answers = new Queue<DialogResult>();

		public Screens(Form window = null)
		{
			Window = window ?? Window;
			Window.Show();
			_timer.Tick += (sender, args) => Answer();
			_timer.Start();
		}

		public Control.ControlCollection Parent
		{
			get { return Window.Controls; }
		}

		/// <summary>The screen shown now.</summary>
		public Control Shown(Control.ControlCollection screens = null)
		{
			// Single throws when no screen, or more than one, is visible.
			return (screens ?? Parent).Cast<Control>().Single(screen => screen.Visible);
		}


		private void Answer()
		{
			// ToArray takes a snapshot of OpenForms first, because setting DialogResult closes a
			// box and changes that collection while it is being read.
			foreach (var box in Application.OpenForms.Cast<Form>().Where(form => MessageText.DeclaringType.IsInstanceOfType(form)).ToArray())
			{
				Messages.Add(box.Text + ": " + MessageText.GetValue(box));
				box.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
			}
		}

		public void Dispose()
		{
			_timer.Dispose();
			Window.Dispose();
		}
	}
}
