/*
 * Answers a client's license validation request. Page_Init gets the request fields from a
 * QueryString object, which decrypts them. It then checks the scheme, the license key and the
 * phone binding, and turns the outcome into APR parameters. Each check runs only while errorCode
 * is still noError, so the first failure sets errorCode and unregReason and the later checks are
 * skipped. The reply is always a yoda.apr attachment built by GenerateAPR, even on failure; its
 * ValidateStatus tells the client whether the license passed. Failures are also written to several
 * logs through pArrLog and the helper log calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using System.Web.Profile;
using System.Text;

using Microsoft.VisualBasic;

using PhoneParams = HelpersAutoprov.PhoneParams;
using NinjaConfig = AutoprovLibs.v2.Config;
using StructuresDB = AutoprovLibs.v2.Structures.DB;

public class yoda : System.Web.UI.Page, IRequiresSessionState
{
    /// <summary>
    /// Fallback language code, used when the decrypted lcid value is missing or not an integer.
    /// </summary>
    private const int _defaultLCID = 1033;
    /// <summary>
    /// Collects the failure lines of one request; it is filled only in Page_Init's error branch and
    /// flushed by WriteLogs.
    /// </summary>
    private System.Collections.ArrayList pArrLog;

    public yoda()
    {
        // Wired by hand because the page type turns off binding of events by name; Init is where
        // the whole response is produced.
        Init +=new EventHandler(Page_Init);
        pArrLog = new System.Collections.ArrayList();
    }

    protected DefaultProfile Profile
    {
        get { return (DefaultProfile)Context.Profile; }
    }

    protected ASP.global_asax ApplicationInstance
    {
        get { return (ASP.global_asax)Context.ApplicationInstance; }
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        // All caching is turned off so that each validation request reaches the server and no
        // earlier answer is reused.
        Response.Cache.SetCacheability(HttpCacheability.NoCache);
        // An expiry one day in the past makes any cached copy stale at once.
        Response.Cache.SetExpires(DateAndTime.Now.AddDays(-1.0));
        Response.Cache.SetNoStore();
        Response.Cache.SetNoServerCaching();
        Response.Cache.SetAllowResponseInBrowserHistory(false);
        // A custom header added to every response, whatever the validation outcome.
        Response.Headers.Add("melvarex_provisioning", "valid");

        byte[] bufKey = null;
        List<PhoneParams.AprParam> lstParams = new List<PhoneParams.AprParam>();
        string aprError = "";
        AutoprovConsts.ErrorTypes errorCode = AutoprovConsts.ErrorTypes.noError;
        // Starts as NoLicense, so every path that does not reach PhoneOK reports no license.
        HelpersAutoprov.Enums.ResponseValidateStatus vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;

        // NotSet means no check produced a reason; together with an empty key it stops the license
        // log below.
        HelpersAutoprov.Enums.RegUnregReason unregReason = HelpersAutoprov.Enums.RegUnregReason.NotSet;
        // Stays NotChecked unless the phone check runs; the value is written to the license log.
        HelpersAutoprov.Enums.PhoneStatus phoneStatus = HelpersAutoprov.Enums.PhoneStatus.NotChecked;

        //
        // Get QS vars
        //
        string cLicenseKey = "";
        // A marker date: CreatedAt is sent only once the year is past 1899, which happens only
        // after a PhoneOK result.
        DateTime cCreatedAt = new DateTime(1899, 12, 31);

        // Building this object reads, decrypts and parses the current request's query string.
        QueryString QS = new QueryString();
        // The required fields are checked in the order SchemeGUID, LICID, LicenseKey, and only the
        // first missing one is recorded. Example: if LICID and LicenseKey are both empty, the
        // result is missingLICID with NoLICID.
        if (QS.SchemeGUID == "")
        {
            errorCode = AutoprovConsts.ErrorTypes.missingSchemeGUID;
            unregReason = HelpersAutoprov.Enums.RegUnregReason.NoSchemeGUID;

        }
        else if (QS.LICID == "")
        {
            errorCode = AutoprovConsts.ErrorTypes.missingLICID;
            unregReason = HelpersAutoprov.Enums.RegUnregReason.NoLICID;

        }
        else if (QS.LicenseKey == "")
        {
            errorCode = AutoprovConsts.ErrorTypes.missingLicenseKey;
            unregReason = HelpersAutoprov.Enums.RegUnregReason.NoLicenseKey;


        }

        string cSchemeDesc = "";
        // The scheme is looked up only when all three fields are present.
        if (errorCode == AutoprovConsts.ErrorTypes.noError)
        {
            //
            // Check availability & status of the Scheme
            //
            StructuresDB.Scheme tScheme = new StructuresDB.Scheme(Queries2.XWCG.getScheme(QS.SchemeGUID));
            cSchemeDesc = tScheme.Description;

            // An empty GUID from the lookup means the scheme row was not found.
            if ((tScheme.GUID ?? "") == "")
            {
                //
                // The Scheme cannot be accessed
                //
                vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                errorCode = AutoprovConsts.ErrorTypes.unavailableLicenseScheme;
                unregReason = HelpersAutoprov.Enums.RegUnregReason.SchemeGUIDNotFound;

            }
            else if (tScheme.validUntil.Year > 1899 && (DateTime.Compare(tScheme.validUntil, DateAndTime.Today) < 0))
            {
                //
                // Scheme is expired
                //
                vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                errorCode = AutoprovConsts.ErrorTypes.expiredLicenseScheme;
                unregReason = HelpersAutoprov.Enums.RegUnregReason.SchemeExpired;

            }
        }

        //
        // Look up the licence key
        //
        if (errorCode == AutoprovConsts.ErrorTypes.noError)
        {
            //
            // Get the license
            //
            string TNPL;
            string TNC;
            string TNA;
            // Table names for the license and its scheme and phone relations are resolved first
            // and passed to KeysLicense in that order.
            TNPL = HelpersAutoprov.DB.GetTableName(AutoprovConsts.dbTables.NinjaLicensingLicense);
            TNA = HelpersAutoprov.DB.GetTableName(AutoprovConsts.dbTables.NinjaLicensingLicenseToSchemeRelation);
            TNC = HelpersAutoprov.DB.GetTableName(AutoprovConsts.dbTables.NinjaLicensingLicenseToTelephoneRelation);

            AutoprovLibs.v1.KeysLicense xkl = new AutoprovLibs.v1.KeysLicense(0, "LICENSE_PASSWORD_PLACEHOLDER", TNPL, TNA, TNC);
            AutoprovLibs.v1.KeysLicense.Autoprovisioning xa = new AutoprovLibs.v1.KeysLicense.Autoprovisioning();

            // Looks the key up against the requested scheme.
            AutoprovLibs.v1.KeysLicense.Autoprovisioning.JugglerKey key = xa.GetJugglerKey(QS.LicenseKey, QS.SchemeGUID, "");

            // Kept even when empty, so the license log below fires only when a stored key was
            // found.
            cLicenseKey = key.LicenseKey;

            // An empty returned key means no stored license matched.
            if ((key.LicenseKey ?? "") == "")
            {
                vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                errorCode = AutoprovConsts.ErrorTypes.unknownLicenseKey;
                unregReason = HelpersAutoprov.Enums.RegUnregReason.NoLicenseKeyMatched;

            }
            //
            // check the scheme and the licence relation
            //
            else if ((key.SchemeGUID ?? "") != (QS.SchemeGUID ?? ""))
            {
                vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                errorCode = AutoprovConsts.ErrorTypes.unknownLicenseKeyOrSchemeGUID;
                unregReason = HelpersAutoprov.Enums.RegUnregReason.LicenseKeyDoesNotBelongToScheme;


            }
            else
            {
                // The active and phone checks run only once key and scheme agree.
                if (key.IsActive == false)
                {
                    //
                    // The Key is not active (so inactive licence OR licence removed from schema)
                    //
                    vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                    errorCode = AutoprovConsts.ErrorTypes.inactiveLicenseKey;
                    unregReason = HelpersAutoprov.Enums.RegUnregReason.LicenseKeyInactive;


                }
                else if (key.PhoneIDs.Count == 0)
                {
                    //
                    // No phone assigned to the key
                    //
                    vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                    errorCode = AutoprovConsts.ErrorTypes.activeLicenseKeyWithEmptyTNList;
                    unregReason = HelpersAutoprov.Enums.RegUnregReason.LicenseKeyPhoneCountZero;


                }
                else
                {
                    // The result goes into phoneStatus for the log and also drives the switch. key
                    // is passed by ref, so GetPhoneStatus may change it before LicenseDate is
                    // read.
                    switch (phoneStatus = HelpersAutoprov.LICID.GetPhoneStatus(ref key, QS.LICID, QS.LICID_Left, QS.PreviousLicID, true))
                    {
                        //
                        // Valid
                        //
                        case HelpersAutoprov.Enums.PhoneStatus.PhoneOK:
                            // Only this branch sets the creation date and the Valid status.
                            cCreatedAt = key.LicenseDate;
                            vs = HelpersAutoprov.Enums.ResponseValidateStatus.Valid;
                            break;

                        //
                        // Licid not used
                        // used on another phone terminal
                        //
                        case HelpersAutoprov.Enums.PhoneStatus.PhoneDiffers:
                            vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                            errorCode = AutoprovConsts.ErrorTypes.licKeyUsedOnOtherComputer;
                            unregReason = HelpersAutoprov.Enums.RegUnregReason.LicenseKeyAlreadyInUseByOtherLicid;


                            break;

                        //
                        // License has been unregistered
                        //
                        case HelpersAutoprov.Enums.PhoneStatus.LicenseRemoved:
                            vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                            errorCode = AutoprovConsts.ErrorTypes.licKeyUnregistered;
                            unregReason = HelpersAutoprov.Enums.RegUnregReason.AnonymousLicenseKeyInUse;


                            break;

                        // Any other status is reported with the same codes as a key that has no
                        // phones.
                        default:
                            vs = HelpersAutoprov.Enums.ResponseValidateStatus.NoLicense;
                            errorCode = AutoprovConsts.ErrorTypes.activeLicenseKeyWithEmptyTNList;
                            unregReason = HelpersAutoprov.Enums.RegUnregReason.LicenseKeyPhoneCountZero;
                            break;
                    }
                }
            }
        }

        // Send back the info

        if (QS.SchemeGUID == "b45c9d00c8b7478083eb4c58fb73e6bf")
        {
            lstParams.Add(new PhoneParams.AprParam(@"\Response\Validation\ComputerID", QS.LICID));
            // The status is sent as its integer value, so the enum's numbering is part of what the
            // client reads.
            lstParams.Add(new PhoneParams.AprParam(@"\Response\Validation\ValidateStatus", ((int)vs).ToString()));

            if (cCreatedAt.Year > 1899)
            {
                // The time parts are joined with hyphens, not colons, in this format.
                lstParams.Add(new PhoneParams.AprParam(@"\License\CreatedAt", Strings.Format(cCreatedAt, "yyyy-MM-ddTHH-mm-ss")));
            }
        }
        else
        {
            lstParams.Add(new PhoneParams.AprParam(@"\Response\Validation\ComputerID", QS.LICID));
            lstParams.Add(new PhoneParams.AprParam(@"\Response\Validation\ValidateStatus", ((int)vs).ToString()));
        }

        // A license log row is added only when a key matched and some check set a reason. The
        // Valid path leaves unregReason at NotSet, so successful validations are not logged here.
        if (((cLicenseKey ?? "") != "") & (unregReason != HelpersAutoprov.Enums.RegUnregReason.NotSet))
        {
            // ### ADD LOG row to [NinjaLicensing_LicenseLog]
            Queries2.NinjaLicensing.AddLicenseLog(cLicenseKey, QS.LICID, QS.VersionID, phoneStatus, unregReason);

            // The extra validation log depends on a config flag read at the time of the call.
            if (NinjaConfig.GetConfig(false, 0).LogLicenseValidation)
                HelpersAutoprov.Log.LicenseValidation(QS.LICID, QS.LicenseKey, QS.SchemeGUID, unregReason);
        }
        
        // Each failure is logged with the request URL, the error name, key, LICID and scheme
        // description; the description is empty when the scheme was never read.
        if (errorCode != AutoprovConsts.ErrorTypes.noError)
        {
            StringBuilder t = new StringBuilder();
            t.AppendLine("");
            t.AppendLine("yoda.aspx.vb > Page_Init() >>> FORCE-DEMO");
            t.AppendLine(Request.Url.ToString());
            t.AppendLine("\tError:\t" + Enum.GetName(typeof(AutoprovConsts.ErrorTypes), errorCode));
            t.AppendLine("\tLicenseKey:\t" + QS.LicenseKey);
            t.AppendLine("\tLICID:\t" + QS.LICID);
            t.AppendLine("\tScheme:\t" + QS.SchemeGUID + "\t" + cSchemeDesc);
            HelpersAutoprov.Log.LicenseCheckYoda(t.ToString());
        }

        // Serialized once and used for both the APR buffer and the scheme log.
        string params_ = PhoneParams.SerializeAprParams(lstParams);

        // The reply buffer is built for every outcome; only its ValidateStatus tells the client
        // whether the license passed.
        bufKey = GenerateAPR(ref aprError, QS, params_);

        // CompareTo("") > 0 holds for any non-empty string, so the version update and the access
        // log are written whenever a scheme GUID was supplied, even when validation failed.
        if (QS.SchemeGUID.CompareTo("") > 0)
        {
            Queries2.NinjaLicensing.UpdateSoftwareVersion(QS.LicenseKey, QS.LICID, QS.VersionID, QS.LocalIP, QS.WindowsUser);

            Queries2.XWCG.addLog(QS.SchemeGUID, "", QS.LICID, QS.LangCode.ToString(), QS.LicenseKey, QS.VersionID, QS.WindowsUser, QS.LocalIP, "", QS.User, "", "", "", "", errorCode, params_);
        }

        //
        // Write ID info into log file
        //
        if (errorCode != AutoprovConsts.ErrorTypes.noError)
        {
            // Errors while logging are caught so they never stop the reply from being sent.
            try
            {
                pArrLog.Add(Request.Url.ToString());
                pArrLog.Add(string.Format("{0}Error type{0}{1}", "\t", Enum.GetName(typeof(AutoprovConsts.ErrorTypes), errorCode)));
                pArrLog.Add(string.Format("{0}Unreg reason{0}{1}", "\t", Enum.GetName(typeof(HelpersAutoprov.Enums.RegUnregReason), unregReason)));
                pArrLog.Add(string.Format("{0}QS.SchemeGUID{0}{1}", "\t", QS.SchemeGUID));
                pArrLog.Add(string.Format("{0}QS.LicenseKey{0}{1}", "\t", QS.LicenseKey));
                pArrLog.Add(string.Format("{0}QS.LICID{0}{1}", "\t", QS.LICID));
                pArrLog.Add(string.Format("{0}QS.PreviousLicID{0}{1}", "\t", QS.PreviousLicID));
                pArrLog.Add(string.Format("{0}QS.LICID_Left{0}{1}", "\t", QS.LICID_Left));
                pArrLog.Add(string.Format("{0}licenseKey{0}{1}", "\t", cLicenseKey));
                // Hands all the collected lines to the helper log in one call.
                WriteLogs();

            }
            catch (Exception ex)
            {
                string logMessage = "";
                var innerEx = ex;
                // Walks the chain of inner exceptions so every nested message goes into the
                // fallback log, one per line.
                while (innerEx != null)
                {
                    logMessage += innerEx.Message;
                    logMessage += Environment.NewLine;
                    innerEx = innerEx.InnerException;
                }

                // The fallback log is a daily file named after the current date.
                string lFile = string.Format(@"C:\NinjaAutoprovAppData\logs\Licensing\yoda_{0:yyyy-MM-dd}.log", DateAndTime.Now);
                HelpersObnorelPublic.Log.WriteLine(lFile, "yoda.aspx", logMessage);
            }
        }

        //
        // Send back auth key
        //
        HelpersObnorelPublic.HTTP.ResponseBYTE(bufKey, "yoda.apr", HelpersObnorelPublic.HTTP.ResponseType.Attachment, null, false);
    }

    public enum errorMessage
    {
        invalidLicence = 0,
        dbNotAccessible
    }

    private string DisplayQS(QueryString QS)
    {
        StringBuilder QS_Content_ = new StringBuilder();

        string row = "<tr><td>{0}</td><td>{1}</td></tr>";
        QS_Content_.Append("<table border='1'>");
        QS_Content_.AppendFormat(row, "Param name", "Value");
        QS_Content_.AppendFormat(row, "salt", QS.SaltKey);
        QS_Content_.AppendFormat(row, "aid", QS.LicenseKey);
        QS_Content_.AppendFormat(row, "licid", QS.LICID);
        QS_Content_.AppendFormat(row, "lcid", QS.LangCode);
        QS_Content_.AppendFormat(row, "tagstr", QS.SchemeGUID);
        QS_Content_.AppendFormat(row, "vid", QS.VersionID);
        QS_Content_.AppendFormat(row, "winusr", QS.WindowsUser);
        QS_Content_.AppendFormat(row, "localip", QS.LocalIP);
        QS_Content_.AppendFormat(row, "user", QS.User);
        QS_Content_.Append("</table>");

        return QS_Content_.ToString();

    }

    /// <summary>
    /// Builds the reply buffer from the template file named by the ValidationTemplatePath app
    /// setting, resolved under the application's root folder.
    /// </summary>
    private byte[] GenerateAPR(ref string err, QueryString QS, string aprParams)
    {
        int status = 0;

        string templatePath = System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, System.Web.Configuration.WebConfigurationManager.AppSettings["ValidationTemplatePath"]);

        // The client's own sessionid is used as the key only when the client supplied one;
        // otherwise an empty key is passed.
        string sessionKey = QS.SetSaltKeyInResponse ? QS.SaltKey : "";

        return HelpersAutoprov.HelpersNinjaTools.GenerateKeyBuffer(ref err, ref status, templatePath, aprParams, sessionKey);

    }

    private void WriteLogs()
    {
        HelpersAutoprov.Log.Yoda(pArrLog);

    }

    /// <summary>
    /// Holds the decrypted request fields. Every value comes from the encrypted str parameter
    /// except the salt, which comes from sessionid or from the application's license object.
    /// </summary>
    private class QueryString
    {
        /// <summary>
        /// True only when the client sent a sessionid; the reply is then keyed with that same
        /// value.
        /// </summary>
        public bool SetSaltKeyInResponse;
        public string SaltKey;

        public int LangCode;

        public string LICID;
        public string LICID_Left;
        public string PreviousLicID;

        public string LicenseKey;
        public string SchemeGUID;

        public string VersionID;
        public string WindowsUser;
        public string LocalIP;
        public string User;

        /// <summary>
        /// The semicolon-separated name=value pairs of the decrypted str, kept for GetQsParamValue
        /// lookups.
        /// </summary>
        private string[] strParams;

        /// <summary>
        /// The member names are also the parameter names being matched, so renaming a member
        /// changes which key it finds.
        /// </summary>
        private enum qsParamName
        {
            aid, // AccessID (LicenseKey)
            licid,
            prevlicid,
            lcid,
            tagstr, // SchemeGUID
            vid,
            winuser,
            localip,
            user
        }
        /// <summary>
        /// Scans every pair and keeps the last match, so a repeated name yields its final value and
        /// a missing name yields an empty string. Incoming names are lowercased before the match.
        /// Example: "aid=ab=cd" splits into three parts, and only "ab" is kept.
        /// </summary>
        private string GetQsParamValue(qsParamName qsParam)
        {
            string ret = "";

            foreach (string r in strParams)
            {
                // Skips empty entries, such as the one after a trailing semicolon, and entries
                // without '='.
                if (r.CompareTo("") > 0 && r.IndexOf("=") > -1)
                {
                    string[] keyvalue = Strings.Split(r, "=");
                    if (keyvalue.Length > 1 && keyvalue[0].ToLower().CompareTo(Enum.GetName(typeof(qsParamName), qsParam)) == 0)
                    {
                        ret = keyvalue[1];
                    }
                }
            }

            return ret;
        }

        public QueryString()
        {
            // The application-level license object gives the default salt when no sessionid is
            // sent.
            HelpersAutoprov.XLicense.Lic xLic = (HelpersAutoprov.XLicense.Lic)HttpContext.Current.Application["AppVarName_License"];

            HttpRequest req = HttpContext.Current.Request;

            string sessionId_ = req.QueryString["sessionid"];
            if ((sessionId_ ?? "").CompareTo("") > 0)
            {
                this.SetSaltKeyInResponse = true;
                this.SaltKey = sessionId_;
            }
            else
            {
                this.SaltKey = xLic.saltKey;
            }

            string str = req.QueryString["str"];
            // URL decoding turns '+' into spaces, so spaces are changed back to '+' before
            // decrypting to keep the encrypted text intact.
            str = HttpUtility.UrlDecode(str, Encoding.UTF8);
            str = Strings.Replace(str, " ", "+");
            // Decrypted with SaltKey, so the salt must be chosen before this line.
            str = HelpersAutoprov.HelpersNinjaTools.DecryptString(str, SaltKey);

            strParams = Strings.Split(str, ";");

            // A missing or non-numeric lcid falls back to _defaultLCID.
            if (!int.TryParse(GetQsParamValue(qsParamName.lcid), out LangCode))
            {
                LangCode = _defaultLCID;
            }
            this.LICID = GetQsParamValue(qsParamName.licid);
            this.PreviousLicID = GetQsParamValue(qsParamName.prevlicid);
            this.LicenseKey = GetQsParamValue(qsParamName.aid);
            this.VersionID = GetQsParamValue(qsParamName.vid);
            this.SchemeGUID = GetQsParamValue(qsParamName.tagstr);
            this.WindowsUser = GetQsParamValue(qsParamName.winuser);
            this.LocalIP = GetQsParamValue(qsParamName.localip);
            this.User = GetQsParamValue(qsParamName.user);

            // Version, local IP and Windows user are cut to 20, 20 and 40 characters. Example: a
            // 25-character VersionID keeps its first 20.
            if (VersionID.CompareTo("") > 0 && VersionID.Length > 20)
            {
                VersionID = VersionID.Substring(0, 20);
            }

            if (LocalIP.CompareTo("") > 0 && LocalIP.Length > 20)
            {
                LocalIP = LocalIP.Substring(0, 20);
            }


            if (WindowsUser.CompareTo("") > 0 && WindowsUser.Length > 40)
            {
                WindowsUser = WindowsUser.Substring(0, 40);
            }

            // Runs last, after all fields are read; LICID is passed by ref so ParseLICID can
            // rewrite it and fill LICID_Left.
            HelpersAutoprov.LICID.ParseLICID(ref this.LICID, ref this.LICID_Left);

        }
    }
}
