using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Device;

namespace CydaNia.Data.DataProcessor
{
    /// <summary>
    /// Gives every user a file and folder key of their own: where several users share one UserFileFolderKey, the user
    /// who has had it longest (the lowest UserIndex) keeps it and the others get new random keys of the same length.
    /// </summary>
    public class DuplicateUserFileFolderKeyRepair
    {
        private readonly IDatabaseClass _primaryDatabase;

        /// <remarks>The client version, audit log and administrator connection are those of the caller; the
        /// upgrade writes no audit records through them.</remarks>
        public DuplicateUserFileFolderKeyRepair(ClientCommVersion clientCommVersion, IDatabaseClass primaryDatabase, AuditLog auditLog, AdminConnectionInfo adminConnectionInfo)
        {
            _primaryDatabase = primaryDatabase;
        }

        public void Repair()
        {
            DataSet sharedKeys = _primaryDatabase.SelectQuery(
                @"SELECT UserIndex, UserFileFolderKey FROM CydaNiaUser WHERE UserFileFolderKey IN
                  (SELECT UserFileFolderKey FROM CydaNiaUser WHERE UserFileFolderKey IS NOT NULL GROUP BY UserFileFolderKey HAVING COUNT(*) > 1)
                  ORDER BY UserIndex");

            // Keys are compared as Base64 text because byte arrays in a HashSet compare by
            // reference, so two equal keys would never match.
            var keptKeys = new HashSet<string>();
            using (var random = RandomNumberGenerator.Create())
            {
                // Rows come in UserIndex order, so the first holder of each key is the lowest
                // index and keeps it; every later holder is rekeyed. Example: users 4, 9 and 12
                // share a key, so 4 keeps it and 9 and 12 get two different new ones. Users whose
                // key is NULL never appear here, because NULL never matches IN.
                foreach (DataRow row in sharedKeys.Tables[0].Rows)
                {
                    var key = (byte[])row["UserFileFolderKey"];
                    if (keptKeys.Add(Convert.ToBase64String(key)))
                    {
                        continue;
                    }

                    // Same length as the shared key, so the column's size rules still hold.
                    var newKey = new byte[key.Length];
                    random.GetBytes(newKey);
                    _primaryDatabase.ExecuteCommand("UPDATE CydaNiaUser SET UserFileFolderKey = @UserFileFolderKey, ModTimestamp = GetUtcDate() WHERE UserIndex = @UserIndex",
                        new List<DbParameter>
                        {
                            _primaryDatabase.GetDbParameter("@UserFileFolderKey", MAParameterDataType.VarBinary, newKey),
                            _primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, (int)row["UserIndex"])
                        });
                }
            }
        }
    }
}
