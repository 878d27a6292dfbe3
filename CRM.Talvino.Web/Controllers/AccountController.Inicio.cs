using System.Web.Mvc;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web.Controllers
{
    public partial class AccountController
    {
        /// <summary>
        /// Página de inicio tras iniciar sesión o cambiar la contraseña: el tablero de tareas con
        /// "Tareas.Ver", si no el inicio. Recibe el id porque en el POST de Login la cookie
        /// todavía no identifica al usuario.
        /// </summary>
        private ActionResult RedirigirInicio(int usuarioId)
        {
            var codigos = PermisosUsuario.ObtenerCodigos(_db, usuarioId, TenantContext.ObtenerEmpresaId(HttpContext));
            return codigos.Contains("Tareas.Ver") ? RedirectToAction("Index", "Tareas") : RedirectToAction("Index", "Home");
        }
    }
}
