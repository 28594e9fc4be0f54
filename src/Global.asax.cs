/*
 * Maps request URLs to controller actions once at startup; routes are tried in the order they are
 * added, and the first match wins.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace bratalix
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteCollection routes = RouteTable.Routes;
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Added ahead of Default, which would otherwise send /apply to an ApplyController's
            // Index action.
            routes.MapRoute("apply", "apply", new { controller = "Home", action = "Apply" });
            routes.MapRoute("verifyemail", "verifyemail", new { controller = "Home", action = "VerifyEmail" });
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
