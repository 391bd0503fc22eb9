/*
 * Builds per-user, per-group password records from the user and group tables, moves group PAF data
 * into them, and copies password history re-encrypted with the enterprise key.
 * MigrateUserGroupPasswordAndPasswordHistory creates one record per user-membership row, choosing
 * the admin password, a public certificate or a one-time password. It then copies the history of
 * admin or authorized users. MigrateGroupPAF only finds records with an empty HashedPassword and
 * PublicCert, so it relies on those records already existing.
 * DeletePublicCertAndPasswordHistoryData removes the certificate and history attributes the first
 * migration reads, so it belongs after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Data;
using CydaNia.Data.AdminTypes.Password;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.Audit;
using CydaNia.Data.Access.Enterprise;
using CydaNia.Data.Access.User;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes.Device;
using CydaNia.Data.DataProcessor;
using Convert = System.Convert;

namespace CydaNia.PS.Database.Upgrade._3_1_2
{
	public class PasswordMigration
	{
		private readonly IDatabaseClass _primaryDatabase;
		private readonly AuditLog _auditLog;
		/// <summary>
		/// These two data-access fields are internal and not readonly, so other code in the
		/// assembly can replace them after construction.
		/// </summary>
		internal PasswordHistoryDataAccess _passwordHistoryDataAccess;
		internal UserGroupPasswordDataAccess _userGroupPasswordDataAccess;
		private UsersGroupsDataAccess _usersGroupsDataAccess;

		public PasswordMigration(IDatabaseClass primaryDatabase, AuditLog auditLog)
		{
			_primaryDatabase = primaryDatabase;
			_passwordHistoryDataAccess = new PasswordHistoryDataAccess(_primaryDatabase);
			_userGroupPasswordDataAccess = new UserGroupPasswordDataAccess(_primaryDatabase);
			_auditLog = auditLog;
			_usersGroupsDataAccess = new UsersGroupsDataAccess(_primaryDatabase);
		}

		public void MigrateUserGroupPasswordAndPasswordHistory()
		{
			// Because of the left join, a user in two groups gives two rows and so two records,
			// and for an administrator the password history is copied once into each.
			var userDataSet = GetAllUsersAndGroups();
			foreach (DataRow dr in userDataSet.Tables[0].Rows)
			{
				CreateUserGroupPasswordRecord(dr);
			}
		}

		private void CreateUserGroupPasswordRecord(DataRow dr)
		{
			var enterpriseIndex = (int)dr["EnterpriseIndex"];
			var userIndex = (int)dr["UserIndex"];
			// GroupIndex stays null for a user with no group membership.
			var userGroupPassword = new UserGroupPassword(enterpriseIndex, userIndex, null)
			{
				GroupIndex = DBNull.Value == dr["GroupIndex"] ? (int?)null : (int)dr["GroupIndex"]
			};
			var enterpriseUserType = (UserType)(int)dr["EnterpriseUserType"];
			var groupUserType = (UserType)(int)dr["GroupUserType"];

			// A user counts as admin or authorized if either the enterprise-level type or the
			// group-level type is one of those two.
			var isAdminOrAuthorized = IsAdminOrAuth(enterpriseUserType) || IsAdminOrAuth(groupUserType);
			// Group-level admins or authorized users start with hasOtp set, so they get install
			// permission in the group even without a one-time password.
			var hasOtp = IsAdminOrAuth(groupUserType);

			if (isAdminOrAuthorized)
			{
				userGroupPassword.HashedPassword = dr["AdminPassword"].ToString();

				// When certificate data is found the record becomes a public-key one, but
				// HashedPassword keeps the admin password set above.
				var certInfoDataSet = GetPublicCertDataSet(userGroupPassword.UserIndex);
				if (certInfoDataSet.NotEmpty())
				{
					userGroupPassword.PublicCert = GetAttribute(certInfoDataSet, "Cert");
					userGroupPassword.SpecialValue = GetAttribute(certInfoDataSet, "SpecialValue");

					userGroupPassword.PasswordType = PasswordType.PublicKey;
				}
				else
				{
					userGroupPassword.PasswordType = PasswordType.UserPassword;
				}
			}
			else
			{
				// A user with neither role nor a one-time password still gets a record, with no
				// password fields set here.
				var oneTimePassword = dr["OneTimePassword"].ToString();
				if (!string.IsNullOrEmpty(oneTimePassword))
				{
					userGroupPassword.HashedPassword = oneTimePassword;
					userGroupPassword.MustChangePassword = true;
					hasOtp = true;
					userGroupPassword.PasswordType = PasswordType.UserPassword;
				}
			}

			if (hasOtp)
			{
				// The explicit cast of the nullable GroupIndex throws if it is null, so this step
				// relies on a matching UsersGroups row.
				_usersGroupsDataAccess.SetAllowInstall((int)userGroupPassword.GroupIndex, new[] { userGroupPassword.UserIndex }, true);
			}

			// The insert has to come before MigratePasswordHistory, which reads the stored record
			// back to get its PasswordIndex.
			_userGroupPasswordDataAccess.CreateUserGroupPassword(userGroupPassword);
			if (isAdminOrAuthorized)
			{
				MigratePasswordHistory(userGroupPassword.EnterpriseIndex, userGroupPassword.UserIndex, userGroupPassword.GroupIndex);
			}
		}

		private bool IsAdminOrAuth(UserType userType)
		{
			return userType == UserType.Administrator || userType == UserType.Authorized;
		}

		public bool MigrateGroupPAF()
		{
			// Despite the left join, the WHERE on ugp columns keeps only rows where a
			// usergrouppassword record matched.
			var currentGroupPafAttributes =
				_primaryDatabase.SelectQuery("Select g.EnterpriseIndex, gp.UserId, g.GroupIndex, gp.EDSecretKey, gp.TableSpecialValue \r\n\t\t\t\t\t\t\t\tfrom GroupPAF gp inner join usersgroups ug on gp.memberindex = ug.memberindex\r\n\t\t\t\t\t\t\t\tinner join cydaniagroup g on ug.groupindex = g.groupindex\r\n\t\t\t\t\t\t\t\tleft join usergrouppassword ugp on ugp.groupIndex = g.groupindex and ugp.userIndex = ug.userIndex\r\n\t\t\t\t\t\t\t\tWHERE ugp.HashedPassword = '' and ugp.PublicCert = '';");

			// One processor serves every row. It is built with DeviceCommV5 and a new
			// AdminConnectionInfo.
			var dataProcessor = new UserGroupPasswordDataProcessor(ClientCommVersion.DeviceCommV5, _primaryDatabase, _auditLog, new AdminConnectionInfo());
			foreach (DataRow dr in currentGroupPafAttributes.Tables[0].Rows)
			{
				var enterpriseIndex = (int)dr["EnterpriseIndex"];
				var userId = dr["UserId"].ToString();
				var groupIndex = (int)dr["GroupIndex"];

				// These casts throw if either column is NULL in a row.
				var edSecretKey = (byte[])dr["EDSecretKey"];
				var tableSpecialValue = (byte[])dr["TableSpecialValue"];

				dataProcessor.SaveGroupPafEntry(enterpriseIndex, userId, groupIndex, edSecretKey, tableSpecialValue);
			}
			// The drop is reached only when every row was saved; an exception in the loop leaves
			// GroupPAF in place. The method then always returns true.
			_primaryDatabase.ExecuteCommand(@"Drop table GroupPAF");

			return true;
		}

		/// <summary>
		/// Returns the first row whose AttributeName matches, decoded from base64, or null when
		/// none matches. A malformed value makes FromBase64String throw a FormatException.
		/// </summary>
		private byte[] GetAttribute(DataSet ds, string attributeName)
		{
			foreach (DataRow dr in ds.Tables[0].Rows)
			{
				if (dr["AttributeName"].ToString() == attributeName)
				{
					return Convert.FromBase64String(dr["AttributeValue"].ToString());
				}
			}
			return null;
		}

		private void MigratePasswordHistory(int enterpriseIndex, int userIndex, int? groupIndex)
		{
			// Rows arrive newest first, so history entries are added in that order.
			DataSet ds = GetPasswordHistory(userIndex);
			if (ds.NotEmpty())
			{
				//get the password index from the userGroupPassword index:
				UserGroupPassword userGroupPassword = _userGroupPasswordDataAccess.GetUserGroupPassword(enterpriseIndex, userIndex, groupIndex);

				foreach (DataRow dr in ds.Tables[0].Rows)
				{
					// A new EnterpriseEncryption is built for each row from the same enterprise
					// index.
					var enterpriseEncryption = new EnterpriseEncryption(new EnterpriseDataAccess(_primaryDatabase), enterpriseIndex);

					var b64Value = dr["AttributeValue"].ToString();
					var passwordBytes = Convert.FromBase64String(b64Value);

					// Each stored value is base64-decoded, encrypted with the enterprise's
					// encryption and re-encoded as base64. It is then saved with its original
					// ModTimeStamp.
					var encryptedPassword = Convert.ToBase64String(enterpriseEncryption.Encrypt(passwordBytes));
					// PasswordIndex.Value throws if the record read back has no index.
					_passwordHistoryDataAccess.AddPasswordHistory(new PasswordHistory(userGroupPassword.PasswordIndex.Value, encryptedPassword,(DateTime) (dr["ModTimeStamp"])));
				}
			}
		}

		internal virtual DataSet GetPublicCertDataSet(int userIndex)
		{
			var parameters = new System.Collections.Generic.List<System.Data.Common.DbParameter>();

			parameters.Add(_primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, userIndex));

			// UNION joins the 'Cert' value of category 'CAC' with the 'SpecialValue' of category
			// 'RSACACRecord' and drops duplicate rows. GetAttribute later picks each one by name.
			return _primaryDatabase.SelectQuery(@"SELECT ua.AttributeValue, A.AttributeName FROM UserAttributes ua, attributes a 
													WHERE A.AttributeName = 'Cert' AND UA.ATTRIBUTEINDEX = A.ATTRIBUTEINDEX AND A.ATTRIBUTECATEGORY = 'CAC' AND UA.USERINDEX = @UserIndex
													UNION 
													SELECT ua.AttributeValue, A.AttributeName FROM UserAttributes ua, attributes a 
													WHERE A.AttributeName = 'SpecialValue' AND UA.ATTRIBUTEINDEX = A.ATTRIBUTEINDEX AND A.ATTRIBUTECATEGORY = 'RSACACRecord' 
													AND UA.USERINDEX = @UserIndex",parameters);
		}

		public virtual void DeletePublicCertAndPasswordHistoryData()
		{
			// Runs a DELETE through SelectQuery. Only UserAttributes rows are removed; the
			// matching Attributes definitions remain.
			_primaryDatabase.SelectQuery(@"DELETE FROM UserAttributes WHERE AttributeIndex in (SELECT AttributeIndex from Attributes a
												WHERE (A.AttributeName = 'Cert' and A.ATTRIBUTECATEGORY = 'CAC') or 
												(A.AttributeName = 'SpecialValue' AND A.ATTRIBUTECATEGORY = 'RSACACRecord') or
												(a.AttributeCategory = 'PasswordHistory'))");
		}

		internal virtual DataSet GetAllUsersAndGroups()
		{
			// IsNull turns a missing group type into 0, so the cast to UserType in
			// CreateUserGroupPasswordRecord never meets DBNull.
			return _primaryDatabase.SelectQuery(@"SELECT u.EnterpriseIndex, u.UserIndex, u.AdminPassword, u.UserType EnterpriseUserType, ug.GroupIndex, IsNull(ug.UserType,0) GroupUserType, ug.OneTimePassword 
							FROM CydaNiaUser u Left Join UsersGroups ug on u.UserIndex = ug.UserIndex");
		}

		internal virtual DataSet GetPasswordHistory(int userIndex)
		{
			var parameters = new System.Collections.Generic.List<System.Data.Common.DbParameter>();

			parameters.Add(_primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, userIndex));

			// Sorts newest first by ModTimeStamp, with AttributeName descending breaking ties.
			return _primaryDatabase.SelectQuery(@"select ua.AttributeValue, ua.ModTimeStamp 
			                   from Attributes as a inner join UserAttributes as ua on a.AttributeIndex = ua.AttributeIndex  
			                   where a.AttributeCategory = 'PasswordHistory' and ua.UserIndex = @UserIndex
			                   order by ua.ModTimeStamp desc, a.AttributeName desc",parameters);
		}
	}
}
