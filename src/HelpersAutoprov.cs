/*
 * Helpers behind license validation: parameterised SQLite queries, matching a computer's LICID
 * against a license's phones, daily log files, decrypting the request string and filling the
 * response template. GetPhoneStatus works on a JugglerKey from GetJugglerKey and can rewrite a
 * phone row in place. The enums are stored as integers in the log tables, so their order is part
 * of the stored data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Configuration;
using Mono.Data.Sqlite;

using JugglerKey = AutoprovLibs.v1.KeysLicense.Autoprovisioning.JugglerKey;

namespace HelpersAutoprov
{
    public class PhoneParams
    {
        public class AprParam
        {
            public string Path;
            public string Value;

            public AprParam(string path, string value)
            {
                Path = path;
                Value = value;
            }
        }

        public static string SerializeAprParams(List<AprParam> aprParams)
        {
            // Gives one Path=Value line per parameter, joined by CRLF, with no line ending after
            // the last and nothing escaped; an empty list gives an empty string.
            return string.Join("\r\n", aprParams.Select(p => p.Path + "=" + p.Value));
        }
    }

    public static class Enums
    {
        public enum ResponseValidateStatus
        {
            NoLicense = 0,
            Valid = 1
        }

        public enum RegUnregReason
        {
            /// <summary>
            /// Stored as integers in the license log, e.g. LicenseKeyDoesNotBelongToScheme is 7 and
            /// AnonymousLicenseKeyInUse 11, so new values go at the end.
            /// </summary>
            NotSet = 0,
            NoSchemeGUID,
            NoLICID,
            NoLicenseKey,
            SchemeGUIDNotFound,
            SchemeExpired,
            NoLicenseKeyMatched,
            LicenseKeyDoesNotBelongToScheme,
            LicenseKeyInactive,
            LicenseKeyPhoneCountZero,
            LicenseKeyAlreadyInUseByOtherLicid,
            AnonymousLicenseKeyInUse
        }

        public enum PhoneStatus
        {
            /// <summary>
            /// Stored as integers too: PhoneOK 0, PhoneDiffers 1, LicenseRemoved 2, NotChecked 3.
            /// </summary>
            PhoneOK,
            PhoneDiffers,
            LicenseRemoved,
            NotChecked
        }
    }

    public static class DB
    {
        public static string GetTableName(AutoprovConsts.dbTables table)
        {
            // NinjaLicensingLicense -> [NinjaLicensing_License]
            return "[" + table.ToString().Replace("NinjaLicensing", "NinjaLicensing_") + "]";
        }

        //
        // Runs one parameterised command (@p0, @p1, ...) on the site's database
        //
        public static DataTable Query(string sql, params object[] values)
        {
            // Each call makes a new connection from the Security connection string and disposes it
            // afterwards. Fill opens the connection itself, and commands that return no rows give
            // an empty table.
            using (SqliteConnection cn = new SqliteConnection(WebConfigurationManager.ConnectionStrings["Security"].ConnectionString))
            using (SqliteCommand cmd = new SqliteCommand(sql, cn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);

                DataTable table = new DataTable();
                new SqliteDataAdapter(cmd).Fill(table);
                return table;
            }
        }
    }

    public static class LICID
    {
        public static void ParseLICID(ref string licid, ref string licidLeft)
        {
            // Keeps the part before the first '-', e.g. PC1-A gives PC1; a LICID without '-' is
            // kept whole.
            licidLeft = licid.Split('-')[0];
        }

        public static Enums.PhoneStatus GetPhoneStatus(ref JugglerKey key, string licid, string licidLeft, string prevLicId, bool updateDB)
        {
            if (key.PhoneIDs.Contains(licid))
                return Enums.PhoneStatus.PhoneOK;

            string TNC = DB.GetTableName(AutoprovConsts.dbTables.NinjaLicensingLicenseToTelephoneRelation);

            //
            // The computer's LICID changed: move its phone row to the new one
            //
            int i = key.PhoneIDs.FindIndex(id => (prevLicId != "" && id == prevLicId) || id.Split('-')[0] == licidLeft);
            // A phone matches if it is the non-empty previous LICID, or if it shares the part
            // before '-'. For example, phones [MOVE-1] with LICID MOVE-2 match on MOVE. Only the
            // first match moves, and with updateDB false only the in-memory list changes.
            if (i > -1)
            {
                if (updateDB)
                    DB.Query("UPDATE " + TNC + " SET LICID = @p0 WHERE LicenseKey = @p1 AND LICID = @p2 AND IsRemoved = 0", licid, key.LicenseKey, key.PhoneIDs[i]);
                key.PhoneIDs[i] = licid;
                return Enums.PhoneStatus.PhoneOK;
            }

            // Removed phones are not in PhoneIDs, so this query tells a LICID whose phone was
            // removed apart from one never seen on this license.
            if (DB.Query("SELECT 1 FROM " + TNC + " WHERE LicenseKey = @p0 AND LICID = @p1 AND IsRemoved <> 0", key.LicenseKey, licid).Rows.Count > 0)
                return Enums.PhoneStatus.LicenseRemoved;

            return Enums.PhoneStatus.PhoneDiffers;
        }
    }

    public static class Log
    {
        private static string LogFile(string name)
        {
            // LogFolder is taken relative to the site's root, and each name gets one file per
            // local day, named name_yyyy-MM-dd.log.
            string folder = Path.Combine(HttpRuntime.AppDomainAppPath, WebConfigurationManager.AppSettings["LogFolder"]);
            return Path.Combine(folder, string.Format("{0}_{1:yyyy-MM-dd}.log", name, DateTime.Now));
        }

        public static void LicenseValidation(string licid, string licenseKey, string schemeGUID, Enums.RegUnregReason reason)
        {
            // Writes one tab-separated line: LICID, key, scheme, then the reason's enum name.
            HelpersObnorelPublic.Log.WriteLine(LogFile("LicenseValidation"), "yoda.aspx", string.Join("\t", licid, licenseKey, schemeGUID, reason));
        }

        public static void LicenseCheckYoda(string text)
        {
            HelpersObnorelPublic.Log.WriteLine(LogFile("LicenseCheckYoda"), "yoda.aspx", text);
        }

        public static void Yoda(ArrayList lines)
        {
            HelpersObnorelPublic.Log.WriteLine(LogFile("yoda"), "yoda.aspx", string.Join(Environment.NewLine, lines.ToArray()));
        }
    }

    public static class HelpersNinjaTools
    {
        //
        // text: Base64 of AES (CBC, PKCS7), key = SHA-256 and IV = MD5 of the key's UTF-8 bytes
        //
        public static string DecryptString(string text, string key)
        {
            // Any exception, such as text that is not Base64 or fails the padding check, gives an
            // empty string, the same as an empty plaintext.
            try
            {
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                byte[] cipher = Convert.FromBase64String(text);
                using (Aes aes = Aes.Create())
                using (ICryptoTransform decryptor = aes.CreateDecryptor(SHA256.Create().ComputeHash(keyBytes), MD5.Create().ComputeHash(keyBytes)))
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static byte[] GenerateKeyBuffer(ref string err, ref int status, string templatePath, string aprParams, string sessionKey)
        {
            try
            {
                string apr = File.ReadAllText(templatePath).Replace("%SessionKey%", sessionKey).Replace("%Params%", aprParams);
                return Encoding.UTF8.GetBytes(apr);
            }
            catch (Exception ex)
            {
                // On failure status becomes 1 and an empty buffer is returned; on success err and
                // status are left as passed in.
                err = ex.Message;
                status = 1;
                return new byte[0];
            }
        }
    }

    public class XLicense
    {
        public class Lic
        {
            public string saltKey;
        }
    }
}
