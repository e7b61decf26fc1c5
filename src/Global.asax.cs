/*
 * Puts one shared Lic holding the saltKey app setting into application state when the site starts.
 */
using System;
using System.Web;
using System.Web.Configuration;

namespace ASP
{
    public class global_asax : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            Application["AppVarName_License"] = new HelpersAutoprov.XLicense.Lic { saltKey = WebConfigurationManager.AppSettings["saltKey"] };
        }
    }
}
