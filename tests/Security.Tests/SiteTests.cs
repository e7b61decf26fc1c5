/*
 * Starts the site with start.sh on port 18080, waits until it answers, and seeds schemes, licenses
 * and phones whose keys end in a per-run random suffix. xUnit creates one Site for all SiteTests
 * and disposes it after them. Yoda encrypts parameters the way DecryptString expects. The tests
 * then check the response, the site's daily logs, and rows read back with the sqlite3 tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

// The site, started with the README's start command on its own port, and the rows the tests put in its database.
public class Site : IDisposable
{
    /// <summary>
    /// Five levels above the test binaries' folder is the repository root holding start.sh and
    /// site.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// A fresh 32-hex-digit suffix per run; every {R} in keys, schemes and parameters becomes this
    /// value.
    /// </summary>
    public static readonly string R = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Redirects are not followed, so tests see the 302 and its Location header.
    /// </summary>
    public readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:18080/") };
    private readonly Process start;

    public Site()
    {
        ProcessStartInfo info = new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root };
        info.Environment["PORT"] = "18080";
        start = Process.Start(info);
        // Polls once a second, and fails if start.sh exits or about 180 polls pass.
        for (int waited = 0; !Answers(); waited++)
        {
            Assert.False(start.HasExited || waited > 180, "the site did not start");
            Thread.Sleep(1000);
        }

        Sql($@"INSERT OR REPLACE INTO XWCG_Scheme VALUES ('b45c9d00c8b7478083eb4c58fb73e6bf', 'main', NULL), ('S{R}', 'tests', NULL), ('E{R}', 'expired', '2000-01-01');
            INSERT INTO NinjaLicensing_License VALUES ('K{R}', 1, '2024-05-06 07:08:09'), ('M{R}', 1, '2024-01-01'), ('I{R}', 0, '2024-01-01'), ('Z{R}', 1, '2024-01-01'), ('R{R}', 1, '2024-01-01');
            INSERT INTO NinjaLicensing_LicenseToSchemeRelation VALUES ('K{R}', 'b45c9d00c8b7478083eb4c58fb73e6bf', 1), ('M{R}', 'S{R}', 1), ('I{R}', 'S{R}', 1), ('Z{R}', 'S{R}', 1), ('R{R}', 'S{R}', 1);
            INSERT INTO NinjaLicensing_LicenseToTelephoneRelation (LicenseKey, LICID, IsRemoved) VALUES
                ('K{R}', 'PC1-A', 0), ('M{R}', 'MOVE-1', 0), ('M{R}', 'PREV-1', 0), ('I{R}', 'PC1-A', 0), ('R{R}', 'PC1-A', 0), ('R{R}', 'GONE-1', 1);");
    }

    private bool Answers()
    {
        // license.aspx answers with a redirect once the site serves, and a refused connection
        // counts as not ready.
        try { return Http.GetAsync("license.aspx").Result.StatusCode == HttpStatusCode.Found; }
        catch (Exception) { return false; }
    }

    public string Sql(string sql)
    {
        // sqlite3 prints columns separated by '|', which is why expected values read like 3|7; a
        // non-zero exit fails the test.
        ProcessStartInfo info = new ProcessStartInfo("sqlite3", new[] { Path.Combine(Root, "site/App_Data/security.db"), sql }) { RedirectStandardOutput = true };
        using (Process p = Process.Start(info))
        {
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }

    /// <summary>
    /// Reads today's file, named the way Log.LogFile names it.
    /// </summary>
    public string Log(string name) => File.ReadAllText(Path.Combine(Root, $"site/App_Data/logs/{name}_{DateTime.Now:yyyy-MM-dd}.log"));

    // Calls yoda.aspx as a client does: str encrypted by the sessionid, or by the salt key when none is sent.
    public Task<HttpResponseMessage> Yoda(string parameters, string sessionId = null)
    {
        // The key material is the session ID, or else the saltKey app setting from web.config.
        byte[] key = Encoding.UTF8.GetBytes(sessionId ?? XDocument.Load(Path.Combine(Root, "site/web.config"))
            .Descendants("add").First(a => (string)a.Attribute("key") == "saltKey").Attribute("value").Value);
        using (Aes aes = Aes.Create())
        {
            // SHA-256 of the key bytes is the AES key and MD5 of them the IV, in CBC with PKCS7
            // padding, matching DecryptString; {R} is filled in before encrypting.
            aes.Key = SHA256.HashData(key);
            string str = Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(parameters.Replace("{R}", R)), MD5.HashData(key)));
            return Http.GetAsync("yoda.aspx?str=" + Uri.EscapeDataString(str) + (sessionId == null ? "" : "&sessionid=" + sessionId));
        }
    }

    public void Dispose()
    {
        Process.Start("kill", start.Id.ToString()).WaitForExit();
        start.WaitForExit();
    }
}

public class SiteTests : IClassFixture<Site>
{
    private readonly Site site;
    private readonly string R = Site.R;

    public SiteTests(Site site)
    {
        this.site = site;
    }

    [Fact]
    public async Task YodaValidatesALicenceAndStoresTheClientsVersion()
    {
        // With a session ID sent, the response echoes it as SessionKey.
        HttpResponseMessage response = await site.Yoda("aid=K{R};licid=PC1-A;tagstr=b45c9d00c8b7478083eb4c58fb73e6bf;vid=2.0;winuser=alice;localip=10.1.2.3", "session" + R);
        string apr = await response.Content.ReadAsStringAsync();

        Assert.Equal("attachment; filename=yoda.apr", response.Content.Headers.ContentDisposition.ToString());
        Assert.Contains("SessionKey=session" + R, apr);
        Assert.Contains(@"\Response\Validation\ComputerID=PC1-A", apr);
        Assert.Contains(@"\Response\Validation\ValidateStatus=1", apr);
        Assert.Contains(@"\License\CreatedAt=2024-05-06T07-08-09", apr);
        Assert.Equal("2.0|10.1.2.3|alice", site.Sql($"SELECT VersionID, LocalIP, WindowsUser FROM NinjaLicensing_LicenseToTelephoneRelation WHERE LicenseKey = 'K{R}'"));
        Assert.Equal("1", site.Sql($"SELECT count(*) FROM XWCG_Log WHERE LicenseKey = 'K{R}' AND SchemeGUID = 'b45c9d00c8b7478083eb4c58fb73e6bf'"));
    }

    /// <summary>
    /// One case per refusal, in the error enum's order. The last column is the expected LicenseLog
    /// row as PhoneStatus|Reason, e.g. 1|10 for PhoneDiffers with
    /// LicenseKeyAlreadyInUseByOtherLicid, or empty where no such row is expected.
    /// </summary>
    [Theory]
    [InlineData("aid=K{R};licid=PC1-A", "missingSchemeGUID", "NoSchemeGUID", "")]
    [InlineData("aid=K{R};tagstr=S{R}", "missingLICID", "NoLICID", "")]
    [InlineData("licid=PC1-A;tagstr=S{R}", "missingLicenseKey", "NoLicenseKey", "")]
    [InlineData("aid=K{R};licid=PC1-A;tagstr=U{R}", "unavailableLicenseScheme", "SchemeGUIDNotFound", "")]
    [InlineData("aid=K{R};licid=PC1-A;tagstr=E{R}", "expiredLicenseScheme", "SchemeExpired", "")]
    [InlineData("aid=X{R};licid=PC1-A;tagstr=S{R}", "unknownLicenseKey", "NoLicenseKeyMatched", "")]
    [InlineData("aid=K{R};licid=PC1-A;tagstr=S{R}", "unknownLicenseKeyOrSchemeGUID", "LicenseKeyDoesNotBelongToScheme", "3|7")]
    [InlineData("aid=I{R};licid=PC1-A;tagstr=S{R}", "inactiveLicenseKey", "LicenseKeyInactive", "3|8")]
    [InlineData("aid=Z{R};licid=PC1-A;tagstr=S{R}", "activeLicenseKeyWithEmptyTNList", "LicenseKeyPhoneCountZero", "3|9")]
    [InlineData("aid=R{R};licid=OTHER-1;tagstr=S{R}", "licKeyUsedOnOtherComputer", "LicenseKeyAlreadyInUseByOtherLicid", "1|10")]
    [InlineData("aid=R{R};licid=GONE-1;tagstr=S{R}", "licKeyUnregistered", "AnonymousLicenseKeyInUse", "2|11")]
    public async Task YodaRefusesWithStatusZeroAndLogsWhy(string parameters, string error, string reason, string licenseLog)
    {
        string apr = await (await site.Yoda(parameters)).Content.ReadAsStringAsync();
        // Turns a=b;c=d into a dictionary; a missing parameter counts as empty.
        var p = parameters.Replace("{R}", R).Split(';').Select(a => a.Split('=')).ToDictionary(a => a[0], a => a[1]);
        string aid = p.GetValueOrDefault("aid", ""), licid = p.GetValueOrDefault("licid", ""), scheme = p.GetValueOrDefault("tagstr", "");

        Assert.Contains(@"\Response\Validation\ValidateStatus=0", apr);
        Assert.Contains($"\tError type\t{error}\n\tUnreg reason\t{reason}\n\tQS.SchemeGUID\t{scheme}\n\tQS.LicenseKey\t{aid}\n\tQS.LICID\t{licid}\n", site.Log("yoda"));
        Assert.Contains($"\tError:\t{error}\n\tLicenseKey:\t{aid}\n\tLICID:\t{licid}\n", site.Log("LicenseCheckYoda"));
        // Only cases that reach the key checks write a LicenseLog row and a LicenseValidation
        // line.
        if (licenseLog != "")
        {
            Assert.Equal(licenseLog, site.Sql($"SELECT PhoneStatus, Reason FROM NinjaLicensing_LicenseLog WHERE LicenseKey = '{aid}' AND LICID = '{licid}'"));
            Assert.Contains($"{licid}\t{aid}\t{scheme}\t{reason}", site.Log("LicenseValidation"));
        }
    }

    /// <summary>
    /// MOVE-2 matches MOVE-1 on the part before '-'; NEW-9 matches nothing that way, so PREV-1
    /// moves through prevlicid.
    /// </summary>
    [Theory]
    [InlineData("licid=MOVE-2", "MOVE-1", "MOVE-2")]
    [InlineData("licid=NEW-9;prevlicid=PREV-1", "PREV-1", "NEW-9")]
    public async Task YodaMovesAPhoneToTheComputersNewLicid(string parameters, string oldLicid, string newLicid)
    {
        // Doubled braces leave a literal {R} for Yoda to replace.
        string apr = await (await site.Yoda($"aid=M{{R}};tagstr=S{{R}};{parameters}", "session" + R)).Content.ReadAsStringAsync();

        Assert.Contains(@"\Response\Validation\ValidateStatus=1", apr);
        // 0|1 means the old LICID is gone and the new one is stored once.
        Assert.Equal("0|1", site.Sql($"SELECT sum(LICID = '{oldLicid}'), sum(LICID = '{newLicid}') FROM NinjaLicensing_LicenseToTelephoneRelation WHERE LicenseKey = 'M{R}'"));
    }

    [Theory]
    [InlineData("license.aspx")]
    [InlineData("licenseRequest.aspx")]
    public async Task PageForwardsToLicensingDefaultWithTheQuery(string page)
    {
        HttpResponseMessage response = await site.Http.GetAsync(page + "?a=1&b=2");

        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        Assert.EndsWith($"licensing/default/{page}?a=1&b=2", response.Headers.Location.ToString());
    }
}
