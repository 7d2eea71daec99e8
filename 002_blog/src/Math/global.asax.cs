/*
 * Application-wide event handlers. Only startup does any work: it registers a script resource
 * definition so ScriptManager resolves the name jquery to ~/1.js. The session and request hooks
 * are empty.
 */
using System;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;

namespace Math
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // Mono's System.Web.Extensions lacks ScriptResourceMapping: the TypeLoadException is
            // raised when MapJquery is compiled, inside this try, and the site starts without it.
            try { MapJquery(); }
            catch (TypeLoadException) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MapJquery()
        {
            //加载js文件完整路径
            ScriptManager.ScriptResourceMapping.AddDefinition("jquery", new ScriptResourceDefinition
                {
                
                 Path="~/1.js",
                });

        }
        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }
    }
}
