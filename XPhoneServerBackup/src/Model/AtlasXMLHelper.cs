/*
 * Reads the two database connection strings from an Atlas XML configuration file and pulls the
 * server instance and database name out of each. The constructor opens a reader on the given file.
 * GetConnectionString turns a SqlDB value into an XPath query on that reader. LoadDbConfig runs it
 * for both databases, parses each string with TryGetInstanceAndDBName and collects everything in
 * an AtlasXmlResult. That result can then be compared with a BackupConfig to see whether the
 * stored backup settings still match the file.
 */
using CALBEREL.Atlas;
using System;
using XPhoneServerBackup.contracts;
using static XPhoneServerBackup.Model.AtlasXMLHelper;

namespace XPhoneServerBackup.Model
{
    internal class AtlasXMLHelper
    {
        /// <summary>
        ///   a_atlasXmlPath: Pfad zur Atlas.xml cfg-Datei
        /// </summary>
        private string m_atlasXmlPath;
        private ATConfigurationFileReader m_configReader;
        public AtlasXMLHelper(string a_atlasXmlPath)
        {
            m_atlasXmlPath = a_atlasXmlPath;
            m_configReader = new ATConfigurationFileReader(m_atlasXmlPath);
        }

        /// <summary>
        /// Maps the enum to an XPath attribute: XPDATA reads the connection attribute of
        /// Databases/Main and XPSTATS that of Databases/Stats. Any other value leaves the path
        /// empty.
        /// </summary>
        public string GetConnectionString(SqlDB a_sqlDB)
        {
            string path = string.Empty;
            switch (a_sqlDB)
            {
                case SqlDB.XPDATA:
                    path = "//configuration/Databases/Main/@connection";
                    break;
                case SqlDB.XPSTATS:
                    path = "//configuration/Databases/Stats/@connection";
                    break;
            }
            return m_configReader.ReadDataString(path, string.Empty);
        }

        /// <summary>
        /// Returns true only when both Data Source and Initial Catalog are found. Keys are matched
        /// by case-insensitive prefix after surrounding whitespace is removed. Only the
        /// text between the first and the second '=' is kept, so a value that contains '=' is cut
        /// short. If a key appears more than once, the last one wins.
        /// </summary>
        public bool TryGetInstanceAndDBName(string a_connectionString, out string a_instanceName, out string a_dbName)
        {
            a_instanceName = string.Empty;
            a_dbName = string.Empty;
            if (String.IsNullOrEmpty(a_connectionString))
            {
                return false;
            }
            string[] splitted = a_connectionString.Split(';');
            // Example: "Data Source=SRV\SQL; Initial Catalog=XPhone" splits and trims into "Data
            // Source=SRV\SQL" and "Initial Catalog=XPhone", giving instance SRV\SQL and database
            // XPhone. The value itself is not trimmed, so "Data Source = SRV" yields " SRV" with a
            // leading space.
            foreach (var item in Array.ConvertAll(splitted, s => s.Trim()))
            {
                // split entry with identifier eg "Data Source=..."
                if (item.ToUpper().StartsWith("Initial Catalog".ToUpper()))
                {
                    var dbStringPair = item.Split('=');
                    if (dbStringPair.Length > 1)
                    {
                        a_dbName = dbStringPair[1];
                    }
                }

                if (item.ToUpper().StartsWith("Data Source".ToUpper()))
                {
                    var instanceIdStringPair = item.Split('=');
                    if (instanceIdStringPair.Length > 1)
                    {
                        a_instanceName = instanceIdStringPair[1];
                    }
                }
            }
            return !String.IsNullOrEmpty(a_dbName) && !String.IsNullOrEmpty(a_instanceName);
        }


        /// <summary>
        /// Holds the parsed values for both databases. Instance and database properties stay null
        /// when parsing fails, because LoadDbConfig assigns them only on success. The
        /// HasXPhoneConfig and HasAnalyticsConfig properties report whether connection string,
        /// instance and database name are all non-empty.
        /// </summary>
        internal class AtlasXmlResult
        {
            public string ConStringXPhone { get; set; }
            public string ConStringAnalytics { get; set; }
            public string InstanceXPhone { get; set; }
            public string InstanceAnalytics { get; set; }
            public string DBNameXPhone { get; set; }
            public string DBNameAnalytics { get; set; }
            public string DBNameAnalyticsRaw { get; set; }

            public bool HasXPhoneConfig => !String.IsNullOrEmpty(ConStringXPhone) && !String.IsNullOrEmpty(DBNameXPhone) && !String.IsNullOrEmpty(InstanceXPhone);
            public bool HasAnalyticsConfig => !String.IsNullOrEmpty(ConStringAnalytics) && !String.IsNullOrEmpty(DBNameAnalytics) && !String.IsNullOrEmpty(InstanceAnalytics);
            /// <summary>
            /// Returns true if any of the five instance or database names differs, ignoring case.
            /// Equals is called on the BackupConfig values, so all five must be non-null there; a
            /// null on this side simply counts as different.
            /// </summary>
            public bool IsDifferentToConfig(BackupConfig a_config)
            {
                return !a_config.InstanceAnalytics.Equals(InstanceAnalytics, StringComparison.OrdinalIgnoreCase) ||
                    !a_config.DatabaseAnalytics.Equals(DBNameAnalytics, StringComparison.OrdinalIgnoreCase) ||
                    !a_config.InstanceXPhone.Equals(InstanceXPhone, StringComparison.OrdinalIgnoreCase) ||
                    !a_config.DatabaseXPhone.Equals(DBNameXPhone, StringComparison.OrdinalIgnoreCase) ||
                    !a_config.DatabaseAnalyticsRaw.Equals(DBNameAnalyticsRaw, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Connection strings are stored even when they cannot be parsed. The parsed fields for a
        /// database are set only when both its instance and its database name were found.
        /// </summary>
        public AtlasXmlResult LoadDbConfig()
        {
            AtlasXmlResult resu = new AtlasXmlResult();

            var dbCfgData = GetConnectionString(SqlDB.XPDATA);
            var dbCfgStats = GetConnectionString(SqlDB.XPSTATS);
            resu.ConStringXPhone = dbCfgData;
            resu.ConStringAnalytics = dbCfgStats;

            if (TryGetInstanceAndDBName(dbCfgData, out string instanceIdXPHONE, out string dbNameXPHONE))
            {
                resu.DBNameXPhone = dbNameXPHONE;
                resu.InstanceXPhone = instanceIdXPHONE;
            }

            if (TryGetInstanceAndDBName(dbCfgStats, out string instanceIdANALYTICS, out string dbNameANALYTICS))
            {
                resu.InstanceAnalytics = instanceIdANALYTICS;
                resu.DBNameAnalytics = dbNameANALYTICS;
                // The raw analytics database name is derived by appending "Raw", so Analytics
                // becomes AnalyticsRaw.
                resu.DBNameAnalyticsRaw = $"{dbNameANALYTICS}Raw";
            }
            return resu;
        }

        public enum SqlDB
        {
            XPDATA,
            XPSTATS
        }
    }
}
