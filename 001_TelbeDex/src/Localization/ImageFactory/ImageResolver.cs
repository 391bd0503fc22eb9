using System.Drawing;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Localization.ImageFactory
{
    public enum CydaNiaLogo
    {
        PolicyServerInstall
    }

    /// <summary>
    /// The pictures and texts of the setup program's screens.
    /// </summary>
    public class ImageResolver
    {
        /// <summary>The logo (a blank banner).</summary>
        public Image GetLogo(CydaNiaLogo logo)
        {
            // A new 600×60 bitmap on each call, which the caller owns and should dispose; the logo
            // argument is ignored.
            return new Bitmap(600, 60);
        }

        /// <summary>The end-user licence agreement.</summary>
        public string GetEULA()
        {
            return NonBrandedResources.EndUserLicenseAgreement;
        }
    }
}
