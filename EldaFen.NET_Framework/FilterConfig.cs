/*
 * Registers HandleErrorAttribute as a global filter applied to every MVC action.
 */
using System.Web;
using System.Web.Mvc;

namespace EldaFen.NET_Framework
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
