/*
 * Base for the license page: its Init handler sends every request on to
 * licensing/default/license.aspx and carries the original query string along.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.SessionState;
using System.Web.Profile;

public class license : System.Web.UI.Page, IRequiresSessionState
{
    public license()
    {
        Init +=new EventHandler(Page_Init);
    }

    protected virtual HtmlForm form1 { get; set; }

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
           // Request.Url.Query already starts with '?' when it is not empty, so the query is
           // passed on intact.
           Response.Redirect("licensing/default/license.aspx" + Request.Url.Query);
    }
}
