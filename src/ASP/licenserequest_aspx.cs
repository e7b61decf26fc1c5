/*
 * Builds the page object for ~/licenseRequest.aspx on top of licenseRequest, with an empty control
 * tree. The first instance computes the dependencies of the .aspx and its code file and stores
 * them in static fields for later instances. Each request then runs base setup, culture setup,
 * dependency attachment and request validation, in that order.
 */
namespace ASP
{
    using System;
    using System.Diagnostics;
    using System.Web;
    using System.Web.Caching;
    using System.Web.DynamicData;
    using System.Web.Profile;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Data;
    using global::System.Diagnostics;
    using global::System.Globalization;
    using global::System.Resources;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Text;
    using global::System.Web;
    using global::System.Web.Caching;
    using global::System.Web.DynamicData;
    using global::System.Web.Profile;
    using global::System.Web.Security;
    using global::System.Web.SessionState;
    using global::System.Web.UI;
    using global::System.Web.UI.HtmlControls;
    using global::System.Web.UI.WebControls;
    using global::System.Web.UI.WebControls.WebParts;
    using global::System.Xml;
    using global::System.Xml.Linq;
    
    [CompilerGlobalScopeAttribute()]
    public class licenserequest_aspx : licenseRequest
    {
        /// <summary>
        /// Becomes true once the first instance has stored __fileDependencies; after that,
        /// constructors skip the lookup.
        /// </summary>
        private static bool __initialized;
        
        private static object __fileDependencies;
        
        [DebuggerNonUserCode()]
        public licenserequest_aspx()
        {
            string[] dependencies;
            this.AppRelativeVirtualPath = "~/licenseRequest.aspx";
            if ((licenserequest_aspx.__initialized == false))
            {
                dependencies = new String[2];
                dependencies[0] = "~/licenseRequest.aspx";
                dependencies[1] = "~/licenseRequest.aspx.vb";
                licenserequest_aspx.__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                licenserequest_aspx.__initialized = true;
            }
            // Applied to every instance, outside the one-time block.
            this.Server.ScriptTimeout = 30000000;
        }
        
        /// <summary>
        /// False turns off binding of Page_* methods by name, so any handlers must be wired by
        /// hand.
        /// </summary>
        protected override bool SupportAutoEvents
        {
            get
            {
                return false;
            }
        }
        
        [DebuggerNonUserCode()]
        private void __BuildControlTree(licenserequest_aspx __ctrl)
        {
            // No child controls are added after culture setup, so the page contributes no markup
            // of its own.
            this.InitializeCulture();
        }
        
        [DebuggerNonUserCode()]
        protected override void FrameworkInitialize()
        {
            base.FrameworkInitialize();
            this.__BuildControlTree(this);
            this.AddWrappedFileDependencies(licenserequest_aspx.__fileDependencies);
            // Request collections are validated when they are first read during the request.
            this.Request.ValidateInput();
        }
        
        [DebuggerNonUserCode()]
        public override int GetTypeHashCode()
        {
            // A constant per type that identifies this page's control hierarchy to the framework.
            return 5381;
        }
        
        [DebuggerNonUserCode()]
        public override void ProcessRequest(HttpContext context)
        {
            base.ProcessRequest(context);
        }
    }
}
