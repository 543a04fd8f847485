/*
 * Prepares the federation tables in the Main database. It drops the FederationAuthorization table
 * if it exists. For FederationContactRequest, it either checks the existing columns and optionally
 * empties the table, or creates the table with its columns and indexes. Any failure, including a
 * wrapped table-creation error, is logged and not passed to the caller.
 */
using System;
using System.Linq;

using System.Data.SqlClient;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Data.MSSQL;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Util;

namespace CALBEREL.Atlas.Federation
{
  internal static class PersistentData
  {
    internal static void Initialize()
    {
      try
      {
        ATDataConnection dbConnection = ATDataServices.GetDBConnection("Main");

        // Both usings end together: the data-access scope is closed and the SqlConnection disposed
        // when the block exits, even on an exception.
        using (SqlConnection sqlConn = dbConnection.SqlConnection)
        using (dbConnection.StartDataAccess(true))
        {
          if (DBServices.TableExists(sqlConn, "FederationAuthorization"))
          {
            DBServices.DeleteTable(sqlConn, "FederationAuthorization");
          }

          if (DBServices.TableExists(sqlConn, "FederationContactRequest"))
          {
            DBServices.CheckTableStructure(sqlConn, "FederationContactRequest", FederationSrvDefines.FederationContactRequestTableInfo.ColumnInfos);

            // Only an existing table is cleared; a newly created one starts empty.
            if (AtlasConfig.DeleteAuthorizations)
            {
              DBServices.ClearTable(sqlConn, "FederationContactRequest");
            }
          }
          else
          {
            try
            {
              Log.Common.TRACE(() => "Creating table FederationContactRequest...");
              ATMSSQLDataServices.CreateDatabaseTable(sqlConn, "FederationContactRequest", FederationSrvDefines.FederationContactRequestTableInfo.ColumnInfos.ToArray(), (ATMSSQLConstraintInfo[])null, FederationSrvDefines.FederationContactRequestTableInfo.IndexInfos.ToArray());
              Log.Common.TRACE(() => "Table FederationContactRequest successfully created.");
            }
            catch (Exception exc)
            {
              // The wrapper names the table in the error, but the outer catch still only logs it.
              throw new ATDataTableCreationException("FederationContactRequest", exc);
            }
          }
        }
      }
      catch (Exception exc)
      {
        Log.Common.ERROR(exc);
      }
    }
  }
}
