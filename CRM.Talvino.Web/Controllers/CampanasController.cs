/*
 * Lists, creates and edits campaigns for the company given by EmpresaIdActual. Every campaign and
 * product query filters by that company id, so records of other companies are never listed or
 * changed. On both POST actions, the posted product is checked against the company's active
 * products before model validation is read. On success, audit fields are stamped and an audit
 * entry is added through the same context, so one SaveChanges stores both.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Campanas.Ver")]
    public class CampanasController : TenantControllerBase
    {
        /// <summary>
        /// One context per controller instance, released in Dispose.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index()
        {
            var empresaId = EmpresaIdActual;
            // Only active campaigns are listed, newest start date first.
            var campanas = _db.Campanas
                .Include(c => c.Producto)
                .Where(c => c.EmpresaId == empresaId && c.Activo)
                .OrderByDescending(c => c.FechaInicio)
                .ToList();

            return View(campanas);
        }

        [Permiso("Campanas.Crear")]
        public ActionResult Create()
        {
            PrepararProductos();
            // New forms start with status "Activa" and today's date as the start date.
            return View(new Campana
            {
                Estado = "Activa",
                FechaInicio = DateTime.Today
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Campanas.Crear")]
        public ActionResult Create(Campana campana)
        {
            var empresaId = EmpresaIdActual;
            // A ProductoId from another company, or of an inactive product, fails this check and
            // becomes a field error.
            if (!_db.Productos.Any(p => p.EmpresaId == empresaId && p.ProductoId == campana.ProductoId && p.Activo))
            {
                ModelState.AddModelError(nameof(campana.ProductoId), "El producto seleccionado no pertenece a la empresa activa.");
            }

            if (!ModelState.IsValid)
            {
                // ViewBag lasts one request only, so the dropdown is rebuilt before redisplaying
                // the form, keeping the posted choice selected.
                PrepararProductos(campana.ProductoId);
                return View(campana);
            }

            var usuarioId = ObtenerUsuarioActualId();
            // EmpresaId is set from the current company, overriding anything posted with the form.
            campana.EmpresaId = empresaId;
            campana.Activo = true;
            campana.FechaCreacion = DateTime.Now;
            campana.UsuarioCreacionId = usuarioId;

            _db.Campanas.Add(campana);
            // The audit entry is added before SaveChanges, so it is saved in the same call as the
            // campaign.
            AuditoriaSeguridadService.Registrar(_db, usuarioId, "CampanaCreada", "Campaña creada: " + campana.Nombre + ".", Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Campaña creada correctamente.";
            return RedirectToAction(nameof(Index));
        }

        [Permiso("Campanas.Editar")]
        public ActionResult Edit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var empresaId = EmpresaIdActual;
            // Matching on both company and id makes another company's campaign id look absent.
            // Inactive campaigns also return 404.
            var campana = _db.Campanas.FirstOrDefault(c => c.EmpresaId == empresaId && c.CampanaId == id.Value);
            if (campana == null || !campana.Activo)
            {
                return HttpNotFound();
            }

            PrepararProductos(campana.ProductoId);
            return View(campana);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Campanas.Editar")]
        public ActionResult Edit(Campana campana)
        {
            var empresaId = EmpresaIdActual;
            if (!_db.Productos.Any(p => p.EmpresaId == empresaId && p.ProductoId == campana.ProductoId && p.Activo))
            {
                ModelState.AddModelError(nameof(campana.ProductoId), "El producto seleccionado no pertenece a la empresa activa.");
            }

            if (!ModelState.IsValid)
            {
                PrepararProductos(campana.ProductoId);
                return View(campana);
            }

            // The stored entity is reloaded and only the listed fields are copied, so EmpresaId,
            // Activo and the creation fields keep their stored values whatever the form posts.
            var actual = _db.Campanas.FirstOrDefault(c => c.EmpresaId == empresaId && c.CampanaId == campana.CampanaId);
            if (actual == null || !actual.Activo)
            {
                return HttpNotFound();
            }

            actual.ProductoId = campana.ProductoId;
            actual.Nombre = campana.Nombre;
            actual.Descripcion = campana.Descripcion;
            actual.FechaInicio = campana.FechaInicio;
            actual.FechaFin = campana.FechaFin;
            actual.Estado = campana.Estado;
            actual.Observaciones = campana.Observaciones;
            actual.FechaModificacion = DateTime.Now;
            actual.UsuarioModificacionId = ObtenerUsuarioActualId();

            AuditoriaSeguridadService.Registrar(_db, actual.UsuarioModificacionId, "CampanaEditada", "Campaña editada: " + actual.Nombre + ".", Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Campaña actualizada correctamente.";
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// seleccionado is the ProductoId to preselect; null leaves nothing selected.
        /// </summary>
        private void PrepararProductos(int? seleccionado = null)
        {
            var empresaId = EmpresaIdActual;
            ViewBag.ProductoId = new SelectList(_db.Productos
                .Where(p => p.EmpresaId == empresaId && p.Activo)
                .OrderBy(p => p.Nombre)
                .ToList(), "ProductoId", "Nombre", seleccionado);
        }

        /// <summary>
        /// Returns null when no active user has the signed-in name; the creation and modification
        /// user ids are then stored as null.
        /// </summary>
        private int? ObtenerUsuarioActualId()
        {
            return _db.Usuarios
                .Where(u => u.Activo && u.UserName == User.Identity.Name)
                .Select(u => (int?)u.UsuarioId)
                .FirstOrDefault();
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
