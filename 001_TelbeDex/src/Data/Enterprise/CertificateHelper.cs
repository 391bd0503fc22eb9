using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Security.Cryptography.X509Certificates;
using CydaNia.Configuration.Installation.SqlServer;

namespace CydaNia.Data.Enterprise
{
    /// <summary>
    /// Stores the certificate the TMEE service presents: read from a PFX file with its password, kept (Base64 DER)
    /// on the enterprises' rows of the primary database.
    /// </summary>
    public class CertificateHelper
    {
        private readonly SqlServerLogon _logon;
        private readonly string _databaseName;

        public CertificateHelper(SqlServerLogon logon, string databaseName)
        {
            _logon = logon;
            _databaseName = databaseName;
        }

        /// <summary>Reads the certificate (a wrong password throws) and stores it.</summary>
        public void UpdateCertificate(string path, string password)
        {
            // Only the file and password are needed here; a wrong password throws before any
            // database work is done.
            var certificate = new X509Certificate2(path, password);
            // A separate unpooled connection is opened for this single update and is always closed
            // in the finally.
            IDatabaseClass database = new SQLDatabase(_databaseName, _logon.UserName, _logon.Password, _logon.Server, false);
            database.ConnectToDatabase();
            try
            {
                // There is no WHERE clause, so every enterprise row gets the same certificate.
                // X509ContentType.Cert exports only the public certificate; the private key is
                // never stored.
                database.ExecuteCommand("UPDATE Enterprise SET Certificate = @Certificate", new List<DbParameter>
                {
                    database.GetDbParameter("@Certificate", MAParameterDataType.String, Convert.ToBase64String(certificate.Export(X509ContentType.Cert)))
                });
            }
            finally
            {
                database.DisconnectFromDatabase();
            }
        }
    }
}
