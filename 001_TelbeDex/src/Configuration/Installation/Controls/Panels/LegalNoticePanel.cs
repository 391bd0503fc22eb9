/*
 * The licence screen shows the text set through LegalNotice in a read-only scrolling box, with
 * Continue relabelled Accept, Exit relabelled Decline and Back hidden.
 */
using System.Windows.Forms;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Configuration.Installation.Controls.Panels
{
    /// <summary>
    /// The licence agreement: Accept goes on, Decline leaves setup.
    /// </summary>
    public class LegalNoticePanel : BasePanel
    {
        internal readonly TextBox Notice = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 560, Height = 260 };

        public LegalNoticePanel()
            : base(NonBrandedResources.LegalNoticeTitle)
        {
            // AddRow turns AutoSize on; turning it off again keeps the box at 560 by 260, so long
            // text scrolls inside it.
            AddRow(Notice).AutoSize = false;
            ContinueButton.Text = NonBrandedResources.ButtonAccept;
            ExitButton.Text = NonBrandedResources.ButtonDecline;
            BackButton.Visible = false;
        }

        public string LegalNotice
        {
            set { Notice.Text = value; }
        }
    }
}
