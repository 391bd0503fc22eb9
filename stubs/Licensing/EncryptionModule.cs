// Stand-in for the licensing module's decryption of the activation code a master installer leaves in the
// registry (EncryptionModule), which cannot be had here: it gives the text back as it is, for the activation-code
// check to refuse.
namespace CydaNia.Data.AdminTypes.MasterInstaller
{
    public static class EncryptionModule
    {
        public static string Decrypt(string text)
        {
            return text;
        }
    }
}
