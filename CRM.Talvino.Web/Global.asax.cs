using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace CRM.Talvino.Web
{
    /// <summary>
    /// Arranque de la aplicación: la ruta por defecto y los filtros globales.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            GlobalFilters.Filters.Add(new ContextoDespuesDeAwaitFilter());

            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }

        /// <summary>
        /// Mono's System.Web has no ASP.NET synchronization context: after an await in an async
        /// action the rest runs on a pool thread without HttpContext.Current, which the views need.
        /// The request's context is put back before the result runs.
        /// </summary>
        private sealed class ContextoDespuesDeAwaitFilter : IResultFilter
        {
            public void OnResultExecuting(ResultExecutingContext filterContext)
            {
                if (HttpContext.Current == null)
                {
                    HttpContext.Current = filterContext.HttpContext.ApplicationInstance.Context;
                }
            }

            public void OnResultExecuted(ResultExecutedContext filterContext)
            {
            }
        }
    }
}
