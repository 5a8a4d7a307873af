namespace RemoteStartup2011
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager Scriptmanager1;

        protected global::System.Web.UI.ScriptManagerProxy ScriptManagerProxy1;
    }
}
