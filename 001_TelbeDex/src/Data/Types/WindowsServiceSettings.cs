using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace CydaNia.Data.Types
{
    /// <summary>
    /// What the Policy Server services are set up with: their database connections and the account they run as.
    /// The service installers read it from the file ToFile writes (WindowsServiceSettingsFilePath), which is deleted
    /// once they have run.
    /// </summary>
    [Serializable]
    public class WindowsServiceSettings
    {
        public string DbConnectionString { get; set; }

        public string LogConnectionString { get; set; }

        public string ServiceAccountDomain { get; set; }

        public string ServiceAccountUserid { get; set; }

        public string ServiceAccountPassword { get; set; }

        /// <summary>
        /// File.Create replaces any file already at path. BinaryFormatter needs the [Serializable]
        /// mark on this class, and the reader must deserialize into this same type.
        /// </summary>
        public static void ToFile(string path, WindowsServiceSettings settings)
        {
            using (FileStream file = File.Create(path))
            {
                new BinaryFormatter().Serialize(file, settings);
            }
        }
    }
}
