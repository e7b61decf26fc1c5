/*
 * Sends every request on to licensing/default/licenseRequest.aspx, with the same query string,
 * during page init.
 */
using System;
using System.Web.SessionState;

public class licenseRequest : System.Web.UI.Page, IRequiresSessionState
{
    public licenseRequest()
    {
        Init +=new EventHandler(Page_Init);
    }

    protected void Page_Init(object sender, EventArgs e)
    {
           Response.Redirect("licensing/default/licenseRequest.aspx" + Request.Url.Query);
    }
}
