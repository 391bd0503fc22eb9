using System;
using System.Drawing;
using System.Windows.Forms;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;

namespace CydaNia.Configuration.Installation.Controls.Panels
{
    /// <summary>
    /// One screen of the setup wizard: a title, its fields and the Back, Continue and Exit buttons.
    /// Every screen fills the same parent; DisplayPanel shows it and hides the others.
    /// </summary>
    public class BasePanel : UserControl
    {
        internal readonly Label TitleLabel = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold) };
        internal readonly TableLayoutPanel Fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        internal readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
        internal readonly Button ExitButton, ContinueButton, BackButton;

        public event EventHandler Continue;
        public event EventHandler Back;
        public event EventHandler Exit;

        public BasePanel(string title)
        {
            Dock = DockStyle.Fill;
            // Hidden until DisplayPanel picks it from among the screens sharing the parent.
            Visible = false;
            TitleLabel.Text = title;
            // The buttons flow right to left, so the first one added sits rightmost. On screen
            // they read Back, Continue, Exit.
            ExitButton = AddButton(NonBrandedResources.ButtonExit, (s, e) => Exit?.Invoke(this, e));
            ContinueButton = AddButton(NonBrandedResources.ButtonContinue, (s, e) => Continue?.Invoke(this, e));
            BackButton = AddButton(NonBrandedResources.ButtonBack, (s, e) => RaiseBack());
            // Fields fills, so it is added before the title and buttons. That way it docks last
            // and takes only the space between them.
            Controls.Add(Fields);
            Controls.Add(TitleLabel);
            Controls.Add(Buttons);
        }

        public string Title
        {
            set { TitleLabel.Text = value; }
        }

        /// <summary>Shows this screen in its parent and hides the others.</summary>
        public void DisplayPanel()
        {
            // Needs a parent. Every sibling is hidden, not only other panels.
            foreach (Control screen in Parent.Controls)
            {
                screen.Visible = screen == this;
            }
        }

        protected void RaiseBack()
        {
            Back?.Invoke(this, EventArgs.Empty);
        }

        protected Button AddButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            Buttons.Controls.Add(button);
            return button;
        }

        /// <summary>Adds a control across both columns.</summary>
        protected T AddRow<T>(T control) where T : Control
        {
            control.AutoSize = true;
            Fields.Controls.Add(control);
            // Spanning both columns keeps the label and box pairs from AddTextBox aligned in their
            // two columns.
            Fields.SetColumnSpan(control, 2);
            return control;
        }

        /// <summary>Adds a labelled text box.</summary>
        protected TextBox AddTextBox(string label, bool password = false)
        {
            var box = new TextBox { Width = 260, UseSystemPasswordChar = password };
            // the last row takes the rest of the height: the label keeps to the top of its row, beside its box
            Fields.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
            Fields.Controls.Add(box);
            return box;
        }

        /// <summary>Tells the user what keeps the screen from going on.</summary>
        internal void ShowMessage(string text)
        {
            MessageBox.Show(this, text, BrandedResources.PolicyServerError, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>True when every box holds some text; otherwise says so.</summary>
        protected bool Filled(params TextBox[] boxes)
        {
            // With no boxes given, the result is true.
            foreach (var box in boxes)
            {
                // The first empty box stops the loop, so one message is shown. Text made only of
                // spaces counts as filled.
                if (string.IsNullOrEmpty(box.Text))
                {
                    ShowMessage(NonBrandedResources.FillInEveryField);
                    return false;
                }
            }
            return true;
        }
    }
}
