using System.Linq;
using System.Web.Mvc;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Security
{
    /// <summary>
    /// Envía a Account/CambiarPasswordObligatorio a todo usuario autenticado con
    /// DebeCambiarPassword, salvo en las acciones de Account y en las anónimas.
    /// </summary>
    public class CambioPasswordObligatorioFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            if (filterContext.Result != null || Exenta(filterContext, "Account")) return;

            int? usuarioId = TenantContext.ObtenerUsuarioId(filterContext.HttpContext);
            if (!usuarioId.HasValue) return;

            using (var db = new CrmDbContext())
            {
                if (db.Usuarios.Any(u => u.UsuarioId == usuarioId.Value && u.DebeCambiarPassword))
                {
                    filterContext.Result = new RedirectResult(new UrlHelper(filterContext.RequestContext).Action("CambiarPasswordObligatorio", "Account"));
                }
            }
        }

        /// <summary>
        /// Anonymous requests, [AllowAnonymous] actions and the named controllers are not checked.
        /// </summary>
        internal static bool Exenta(AuthorizationContext filterContext, params string[] controladores)
        {
            var accion = filterContext.ActionDescriptor;
            return !filterContext.HttpContext.User.Identity.IsAuthenticated
                || accion.IsDefined(typeof(AllowAnonymousAttribute), true)
                || accion.ControllerDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true)
                || controladores.Contains(accion.ControllerDescriptor.ControllerName);
        }
    }

    /// <summary>
    /// Exige una empresa activa: sin empresa envía a Tenant/SinEmpresa, y con una empresa no
    /// operativa a Tenant/EmpresaNoOperativa, salvo al super administrador.
    /// </summary>
    public class EmpresaActivaFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            if (filterContext.Result != null || CambioPasswordObligatorioFilter.Exenta(filterContext, "Account", "Tenant")) return;

            var estado = TenantContext.ObtenerEstado(filterContext.HttpContext);
            if (estado == null) return;

            var url = new UrlHelper(filterContext.RequestContext);
            if (estado.EmpresaActual == null)
            {
                filterContext.Result = new RedirectResult(url.Action("SinEmpresa", "Tenant"));
            }
            else if (!estado.EmpresaActual.EstaOperativa && !estado.EsSuperAdministrador)
            {
                filterContext.Result = new RedirectResult(url.Action("EmpresaNoOperativa", "Tenant"));
            }
        }
    }
}
