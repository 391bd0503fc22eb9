//
//  LegalNoticeController
//
using System.Windows.Forms;

namespace CydaNia.Configuration.Installation.Controls.Panels.Controllers
{
	/// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
	public class LegalNoticeController : BasePanelController
	{
		/// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
	    public LegalNoticeController(ControlCollection parentControl, string name, string legalNotice) : base(parentControl)
		{           
            // The panel already exists through its field initializer. It is registered first, then
            // given its notice text.
            SetupPanel(legalNoticePanel, name, null);
            SetLegalNotice(legalNotice);
		}

		/// <summary>
		/// The method is virtual, so a subclass can change how the notice reaches the panel. Here
		/// it assigns the text directly.
		/// </summary>
		internal virtual void SetLegalNotice(string legalNotice)
		{
            legalNoticePanel.LegalNotice = legalNotice;
		}	 
            
		/// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public override void GoForward()
        {
            // Both navigation directions just redisplay the same notice panel.
            legalNoticePanel.DisplayPanel();
        }
 
        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public override void GoBack()
        {
            legalNoticePanel.DisplayPanel();
        }

        /// <summary>
        /// The panel is created through the field initializer, before the constructor body calls
        /// `SetupPanel`.
        /// </summary>
        private readonly LegalNoticePanel legalNoticePanel = new LegalNoticePanel();
	}
}
