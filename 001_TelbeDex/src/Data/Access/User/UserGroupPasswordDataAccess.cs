/*
 * Stores and loads one password row per user and group through the shared database object, mapping
 * between UserGroupPassword objects and table columns. CreateUserGroupPassword writes a row
 * stamped with the database's UTC time. GetUserGroupPassword reads a matching row back. The
 * certificate round-trips as Base64 text, and a null certificate is written as empty text, so it
 * also reads back as null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Data.AdminTypes.Password;

namespace CydaNia.Data.Access.User
{
    /// <summary>
    /// Writes and reads users' passwords in the UserGroupPassword table of the primary database. A missing password
    /// or certificate is stored as an empty string, the certificate as Base64 text.
    /// </summary>
    public class UserGroupPasswordDataAccess
    {
        /// <summary>
        /// Every query of this class runs on this object, which the class never connects or
        /// disconnects. The caller owns the connection's lifetime and any transaction around these
        /// calls.
        /// </summary>
        private readonly IDatabaseClass _primaryDatabase;

        public UserGroupPasswordDataAccess(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        public void CreateUserGroupPassword(UserGroupPassword password)
        {
            // A null HashedPassword is written as an empty string, so it later reads back as empty
            // text rather than null. SpecialValue is passed as given, and PasswordType is stored
            // as its integer value.
            _primaryDatabase.ExecuteCommand(
                @"INSERT INTO UserGroupPassword (EnterpriseIndex, UserIndex, GroupIndex, HashedPassword, PublicCert, SpecialValue, MustChangePassword, PasswordType, ModTimestamp)
                  VALUES (@EnterpriseIndex, @UserIndex, @GroupIndex, @HashedPassword, @PublicCert, @SpecialValue, @MustChangePassword, @PasswordType, GetUtcDate())",
                new List<DbParameter>
                {
                    _primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, password.EnterpriseIndex),
                    _primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, password.UserIndex),
                    _primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, password.GroupIndex),
                    _primaryDatabase.GetDbParameter("@HashedPassword", MAParameterDataType.String, password.HashedPassword ?? string.Empty),
                    _primaryDatabase.GetDbParameter("@PublicCert", MAParameterDataType.String, password.PublicCert == null ? string.Empty : Convert.ToBase64String(password.PublicCert)),
                    _primaryDatabase.GetDbParameter("@SpecialValue", MAParameterDataType.VarBinary, password.SpecialValue),
                    _primaryDatabase.GetDbParameter("@MustChangePassword", MAParameterDataType.Boolean, password.MustChangePassword),
                    _primaryDatabase.GetDbParameter("@PasswordType", MAParameterDataType.Int, (int)password.PasswordType)
                });
        }

        /// <summary>The user's password in the group (or in the enterprise when groupIndex is null); null when there is none.</summary>
        public UserGroupPassword GetUserGroupPassword(int enterpriseIndex, int userIndex, int? groupIndex)
        {
            var parameters = new List<DbParameter>
            {
                _primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex),
                _primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, userIndex)
            };
            // The WHERE clause ends with an open AND that one of the two branches below completes.
            // SQL equality never matches NULL, so the enterprise-level case needs IS NULL rather
            // than a parameter.
            string sql = @"SELECT PasswordIndex, HashedPassword, PublicCert, SpecialValue, MustChangePassword, PasswordType FROM UserGroupPassword
                           WHERE EnterpriseIndex = @EnterpriseIndex AND UserIndex = @UserIndex AND ";
            if (groupIndex.HasValue)
            {
                sql += "GroupIndex = @GroupIndex";
                parameters.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex.Value));
            }
            else
            {
                sql += "GroupIndex IS NULL";
            }

            // Only the first returned row is read, even when more than one row matches.
            DataSet result = _primaryDatabase.SelectQuery(sql, parameters);
            if (result.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            DataRow row = result.Tables[0].Rows[0];
            // The certificate column is read with 'as', so a database NULL becomes null, and both
            // NULL and empty text give a null certificate. GroupIndex comes from the argument, not
            // from the row.
            string publicCert = row["PublicCert"] as string;
            return new UserGroupPassword(enterpriseIndex, userIndex, (int)row["PasswordIndex"])
            {
                GroupIndex = groupIndex,
                HashedPassword = row["HashedPassword"] as string,
                PublicCert = string.IsNullOrEmpty(publicCert) ? null : Convert.FromBase64String(publicCert),
                SpecialValue = row["SpecialValue"] as byte[],
                MustChangePassword = (bool)row["MustChangePassword"],
                PasswordType = (PasswordType)(int)row["PasswordType"]
            };
        }
    }
}
