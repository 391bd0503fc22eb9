/*
 * Helpers that database upgrade steps call against an IDatabaseClass passed in on each call, with
 * no state kept between calls. They cover dropping a column after clearing its default constraint,
 * seeding a MessageRecord row for an audit message, and listing enterprise and group index pairs.
 * They also seed an application into the Application, EnterpriseApplications and GroupApplication
 * tables. The three application inserts return with a debug line when the database is null and
 * catch and log every exception instead of throwing, so a failed insert never stops the caller;
 * DropColumn, DropDefaultConstraint and GetAllGroupsForAllEnterprises let failures reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes.Enterprise;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Data.DataProcessor.Enterprise;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Upgrade
{
	[SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This still needs to be cleaned up" )]
	public static class UpgradeHelper
	{
		/// <summary>
		/// Clears the column's default constraint first, because SQL Server refuses to drop a
		/// column that a default constraint is still bound to. Both names go into the SQL text as
		/// given, so they must already be valid identifiers.
		/// </summary>
		public static void DropColumn(IDatabaseClass database, string tableName, string columnName)
		{
            DropDefaultConstraint(database, tableName, columnName);
			database.ExecuteCommand(string.Format("ALTER TABLE {0} DROP COLUMN {1}", tableName, columnName));
		}

		/// <summary>
		/// Looks up the name of the column's default constraint and drops it by that name. When the
		/// column has no default, the lookup gives null or empty and nothing is executed, so the
		/// call does nothing for such a column.
		/// </summary>
		public static void DropDefaultConstraint(IDatabaseClass database, string tableName, string columnName)
		{
            List<DbParameter> dbParameters = new List<DbParameter>();
            dbParameters.Add(database.GetDbParameter("@TableName", MAParameterDataType.String, tableName));
            dbParameters.Add(database.GetDbParameter("@ColumnName", MAParameterDataType.String, columnName));

            // object_id resolves the table name and col_name maps the constraint's parent column
            // id back to a name, so both matches are made on names.
            string defaultConstraintSql = @"select [name] from sys.default_constraints 
								where parent_object_id = object_id(@TableName)
								and col_name(parent_object_id, parent_column_id) = @ColumnName";
            string defaultConstraint = database.SelectValue<string>(defaultConstraintSql, dbParameters);

            if (!string.IsNullOrEmpty(defaultConstraint))
            {
                dbParameters.Add(database.GetDbParameter("@ConstraintName", MAParameterDataType.String, defaultConstraint));
                // The constraint name is bracket-quoted with each ] doubled, so DF_a]b becomes
                // [DF_a]]b]; the table name is used exactly as passed.
                string dropConstraintSql =  "alter table "+tableName + " drop constraint ["+ defaultConstraint.Replace("]", "]]") + "]";
                database.ExecuteCommand(dropConstraintSql);
            }
        }

		/// <summary>
		/// Adds a message to the location
		/// </summary>
		/// <param name="auditMessage">Message to add</param>
		public static void AddLogMessage(IDatabaseClass logDatabase, AuditMessage auditMessage)
		{
			// With no log database there is nowhere to record the message, so the call returns
			// without doing anything.
			if (logDatabase == null)
			{
				return;
			}

			List<DbParameter> queryParameters = new List<DbParameter>();
			// The id is the enum's integer value zero-padded to six digits, so value 42 becomes
			// "000042"; the insert below builds the same text.
			queryParameters.Add(logDatabase.GetDbParameter("@MessageID", MAParameterDataType.String, ((int)auditMessage).ToString("000000")));

            DataSet existing = logDatabase.SelectQuery("SELECT MessageID FROM MessageRecord WHERE MessageID=@MessageID", queryParameters);

			// An existing row means the message is already seeded; returning here keeps repeated
			// calls from inserting a second row for the same id.
			if (!Util.IsEmpty( existing ))
			{
				return;
			}

			List<DbParameter> parameters = new List<DbParameter>();
			parameters.Add(logDatabase.GetDbParameter("@MessageID", MAParameterDataType.String, ((int)auditMessage).ToString("000000")));
			// The display text is the enum value's resource string from ServerSharedResources.
			parameters.Add(logDatabase.GetDbParameter("@DisplayText", MAParameterDataType.String, MaFormat.FormatEnum<AuditMessage>(ServerSharedResources.ResourceManager, auditMessage)));

			logDatabase.ExecuteCommand("INSERT INTO MessageRecord (MessageID, DisplayText, ModTimeStamp) VALUES (@MessageID, @DisplayText, GetUtcDate())", parameters);
		}

        /// <summary>
        /// Gets all groups for all enterprises
        /// </summary>
        public static List<Tuple<int, int?>> GetAllGroupsForAllEnterprises(IDatabaseClass primaryDatabase)
        {
            // The first branch gives one row per enterprise above index 0 with a null group,
            // marking the enterprise level; the second gives every group with its enterprise and
            // is not filtered by index. UNION also drops duplicate rows and promises no order.
            const string getGroupsSql = @"	SELECT EnterpriseIndex, null as GroupIndex FROM Enterprise WHERE EnterpriseIndex > 0
									UNION
									SELECT EnterpriseIndex, GroupIndex FROM CydaNiaGroup ";
            DataSet getGroups = primaryDatabase.SelectQuery(getGroupsSql);


            List<Tuple<int, int?>> idList = new List<Tuple<int, int?>>();

            foreach (DataRow dr in getGroups.Tables[0].Rows)
            {
                int enterpriseIndex = (int)dr["EnterpriseIndex"];
                
                int? groupIndex = null;
                // A DBNull group becomes a null int?, so the row (5, NULL) is returned as (5,
                // null).
                if (dr["GroupIndex"] != DBNull.Value)
                {
                    groupIndex = (int)dr["GroupIndex"];
                }

                idList.Add(Tuple.Create(enterpriseIndex, groupIndex));
            }

            return idList;
        }

        /// <summary>
        /// Adds an application to the Application table under its own index, named (and described) by its branded name
        /// </summary>
        public static void AddApplication(IDatabaseClass _primaryDatabase, CydaNiaApplication application, bool enabled)
        {
            // Returns after a debug line instead of throwing, so an upgrade with no primary
            // database carries on.
            if (_primaryDatabase == null)
            {
                Logging.Debug($"Cannot insert application into Application table {application} because _primaryDatabase is NULL");
                return;
            }

            try
            {
                // The branded display string for the enum value is used as both name and
                // description.
                string applicationName = MaFormat.FormatEnum(BrandedResources.ResourceManager, application);

                List<DbParameter> prms = new List<DbParameter>();
                prms.Add(_primaryDatabase.GetDbParameter("@ApplicationIndex", MAParameterDataType.Int, (int)application));
                prms.Add(_primaryDatabase.GetDbParameter("@ApplicationName", MAParameterDataType.String, applicationName));
                prms.Add(_primaryDatabase.GetDbParameter("@Description", MAParameterDataType.String, applicationName));
                prms.Add(_primaryDatabase.GetDbParameter("@Enabled", MAParameterDataType.Boolean, enabled));

                // IDENTITY_INSERT is switched on for this batch so the row takes the enum's
                // integer value as its ApplicationIndex rather than the next identity value, and
                // is switched off again in the same batch.
                string insertSql = @"SET IDENTITY_INSERT Application ON;
                            INSERT INTO Application (ApplicationIndex, ApplicationName, Description, Enabled, ModTimestamp)
                            VALUES (@ApplicationIndex, @ApplicationName, @Description, @Enabled, GetUtcDate());
                            SET IDENTITY_INSERT Application OFF;";

                _primaryDatabase.ExecuteCommand(insertSql, prms);
            }
            catch (Exception ex)
            {
                // Any failure is logged at low level and swallowed, so the caller continues as if
                // the insert had run.
                Logging.Post(TraceCategory.Exception, ActivityLogLevel.Low, TraceMessage.UnhandledException, ex.ToString());
            }
        }

        /// <summary>
        /// Adds one row for each enterprise above index 0 in a single INSERT ... SELECT, giving
        /// each the same Enabled and TurnedOn flags; it does not check whether an enterprise
        /// already has the application.
        /// </summary>
        public static void InsertApplicationIntoEnterpriseApplicationsTable(IDatabaseClass _primaryDatabase, CydaNiaApplication application, bool enabled, bool turnOn)
        {
            if (_primaryDatabase == null)
            {
                Logging.Debug($"Cannot insert application into EnterpriseApplications table {application} because _primaryDatabase is NULL");
                return;
            }

            try
            {
                List<DbParameter> prms = new List<DbParameter>();
                prms.Add(_primaryDatabase.GetDbParameter("@ApplicationIndex", MAParameterDataType.Int, (int)application));
                prms.Add(_primaryDatabase.GetDbParameter("@Enabled", MAParameterDataType.Boolean, enabled));
                prms.Add(_primaryDatabase.GetDbParameter("@TurnOn", MAParameterDataType.Boolean, turnOn));

                string insertSql = @"INSERT INTO EnterpriseApplications (EnterpriseIndex, ApplicationIndex, Enabled, TurnedOn, ModTimestamp) 
                            select EnterpriseIndex, @ApplicationIndex, @Enabled, @TurnOn, GetUtcDate() 
                            FROM Enterprise WHERE enterpriseIndex > 0";

                _primaryDatabase.ExecuteCommand(insertSql, prms);
            }
            catch (Exception ex)
            {
                Logging.Post(TraceCategory.Exception, ActivityLogLevel.Low, TraceMessage.UnhandledException, ex.ToString());
            }
        }

        /// <summary>
        /// Inserts an application into the group application table
        /// </summary>
        public static void InsertApplicationIntoGroupApplicationsTable( IDatabaseClass _primaryDatabase, int groupIndex, CydaNiaApplication application, bool enabled )
        {
            if (_primaryDatabase == null )
            {
                Logging.Debug( $"Cannot insert application into GroupApplications table {application} because _primaryDatabase is NULL" );
                return;
            }
            
            
            try
            {
                List<DbParameter> prms = new List<DbParameter>();
                prms.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex));
                prms.Add(_primaryDatabase.GetDbParameter("@ApplicationIndex", MAParameterDataType.Int, (int)application));
                prms.Add(_primaryDatabase.GetDbParameter("@Enabled", MAParameterDataType.Boolean, enabled));

                // No column list is named, so the values must follow the GroupApplication column
                // order: group, application, enabled flag, timestamp.
                string insertSql = @"INSERT INTO GroupApplication Values(@GroupIndex, @ApplicationIndex, @Enabled, GetUtcDate())";

                _primaryDatabase.ExecuteCommand(insertSql, prms);
            }
            catch (Exception ex)
            {
                Logging.Post(TraceCategory.Exception, ActivityLogLevel.Low, TraceMessage.UnhandledException, ex.ToString());
            }
        }
    }
}
