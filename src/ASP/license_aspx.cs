/*
 * Builds the page object for ~/license.aspx on top of the license class. The constructor records
 * the page path and, on first use only, the file dependencies of the .aspx and its code file in
 * static fields. FrameworkInitialize then builds a fixed control tree, attaches those dependencies
 * and turns on request validation. The tree holds literal markup, a head with a meta tag and a
 * title, and an empty form called form1. Each builder method reports the control it made to a
 * tracing helper found by reflection at type load, and skips the report when that helper is
 * absent.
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
    using global::System.Reflection;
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
    public class license_aspx : license
    {
        /// <summary>
        /// Shared by all instances; set to true once the first constructor has filled
        /// __fileDependencies, so later instances skip the lookup.
        /// </summary>
        private static bool __initialized;
        
        /// <summary>
        /// Wrapped dependency object for the page and its code file, computed once and attached on
        /// every request in FrameworkInitialize.
        /// </summary>
        private static object __fileDependencies;
        
        /// <summary>
        /// Resolved once when the type is initialized; it is null when the tracing type cannot be
        /// loaded, which makes every __PageInspector_SetTraceData call do nothing.
        /// </summary>
        private static MethodInfo __PageInspector_SetTraceDataMethod = __PageInspector_LoadHelper("SetTraceData");
        
        [DebuggerNonUserCode()]
        public license_aspx()
        {
            string[] dependencies;
            // The page's own virtual path, which is also the first entry of the dependency list
            // below.
            this.AppRelativeVirtualPath = "~/license.aspx";
            // Only the first instance builds the dependency list; later instances go straight to
            // the timeout setting.
            if ((license_aspx.__initialized == false))
            {
                dependencies = new String[2];
                dependencies[0] = "~/license.aspx";
                dependencies[1] = "~/license.aspx.vb";
                license_aspx.__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                license_aspx.__initialized = true;
            }
            // Runs for every instance, outside the one-time block.
            this.Server.ScriptTimeout = 30000000;
        }
        
        /// <summary>
        /// False stops the framework from binding Page_* methods by name, so the base class wires
        /// Init itself in its constructor.
        /// </summary>
        protected override bool SupportAutoEvents
        {
            get
            {
                return false;
            }
        }
        
        [DebuggerNonUserCode()]
        private LiteralControl __BuildControl__control2()
        {
            LiteralControl @__ctrl;
            // Leading markup up to the opening html tag, including the doctype.
            @__ctrl = new LiteralControl("\r\n\r\n<!DOCTYPE html>\r\n\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
            // The array goes unchanged to the helper's SetTraceData. In this class the last
            // element is true for literal controls and false for server controls.
            this.__PageInspector_SetTraceData(new object[] { @__ctrl, null, 95, 68, true });
            return @__ctrl;
        }
        
        private static MethodInfo __PageInspector_LoadHelper(string helperName)
        {
            Type type;
            // Both flags are false, so a missing type returns null instead of throwing, and the
            // name match is case-sensitive.
            type = Type.GetType("Microsoft.VisualStudio.Web.PageInspector.Runtime.WebForms.TraceHelpers, Microsoft.VisualStudio.Web.PageInspector.Tracing, Version=15.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", false, false);
            if ((type != null))
            {
                // GetMethod yields null when no public method has that name, and callers treat
                // that the same as a missing type.
                return type.GetMethod(helperName);
            }
            else
            {
                return null;
            }
        }
        
        private void __PageInspector_SetTraceData(object[] parameters)
        {
            if ((__PageInspector_SetTraceDataMethod != null))
            {
                // The target is null because the helper method is static; the parameter array must
                // fit its signature.
                __PageInspector_SetTraceDataMethod.Invoke(null, parameters);
            }
        }
        
        [DebuggerNonUserCode()]
        private HtmlMeta __BuildControl__control4()
        {
            HtmlMeta @__ctrl;
            @__ctrl = new HtmlMeta();
            ((IAttributeAccessor)(@__ctrl)).SetAttribute("http-equiv", "Content-Type");
            @__ctrl.Content = "text/html; charset=utf-8";
            this.__PageInspector_SetTraceData(new object[] { @__ctrl, null, 186, 68, false });
            return @__ctrl;
        }
        
        [DebuggerNonUserCode()]
        private HtmlTitle __BuildControl__control5()
        {
            HtmlTitle @__ctrl;
            // Left empty here; any title text must be set later.
            @__ctrl = new HtmlTitle();
            this.__PageInspector_SetTraceData(new object[] { @__ctrl, null, 260, 15, false });
            return @__ctrl;
        }
        
        [DebuggerNonUserCode()]
        private HtmlHead __BuildControl__control3()
        {
            HtmlHead @__ctrl;
            // The string argument is the tag name the element renders with.
            @__ctrl = new HtmlHead("head");
            HtmlMeta __ctrl1;
            HtmlTitle __ctrl2;
            IParserAccessor __parser = ((IParserAccessor)(@__ctrl));
            // The meta tag is added before the title, which fixes their order inside head.
            __ctrl1 = this.__BuildControl__control4();
            __parser.AddParsedSubObject(__ctrl1);
            __ctrl2 = this.__BuildControl__control5();
            __parser.AddParsedSubObject(__ctrl2);
            this.__PageInspector_SetTraceData(new object[] { @__ctrl, null, 163, 121, false });
            return @__ctrl;
        }
        
        [DebuggerNonUserCode()]
        private LiteralControl __BuildControl__control6()
        {
            LiteralControl @__ctrl;
            @__ctrl = new LiteralControl("\r\n<body>\r\n    ");
            this.__PageInspector_SetTraceData(new object[] { @__ctrl, null, 284, 14, true });
            return @__ctrl;
        }
        
        [DebuggerNonUserCode()]
        private LiteralControl __BuildControl__control7()
        {
            LiteralControl @__ctrl;
            @__ctrl = new LiteralControl("\r\n    <div>\r\n    \r\n    </div>\r\n    ");
            this.__PageInspector_SetTraceData(new object[] { @__ctrl, null, 330, 35, true });
            return @__ctrl;
        }
        
        [DebuggerNonUserCode()]
        private HtmlForm __BuildControlform1()
        {
            HtmlForm @__ctrl;
            @__ctrl = new HtmlForm();
            // Assigned to the virtual form1 property before its children are added, so the base
            // class can reach the form.
            this.form1 = @__ctrl;
            @__ctrl.ID = "form1";
            LiteralControl __ctrl1;
            __ctrl1 = this.__BuildControl__control7();
            IParserAccessor __parser = ((IParserAccessor)(@__ctrl));
            // The form's only child is an empty div literal, so it renders no input fields.
            __parser.AddParsedSubObject(__ctrl1);
            this.__PageInspector_SetTraceData(new object[] { @__ctrl, null, 298, 74, false });
            return @__ctrl;
        }
        
        [DebuggerNonUserCode()]
        private LiteralControl __BuildControl__control8()
        {
            LiteralControl @__ctrl;
            @__ctrl = new LiteralControl("\r\n</body>\r\n</html>\r\n");
            this.__PageInspector_SetTraceData(new object[] { @__ctrl, null, 372, 20, true });
            return @__ctrl;
        }
        
        [DebuggerNonUserCode()]
        private void __BuildControlTree(license_aspx __ctrl)
        {
            // Culture is set up before any child control is created.
            this.InitializeCulture();
            LiteralControl __ctrl1;
            HtmlHead __ctrl2;
            LiteralControl __ctrl3;
            HtmlForm __ctrl4;
            LiteralControl __ctrl5;
            IParserAccessor __parser = ((IParserAccessor)(__ctrl));
            // The five children are added in document order: leading markup, head, body opening,
            // form, closing tags. Changing the order of these calls changes the order of the
            // response.
            __ctrl1 = this.__BuildControl__control2();
            __parser.AddParsedSubObject(__ctrl1);
            __ctrl2 = this.__BuildControl__control3();
            __parser.AddParsedSubObject(__ctrl2);
            __ctrl3 = this.__BuildControl__control6();
            __parser.AddParsedSubObject(__ctrl3);
            __ctrl4 = this.__BuildControlform1();
            __parser.AddParsedSubObject(__ctrl4);
            __ctrl5 = this.__BuildControl__control8();
            __parser.AddParsedSubObject(__ctrl5);
        }
        
        [DebuggerNonUserCode()]
        protected override void FrameworkInitialize()
        {
            // Base setup runs first so the page's control collection is ready to take the tree.
            base.FrameworkInitialize();
            this.__BuildControlTree(this);
            // Uses the object cached in the static field, so each request only attaches it.
            this.AddWrappedFileDependencies(license_aspx.__fileDependencies);
            // Turns on validation of request collections, which are checked when they are first
            // read later in the request.
            this.Request.ValidateInput();
        }
        
        [DebuggerNonUserCode()]
        public override int GetTypeHashCode()
        {
            // The same constant for every instance; the framework uses it to identify this page's
            // control hierarchy, so it must stay stable across requests.
            return -134377919;
        }
        
        [DebuggerNonUserCode()]
        public override void ProcessRequest(HttpContext context)
        {
            // Pass-through; the whole page life cycle, including the base class's Init redirect,
            // runs inside this call.
            base.ProcessRequest(context);
        }
    }
}
