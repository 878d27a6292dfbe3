/*
 * Switches the signed-in user's active company and serves two fallback pages for tenant state.
 * Cambiar asks TenantContext to make the switch. On refusal it sends the user to SinEmpresa with
 * an error. On success it writes an audit entry, then redirects to tasks or home depending on the
 * "Tareas.Ver" permission. SinEmpresa and EmpresaNoOperativa read the current tenant state and
 * redirect away when their page does not apply.
 */
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    public class TenantController : Controller
    {
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Tenant.Cambiar")]
        public ActionResult Cambiar(int empresaId)
        {
            if (!TenantContext.CambiarEmpresa(HttpContext, empresaId))
            {
                TempData["Error"] = "No tiene acceso a la empresa seleccionada.";
                return RedirectToAction("SinEmpresa");
            }

            using (var db = new CrmDbContext())
            {
                // The user id is null when no active user has the current identity name, and the
                // audit entry is still written with that null.
                var usuarioId = db.Usuarios.Where(u => u.Activo && u.UserName == User.Identity.Name).Select(u => (int?)u.UsuarioId).FirstOrDefault();
                AuditoriaSeguridadService.Registrar(db, empresaId, usuarioId, "EmpresaActivaCambiada", "El usuario cambió el contexto a la empresa " + empresaId + ".", Request);
                db.SaveChanges();
            }

            TempData["Mensaje"] = "Empresa activa actualizada.";
            // The permission is checked after the switch, so it reflects the newly selected
            // company's context.
            return PermisosUsuario.Tiene(HttpContext, "Tareas.Ver")
                ? RedirectToAction("Index", "Tareas")
                : RedirectToAction("Index", "Home");
        }

        public ActionResult SinEmpresa()
        {
            var estado = TenantContext.ObtenerEstado(HttpContext);
            // A user who already has an active company has no reason to see this page.
            if (estado != null && estado.EmpresaActual != null) return RedirectToAction("Index", "Home");
            return View();
        }

        public ActionResult EmpresaNoOperativa()
        {
            var estado = TenantContext.ObtenerEstado(HttpContext);
            if (estado == null || estado.EmpresaActual == null) return RedirectToAction("SinEmpresa");
            // Super administrators are sent home even when the active company is not operational.
            if (estado.EmpresaActual.EstaOperativa || estado.EsSuperAdministrador) return RedirectToAction("Index", "Home");
            return View(estado.EmpresaActual);
        }
    }
}
