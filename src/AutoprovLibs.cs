/*
 * Reads one license and its active phones (v1), caches a per-ID setting (v2 Config), and turns a
 * scheme row into an object (v2 Scheme). KeysLicense's constructor sets static table names that
 * GetJugglerKey builds its SQL from. One KeysLicense must therefore be constructed before any
 * lookup, and the latest construction applies to every caller.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace AutoprovLibs.v1
{
    public class KeysLicense
    {
        /// <summary>
        /// These fields are static, so Autoprovisioning reads them without holding a KeysLicense
        /// instance.
        /// </summary>
        private static string TNPL;
        private static string TNA;
        private static string TNC;

        public KeysLicense(int id, string password, string tnpl, string tna, string tnc)
        {
            TNPL = tnpl;
            TNA = tna;
            TNC = tnc;
        }

        public class Autoprovisioning
        {
            public class JugglerKey
            {
                public string LicenseKey = "";
                public string SchemeGUID = "";
                public bool IsActive;
                /// <summary>
                /// These defaults are what callers get back when no license row matches: empty key
                /// and scheme, inactive, 1899-12-31, no phones.
                /// </summary>
                public DateTime LicenseDate = new DateTime(1899, 12, 31);
                public List<string> PhoneIDs = new List<string>();
            }

            public JugglerKey GetJugglerKey(string licenseKey, string schemeGUID, string licid)
            {
                JugglerKey key = new JugglerKey();

                //
                // The licence, in the asked scheme when it is in several
                //
                DataTable license = HelpersAutoprov.DB.Query(
                    "SELECT l.LicenseKey, l.LicenseDate, s.SchemeGUID, COALESCE(l.IsActive AND s.IsActive, 0) AS IsActive" +
                    " FROM " + TNPL + " l LEFT JOIN " + TNA + " s ON s.LicenseKey = l.LicenseKey" +
                    " WHERE l.LicenseKey = @p0 ORDER BY s.SchemeGUID = @p1 DESC LIMIT 1", licenseKey, schemeGUID);
                // The left join keeps a license that has no scheme row, with SchemeGUID NULL and
                // IsActive 0. The ORDER BY puts the asked scheme's row first. If the license is
                // only in other schemes, one of those rows comes back, so callers can tell a wrong
                // scheme from an unknown key.
                if (license.Rows.Count == 0)
                    return key;

                DataRow row = license.Rows[0];
                key.LicenseKey = (string)row["LicenseKey"];
                key.SchemeGUID = row["SchemeGUID"] as string ?? "";
                key.IsActive = Convert.ToBoolean(row["IsActive"]);
                key.LicenseDate = Convert.ToDateTime(row["LicenseDate"]);

                // Removed phones (IsRemoved non-zero) are left out here, so GetPhoneStatus checks
                // for them with a query of its own.
                foreach (DataRow phone in HelpersAutoprov.DB.Query("SELECT LICID FROM " + TNC + " WHERE LicenseKey = @p0 AND IsRemoved = 0", licenseKey).Rows)
                    key.PhoneIDs.Add((string)phone["LICID"]);

                return key;
            }
        }
    }
}

namespace AutoprovLibs.v2
{
    public class Config
    {
        private static readonly Dictionary<int, Config> configs = new Dictionary<int, Config>();

        public bool LogLicenseValidation;

        public static Config GetConfig(bool reload, int id)
        {
            lock (configs)
            {
                Config config;
                // The lock guards the shared dictionary, and reload re-reads and replaces the
                // cached entry. An ID with no row makes Rows[0] throw and caches nothing.
                if (reload || !configs.TryGetValue(id, out config))
                {
                    DataRow row = HelpersAutoprov.DB.Query("SELECT LogLicenseValidation FROM [Config] WHERE ID = @p0", id).Rows[0];
                    config = new Config { LogLicenseValidation = Convert.ToBoolean(row["LogLicenseValidation"]) };
                    configs[id] = config;
                }
                return config;
            }
        }
    }
}

namespace AutoprovLibs.v2.Structures.DB
{
    public class Scheme
    {
        public string GUID;
        public string Description = "";
        public DateTime validUntil = new DateTime(1899, 12, 31);

        public Scheme(DataRow row)
        {
            if (row == null)
                return;

            GUID = (string)row["GUID"];
            Description = row["Description"] as string ?? "";
            // A NULL validUntil keeps the 1899-12-31 default, so it reads the same as that date.
            if (!Convert.IsDBNull(row["validUntil"]))
                validUntil = Convert.ToDateTime(row["validUntil"]);
        }
    }
}
