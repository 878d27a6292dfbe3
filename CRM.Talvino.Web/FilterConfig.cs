using System.Web;
using System.Web.Mvc;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web
{
    /// <summary>
    /// Registers the MVC filters that apply to every controller action in the site.
    /// </summary>
    public static class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // HandleErrorAttribute renders the error view for unhandled exceptions only when
            // custom errors are enabled in configuration.
            filters.Add(new HandleErrorAttribute());
            // [Authorize] global: todas las acciones requieren sesión.
            filters.Add(new AuthorizeAttribute());
            // Fuerza cambio de contraseña cuando corresponde.
            filters.Add(new CambioPasswordObligatorioFilter());
            // Exige empresa activa.
            filters.Add(new EmpresaActivaFilter());
        }
    }
}
