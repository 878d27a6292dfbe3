using System;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Security
{
    /// <summary>
    /// Exige un permiso en la empresa activa. Se puede repetir en la clase y en la acción: todos
    /// los códigos deben cumplirse. Al negar, envía a Account/AccesoDenegado (403).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class PermisoAttribute : FilterAttribute, IAuthorizationFilter
    {
        public PermisoAttribute(string codigo)
        {
            Codigo = codigo;
        }

        public string Codigo { get; }

        public void OnAuthorization(AuthorizationContext filterContext)
        {
            // Anonymous requests are left to the global AuthorizeAttribute.
            if (filterContext.Result != null || !filterContext.HttpContext.User.Identity.IsAuthenticated) return;

            if (!PermisosUsuario.Tiene(filterContext.HttpContext, Codigo))
            {
                filterContext.Result = Denegar(Codigo);
            }
        }

        internal static ActionResult Denegar(string permiso)
        {
            return new RedirectToRouteResult(new System.Web.Routing.RouteValueDictionary
            {
                { "controller", "Account" },
                { "action", "AccesoDenegado" },
                { "permiso", permiso }
            });
        }
    }

    /// <summary>
    /// Deja pasar solo a usuarios con el rol SuperAdministrador.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SuperAdministradorAttribute : FilterAttribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            if (filterContext.Result != null || !filterContext.HttpContext.User.Identity.IsAuthenticated) return;

            if (!TenantContext.EsSuperAdministrador(filterContext.HttpContext))
            {
                filterContext.Result = PermisoAttribute.Denegar("SuperAdministrador");
            }
        }
    }
}
