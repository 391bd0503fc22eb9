using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Data.ClientTypes;

namespace CydaNia.Data.DataProcessor.Application
{
    /// <summary>
    /// Reads which applications groups have (the GroupApplication table of the primary database).
    /// </summary>
    public class ApplicationDataProcessor
    {
        private readonly IDatabaseClass _primaryDatabase;

        public ApplicationDataProcessor(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>Whether the application is enabled for the group; false when the group does not have it.</summary>
        public bool GetApplicationEnabledForGroup(int groupIndex, CydaNiaApplication application)
        {
            // The application's enum number is matched against ApplicationIndex, so
            // CydaNiaApplication numbers must equal those in GroupApplication. Parameters keep
            // both indexes out of the SQL text.
            return _primaryDatabase.SelectValue<bool>("SELECT Enabled FROM GroupApplication WHERE GroupIndex = @GroupIndex AND ApplicationIndex = @ApplicationIndex",
                new List<DbParameter>
                {
                    _primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex),
                    _primaryDatabase.GetDbParameter("@ApplicationIndex", MAParameterDataType.Int, (int)application)
                });
        }
    }
}
