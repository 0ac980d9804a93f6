/*
 * Registers the global MVC filters and one Default route at application start, so an empty path
 * reaches Home/Index and id may be left out.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace EldaFen.NET_Framework
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
