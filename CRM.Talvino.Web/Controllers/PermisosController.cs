/*
 * Lists the active permissions, sorted by module and then by action, for a view. The controller
 * creates its own database context and releases it when MVC disposes the controller.
 */
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Roles.Ver")]
    [SuperAdministrador]
    public class PermisosController : Controller
    {
        /// <summary>
        /// Owned by this controller instance; the Dispose override below is what frees it.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index()
        {
            var permisos = _db.Permisos
                .Where(p => p.Activo)
                .OrderBy(p => p.Modulo)
                .ThenBy(p => p.Accion)
                .ToList();
            return View(permisos);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
