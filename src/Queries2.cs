/*
 * Runs the fixed queries on the scheme, log and license tables through DB.Query, each value bound
 * by position.
 */
using System.Data;

using DB = HelpersAutoprov.DB;

namespace Queries2
{
    public static class XWCG
    {
        public static DataRow getScheme(string guid)
        {
            DataTable scheme = DB.Query("SELECT GUID, Description, validUntil FROM [XWCG_Scheme] WHERE GUID = @p0", guid);
            // Returns null for an unknown GUID, which Scheme's constructor accepts.
            return scheme.Rows.Count > 0 ? scheme.Rows[0] : null;
        }

        public static void addLog(string schemeGUID, string extra1, string licid, string lcid, string licenseKey, string versionId, string windowsUser, string localIp,
            string extra2, string user, string extra3, string extra4, string extra5, string extra6, AutoprovConsts.ErrorTypes errorCode, string aprParams)
        {
            // Positional insert: the sixteen values must follow the table's column order, and
            // errorCode is stored as its integer.
            DB.Query("INSERT INTO [XWCG_Log] VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15)",
                schemeGUID, extra1, licid, lcid, licenseKey, versionId, windowsUser, localIp, extra2, user, extra3, extra4, extra5, extra6, (int)errorCode, aprParams);
        }
    }

    public static class NinjaLicensing
    {
        public static void UpdateSoftwareVersion(string licenseKey, string licid, string versionId, string localIp, string windowsUser)
        {
            // The SET uses @p2 to @p4 because names bind to the argument index, not to their order
            // in the SQL; removed phone rows of the pair are updated too.
            DB.Query("UPDATE " + DB.GetTableName(AutoprovConsts.dbTables.NinjaLicensingLicenseToTelephoneRelation) +
                " SET VersionID = @p2, LocalIP = @p3, WindowsUser = @p4 WHERE LicenseKey = @p0 AND LICID = @p1", licenseKey, licid, versionId, localIp, windowsUser);
        }

        public static void AddLicenseLog(string licenseKey, string licid, string versionId, HelpersAutoprov.Enums.PhoneStatus phoneStatus, HelpersAutoprov.Enums.RegUnregReason reason)
        {
            // Stores both enums as integers, so NotChecked with LicenseKeyDoesNotBelongToScheme
            // reads 3|7 in sqlite3.
            DB.Query("INSERT INTO [NinjaLicensing_LicenseLog] VALUES (@p0, @p1, @p2, @p3, @p4)", licenseKey, licid, versionId, (int)phoneStatus, (int)reason);
        }
    }
}
