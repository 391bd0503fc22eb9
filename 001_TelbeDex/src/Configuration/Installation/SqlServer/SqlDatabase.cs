using System;
using System.Collections;
using System.Data;
using System.IO;
using CydaNia.Data;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.SqlServer
{
	/// <summary>
	/// Writes PDA types, devices and software, default report assignments and missing policy HMACs
	/// to a connected database. The PDA methods record failures in ErrorStr and return false or -1.
	/// The HMAC methods throw instead.
	/// </summary>
	public class SqlDatabase
	{
		//
		// Member variables
		//
		private SQLDatabase	maConnection;
		private string		errorStr;
        private string      errorMessage;
		
		public SqlDatabase( SQLDatabase connectedDatabase )
		{
			// ErrorStr starts empty. No method clears it, so after a later success it still holds
			// the last recorded failure.
			this.errorStr = string.Empty;
			this.maConnection = connectedDatabase;
		}

		/// <summary>
		/// string	Read only access to the ErrorStr, so external code can always be sure that it can read from here
		/// </summary>
		public string ErrorStr
		{
			get
			{
				return errorStr;
			}
		}

		/// <summary>
		/// string	Read only access to the ErrorMessage, so external code can always be sure that it can read from here
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				return errorMessage;
			}
		}

		/// <summary>
		/// Doubles each single quote so the value can sit inside '...' in SQL text; for example,
		/// O'Brien becomes O''Brien. Null stays null, which concatenates as an empty literal ''.
		/// </summary>
		private static string EscapeSqlLiteral( string value )
		{
			return value == null ? null : value.Replace( "'", "''" );
		}

		/// <summary>
		/// UpdatePDASoftware	Update the PDA software that's on file with the data provided in an XML stream
		/// </summary>
		public virtual bool UpdatePDASoftware( string xmlData )
		{
			StringReader reader;
			DataSet ds;
			bool bRetVal = false;
            byte[] bFileBlock;

			// The delete runs before the XML is read. If parsing or any row fails, the table stays
			// emptied or partly refilled and the method returns false.
			try
			{
				//
				// We've got a new software set for this release, so drop the old data
				// NB.  We can only do this once, because once we start appending new rows
				// we'll then destroy from this point
				//
                maConnection.ExecuteCommand( "DELETE FROM PDASOFTWARE" );

				reader = new StringReader( xmlData );
				ds = new DataSet();
				ds.ReadXml( reader );
				// XML with no table or no rows leaves PDASOFTWARE empty and still returns true.
				if( ds.Tables.Count > 0 )
				{
					if( ds.Tables[ 0 ].Rows.Count > 0 )
					{
                        // Each row needs the FileBlock, PDAType, ApplicationName, Filename and
                        // MAVersion columns. A missing column, or FileBlock that is not valid
                        // base64, throws, and the message lands in ErrorStr.
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            // Decode the file block, as this is base64 encoded in our xml file
                            bFileBlock = Convert.FromBase64String(dr["FileBlock"].ToString());

                            // Now add the PDA software to the server
                            if (!AddPDASoftware(dr["PDAType"].ToString(), dr["ApplicationName"].ToString(), dr["Filename"].ToString(), dr["MAVersion"].ToString(), bFileBlock.Length, bFileBlock))
                            {
                                // A failed row stops the loop. Rows before it stay written, and
                                // ErrorStr keeps whatever AddPDASoftware recorded.
                                return false;
                            }
                        }
					}
				}
				bRetVal = true;
			}
			catch( Exception e )
			{
				errorStr = e.Message;
			}
			
			return bRetVal;
		}

		/// <summary>
		/// UpdatePDADevice	Update the PDA Devices on file with the data provided in an XML stream
		/// </summary>
		public virtual bool UpdatePDADevice( string xmlData )
		{
			StringReader reader;
			DataSet ds;
			bool bRetVal = false;

			try
			{
				// Unlike UpdatePDASoftware, nothing is deleted first. Each device is added, or
				// updated by name.
				reader = new StringReader( xmlData );
				ds = new DataSet();
				ds.ReadXml( reader );

				// Add the device types
                if (Util.NotEmpty(ds))
				{
					foreach( DataRow dr in ds.Tables[ 0 ].Rows )
					{
						if( !AddPDADevice( 
							dr[ "PDAType" ].ToString(),
							dr[ "PDADeviceName" ].ToString(),
							dr[ "HeaderTag" ].ToString()
							) )
						{
							return false;
						}
					}
				}
				bRetVal = true;
			}
            catch( Exception e )
			{
				errorStr = e.Message;
			}
			
			return bRetVal;
		}

        /// <summary>
        /// AddPDADevice	Add a new PDA device to the database
        /// </summary>
        public bool AddPDADevice( string pdaType, string pdaDeviceName, string headerTag )
		{
			int nPDATypeIndex;
			bool bRetVal = false;
			int nPDADeviceIndex;

			try
			{
                // First, we have to find the PDA type index number that matches the type so we can
                // add the device with the right type
                nPDATypeIndex = maConnection.SelectInteger("SELECT PDATYPEINDEX FROM PDATYPE WHERE PDATYPE = '" + EscapeSqlLiteral(pdaType) + "'");
                // -1 is taken as no matching type, and the type is then created.
                if (nPDATypeIndex == -1)
                {
                    // If there's an error, try adding the PDA type to the list...
                    nPDATypeIndex = AddPDAType(pdaType);
                }
                if (nPDATypeIndex == -1)
                {
                    return false;
                }
                // Second, add the device to the table
                // We'll also see if this device already exists in the table
                nPDADeviceIndex = maConnection.SelectInteger("SELECT PDADEVICEINDEX FROM PDADEVICE WHERE PDADEVICENAME = '" + EscapeSqlLiteral(pdaDeviceName) + "'");
                // An existing device keeps its name and gets the new type index and header tag.
                if (nPDADeviceIndex == -1)
				{
					Hashtable par = new Hashtable();
					par.Add( "VarChar|PDADeviceName", pdaDeviceName );
					par.Add( "VarChar|HeaderTag", headerTag );

					string insertStr = @"INSERT INTO PDADEVICE ( PDATYPEINDEX, PDADeviceName, HeaderTag, MODTIMESTAMP ) VALUES( " +
                        nPDATypeIndex.ToString() +
                        ", @PDADeviceName, @HeaderTag, GetUTCDate() ) ";
                    // True only when a row was written. Zero rows affected returns false without
                    // setting ErrorStr.
                    if( maConnection.ExecuteCommand( insertStr, par ) > 0 )
					{
						bRetVal = true;
					}
				}
				else
				{
                    Hashtable par = new Hashtable();
                    par.Add("VarChar|HeaderTag", headerTag);

                    string updateStr = @"UPDATE PDADEVICE SET PDATYPEINDEX = " +
                        nPDATypeIndex.ToString() +
                        ", HeaderTag = @HeaderTag" +
                        ", ModTimestamp = GetUTCDate() " +
                        "WHERE PDADEVICEINDEX = " + 
                        nPDADeviceIndex.ToString();
                    if( maConnection.ExecuteCommand( updateStr, par ) > 0 )
					{
						bRetVal = true;
					}
				}
			}
			catch( Exception e )
			{
				errorStr = e.Message;
			}
			
			return bRetVal;
		}

		/// <summary>
		/// AddPDAType	Add a new PDA type to the PDA types table
		/// </summary>
		public int AddPDAType( string pdaType )
		{
			try
			{
                Hashtable par = new Hashtable(1);
                par.Add("VarChar|PDAType", pdaType);

                string insertStr = @"INSERT INTO PDATYPE( PDATYPE, MODTIMESTAMP ) VALUES ( @PDATYPE, GetUTCDate() )";
                // On success the new index is read back by type name. Otherwise -1 is returned,
                // with ErrorStr set from the connection or the exception.
                if (maConnection.ExecuteCommand(insertStr, par) > 0)
				{
					//Get the index of the inserted row
					return maConnection.SelectInteger( "SELECT PDATYPEINDEX FROM PDATYPE WHERE PDATYPE = '" + EscapeSqlLiteral( pdaType ) + "'" );
				}
				else
				{
					errorStr = maConnection.GetErrorStr();
				}
			}
			catch( Exception e )
			{
				errorStr = e.Message;
			}
			return -1;
		}


		/// <summary>
		/// AddPDASoftware	Add a new piece of PDA software to the system, for the specific PDA type
		/// </summary>
		public bool AddPDASoftware( string pdaType, string applicationName, string fileName, string maVersion, int fileSize, byte[] fileBlock )
		{
			int nApplicationIndex;
			int nPDATypeIndex;
			bool bRetVal = false;
			int nPDASoftwareIndex;

			try
			{
				//
				// First, we need to find the applicationindex that matches the application name so we can
				// add the software for that type
				//
				nApplicationIndex = maConnection.SelectInteger( "SELECT APPLICATIONINDEX FROM APPLICATION WHERE APPLICATIONNAME = '" + EscapeSqlLiteral( applicationName ) + "'" );

				//
				// Second, we need to find the PDATYPEINDEX number that matches the type so we can
				// add the software with the right type
				//
				nPDATypeIndex = maConnection.SelectInteger( "SELECT PDATYPEINDEX FROM PDATYPE WHERE PDATYPE = '" + EscapeSqlLiteral( pdaType ) + "'" );
				// The missing type is created before the application check. A row naming an
				// unknown application therefore returns false but can still leave a new PDA type
				// behind.
				if( nPDATypeIndex == -1 )
				{
					//
					// If we had an error, try adding the PDA type to the list...
					//
					nPDATypeIndex = AddPDAType( pdaType );
				}
				if( nApplicationIndex == -1 || nPDATypeIndex == -1 )
				{
					return false;
				}

				//
				// Now add the software to the table
				//
				// We'll also see if the software we're trying to add already exists in the table
				//
				nPDASoftwareIndex = maConnection.SelectInteger( "SELECT PDASOFTWAREINDEX FROM PDASOFTWARE WHERE APPLICATIONINDEX = "
					+ nApplicationIndex.ToString() + " AND FILENAME = '" + EscapeSqlLiteral( fileName ) + "' AND PDATYPEINDEX = " + nPDATypeIndex.ToString() );
				// Software is matched on application, file name and type together. The same file
				// for another type or application gets its own row.
				if( nPDASoftwareIndex == -1 )
				{
                    Hashtable par = new Hashtable();
                    par.Add( "VarChar|FileName", fileName );
                    par.Add( "VarChar|MAVersion", maVersion );
                    par.Add( "Image|FileBlock", fileBlock );

					// The insert stores fileBlock.Length as the size, while the update below
					// stores fileSize. UpdatePDASoftware passes the same length for both.
					string insertStr = "INSERT INTO PDASOFTWARE ( APPLICATIONINDEX, PDATYPEINDEX, FILENAME, MAVERSION, FILESIZE, FILEBLOCK, MODTIMESTAMP ) VALUES( " +
						nApplicationIndex.ToString() + ", " + nPDATypeIndex.ToString() + 
						", @FileName, " + 
                        "@MAVersion, " + 
                        fileBlock.Length.ToString() + ", @FileBlock, GetUTCDate() ) ";
                    if( maConnection.ExecuteCommand( insertStr, par ) > 0 )
					{
						bRetVal = true;
					}
				}
				else
				{
                    Hashtable par = new Hashtable();
                    par.Add("VarChar|MAVersion", maVersion);
                    par.Add("Image|FileBlock", fileBlock);

                    string updateStr = @"UPDATE PDASOFTWARE SET " +
                                        "MAVERSION = @MAVersion, " +
                                        "FILESIZE = " + fileSize.ToString() + ", " +
                                        "FILEBLOCK = @FileBlock, " +
                                        "MODTIMESTAMP = GetUTCDate() " +
                                        "WHERE PDASOFTWAREINDEX = " + nPDASoftwareIndex.ToString();
                    if( maConnection.ExecuteCommand( updateStr, par ) > 0 )
					{
						bRetVal = true;
					}
				}

			}
			catch( Exception e )
			{
				errorStr = e.Message;
			}
			
			return bRetVal;
		}

		/// <summary>
		/// AssignAllReportsToAllEnterprisesThatDontAlreadyHaveThem
		/// this method will go thru all the enterprises and add all the default reports to each unless they already have it. 
		/// </summary>
		public void AssignAllReportsToAllEnterprisesThatDontAlreadyHaveThem()
		{
			// Failures are only logged and the method returns normally. Enterprises handled before
			// the failure keep their new rows.
			try
			{
				//get a dataset of enterpriseindex's
				DataSet ds = maConnection.SelectQuery("select EnterpriseIndex from Enterprise");
				//get out if we dont have any rows.
                if (false == Util.NotEmpty(ds)) return;

                foreach (DataRow dr in ds.Tables[0].Rows)
				{
					//go thru each one and add all of the reports that are set to active in the reports table
					int enterpriseIndex = (int)dr[0];
					// The left join keeps only active reports this enterprise lacks, so a rerun
					// adds nothing twice. For example, with reports 1, 2 and 3 active and the
					// enterprise holding 2, only 1 and 3 are inserted.
					string query = string.Format(
						@"INSERT INTO EnterpriseReport (EnterpriseIndex, ReportIndex, ModTimestamp )  
                                  SELECT {0} as EnterpriseIndex, r.ReportIndex, GetDate()  
                                  FROM Reports r  
                                    left join EnterpriseReport er on er.ReportIndex = r.ReportIndex AND er.EnterpriseIndex = {0}  
                                  WHERE r.Active = 1 AND er.EnterpriseIndex IS NULL ", enterpriseIndex);

					maConnection.ExecuteCommand(query);
				}
			}
			catch (Exception e)
			{
				Logging.Post(TraceCategory.PolicyServer, e);
			}
		}

	    /// <summary>
	    /// This method populates the missing policy value and policy file HMACs, which is part of upgrade to version 3.1.
	    /// </summary>
	    public void PopulatePolicyValueHmacs(string currentVersionText)
	    {
            Version currentVersion = new Version(currentVersionText);
            Version hmacMigrateVersion = new Version("3.1.0.0");
	        if (currentVersion < hmacMigrateVersion)
	        {
				// Both steps fill only rows whose HMAC is NULL, so a rerun after a failure skips
				// the rows already done.
				UpdateGroupOrEnterprisePolicyHmacs();
				UpdateGroupOrEnterprisePolicyFileHmacs();
			}
		}

		/// <summary>
		/// This method populates GroupPolicy table with the HMAC's in PolicyValueHmac column where they are missing.
		/// </summary>
		private void UpdateGroupOrEnterprisePolicyHmacs()
		{
			// The joins supply each group policy row's EnterpriseIndex, which the HMAC is computed
			// with.
			string selectGroupPolicy = @"SELECT gp.*, e.EnterpriseIndex, e.DeviceID from GroupPolicy gp 
                           join CydaNiaGroup g on gp.GroupIndex = g.GroupIndex 
                           join Enterprise e on g.EnterpriseIndex = e.EnterpriseIndex";

			DataSet groupPolicyDataSet = maConnection.SelectQuery(selectGroupPolicy);
			// A null result throws rather than counting as no rows.
			if (groupPolicyDataSet == null)
			{
				throw new PolicyServerException(PSException.DatabaseSelectException);
			}
			if (groupPolicyDataSet.Tables[0].Rows.Count > 0)
			{
				foreach (DataRow dr in groupPolicyDataSet.Tables[0].Rows)
				{
					byte[] oldHmac = null;

					// Only rows with a NULL HMAC are updated. An existing HMAC is kept as it is.
					if (dr["PolicyValueHmac"] != null && !Convert.IsDBNull(dr["PolicyValueHmac"]))
					{
						oldHmac = (byte[])dr["PolicyValueHmac"];
					}
					if (oldHmac == null)
					{
						// A NULL in any of these columns reads as an empty string, and int.Parse
						// then throws, ending the migration.
						int enterpriseIndex = int.Parse(dr["EnterpriseIndex"].ToString());
						int policyIndex = int.Parse(dr["PolicyIndex"].ToString());
						string policyValue = dr["PolicyValue"].ToString();

				        PolicyIntegrityDataProcessor policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(maConnection);
                        byte[] value_hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, policyIndex, enterpriseIndex);

						string updatePolicyValueHmac = "UPDATE GroupPolicy SET PolicyValueHmac = @PolicyValueHmac WHERE ValueIndex = @ValueIndex";
						Hashtable par = new Hashtable();
						par.Add("Binary|PolicyValueHmac", value_hmac);
						par.Add("int|ValueIndex", int.Parse(dr["ValueIndex"].ToString()));

						// Exactly one row must change per ValueIndex. Any other count throws, and
						// rows updated earlier stay updated.
						if (maConnection.ExecuteCommand(updatePolicyValueHmac, par) != 1)
						{
							throw new PolicyServerException(PSException.DatabaseUpdateException);
						}
					}
				}
			}
		}

        /// <summary>
        /// This method populates GroupPolicyFile table with the HMAC's in FileBlockHmac column where they are missing.
        /// </summary>
        private void UpdateGroupOrEnterprisePolicyFileHmacs()
        {
            // Only the size is selected here, not the block. Each block is read separately in
            // GetFileBlock.
            string selectGroupPolicy = @"select gpf.FileIndex, gpf.FileBlockHmac, gpf.FileSize, e.EnterpriseIndex, e.DeviceID 
                                            from GroupPolicyFile gpf
                                            join GroupPolicy gp on gpf.ValueIndex = gp.ValueIndex
                                            join CydaNiaGroup g on gp.GroupIndex = g.GroupIndex
                                            join Enterprise e on g.EnterpriseIndex = e.EnterpriseIndex";

            DataSet groupPolicyDataSet = maConnection.SelectQuery(selectGroupPolicy);
            if (groupPolicyDataSet == null)
            {
                throw new PolicyServerException(PSException.DatabaseSelectException);
            }
            if (groupPolicyDataSet.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dr in groupPolicyDataSet.Tables[0].Rows)
                {
                    byte[] oldHmac = null;

                    if (dr["FileBlockHmac"] != null && !DBNull.Value.Equals(dr["FileBlockHmac"]))
                    {
                        oldHmac = (byte[]) dr["FileBlockHmac"];
                    }

                    if (oldHmac == null)
                    {
                        int enterpriseIndex = int.Parse(dr["EnterpriseIndex"].ToString());
                        int fileIndex = int.Parse(dr["FileIndex"].ToString());
                        int fileSize = int.Parse(dr["FileSize"].ToString());

                        byte[] fileBlock = GetFileBlock(fileIndex, fileSize);

					    PolicyIntegrityDataProcessor policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(maConnection);
                        // The file HMAC is computed with the FileIndex where the value HMAC uses
                        // the PolicyIndex.
                        byte[] value_hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(fileBlock, fileIndex, enterpriseIndex);

                        string updatePolicyValueHmac = "UPDATE GroupPolicyFile SET FileBlockHmac = @FileBlockHmac WHERE FileIndex = @FileIndex";
                        Hashtable par = new Hashtable();
                        par.Add("Binary|FileBlockHmac", value_hmac);
                        par.Add("int|FileIndex", fileIndex);

                        // As with policy values, exactly one row must change. Otherwise the
                        // migration stops, with earlier files already updated.
                        if (maConnection.ExecuteCommand(updatePolicyValueHmac, par) != 1)
                        {
                            throw new PolicyServerException(PSException.DatabaseUpdateException);
                        }
                    }
                }
            }
        }

	    /// <summary>
	    /// fileSize comes from the row's FileSize column and is passed to ReadFile with the file
	    /// index.
	    /// </summary>
	    private byte[] GetFileBlock(int fileIndex, int fileSize)
	    {
			string sqlTextFileBlock = "SELECT FILEBLOCK FROM GROUPPOLICYFILE WHERE FILEINDEX = @FileIndex";
			Hashtable htFileBlock = new Hashtable(1);
			htFileBlock.Add("Integer|FileIndex", fileIndex);
			return maConnection.ReadFile(sqlTextFileBlock, htFileBlock, 0, fileSize);
        }
    }
}
