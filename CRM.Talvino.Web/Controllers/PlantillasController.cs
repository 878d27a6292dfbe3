/*
 * Lets users list, create, edit and deactivate message templates, each scoped to the current
 * company from EmpresaIdActual. The create and edit posts run ValidarPlantilla first. On failure
 * they redisplay the form with its dropdowns rebuilt by PrepararListas. On success they stamp the
 * audit fields, call AuditoriaSeguridadService.Registrar with the same context and then call
 * SaveChanges once. Deleting only sets Activo to false, and the listing and edit actions treat
 * inactive rows as absent. One context per controller instance serves every action and helper and
 * is released in Dispose.
 */
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Plantillas.Ver")]
    public class PlantillasController : TenantControllerBase
    {
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index()
        {
            var empresaId = EmpresaIdActual;

            // Templates tied to a product sort before general ones, because a null ProductoId maps
            // to 1 and any other to 0. Within each group they are ordered by product name, channel
            // and template name, so a product-less template always lands at the end.
            var plantillas = _db.PlantillasMensaje
                .Include(p => p.Producto)
                .Where(p => p.EmpresaId == empresaId && p.Activo)
                .OrderBy(p => p.ProductoId == null ? 1 : 0)
                .ThenBy(p => p.Producto.Nombre)
                .ThenBy(p => p.Canal)
                .ThenBy(p => p.Nombre)
                .ToList();

            return View(plantillas);
        }

        [Permiso("Plantillas.Crear")]
        public ActionResult Create()
        {
            // A new form starts with no product chosen and WhatsApp preselected.
            PrepararListas(null, "WhatsApp");
            return View(new PlantillaMensaje());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Plantillas.Crear")]
        public ActionResult Create(PlantillaMensaje plantilla)
        {
            // Errors are added to ModelState next to any binding errors. A failed post rebuilds
            // the dropdowns with the submitted values so the user's choices stay selected.
            ValidarPlantilla(plantilla);

            if (!ModelState.IsValid)
            {
                PrepararListas(plantilla.ProductoId, plantilla.Canal);
                return View(plantilla);
            }

            // Company, active flag and creation fields are set here, overwriting anything posted
            // for them.
            plantilla.EmpresaId = EmpresaIdActual;
            plantilla.Activo = true;
            plantilla.FechaCreacion = DateTime.Now;
            // This is null when no active user matches the login name.
            plantilla.UsuarioCreacionId = ObtenerUsuarioActualId();

            _db.PlantillasMensaje.Add(plantilla);

            AuditoriaSeguridadService.Registrar(
                _db,
                plantilla.UsuarioCreacionId,
                "PlantillaCreada",
                $"Plantilla creada: {plantilla.Nombre}.",
                Request);

            _db.SaveChanges();

            TempData["Mensaje"] = "Plantilla creada correctamente.";

            return RedirectToAction("Index");
        }

        [Permiso("Plantillas.Editar")]
        public ActionResult Edit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var empresaId = EmpresaIdActual;

            var plantilla = _db.PlantillasMensaje
                .FirstOrDefault(p => p.EmpresaId == empresaId && p.PlantillaMensajeId == id.Value);

            // A deactivated template gets the same not-found response as one that does not exist.
            if (plantilla == null || !plantilla.Activo)
            {
                return HttpNotFound();
            }

            PrepararListas(plantilla.ProductoId, plantilla.Canal);

            return View(plantilla);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Plantillas.Editar")]
        public ActionResult Edit(PlantillaMensaje plantilla)
        {
            ValidarPlantilla(plantilla);

            if (!ModelState.IsValid)
            {
                PrepararListas(plantilla.ProductoId, plantilla.Canal);
                return View(plantilla);
            }

            var empresaId = EmpresaIdActual;

            // The stored row is reloaded under the company filter, so an id belonging to another
            // company yields not-found. Only the four editable fields below are copied from the
            // form, which leaves company, active flag and creation data untouched.
            var plantillaAnterior = _db.PlantillasMensaje
                .FirstOrDefault(p =>
                    p.EmpresaId == empresaId &&
                    p.PlantillaMensajeId == plantilla.PlantillaMensajeId);

            if (plantillaAnterior == null || !plantillaAnterior.Activo)
            {
                return HttpNotFound();
            }

            plantillaAnterior.ProductoId = plantilla.ProductoId;
            plantillaAnterior.Nombre = plantilla.Nombre;
            plantillaAnterior.Canal = plantilla.Canal;
            plantillaAnterior.Texto = plantilla.Texto;
            plantillaAnterior.FechaModificacion = DateTime.Now;
            plantillaAnterior.UsuarioModificacionId = ObtenerUsuarioActualId();

            AuditoriaSeguridadService.Registrar(
                _db,
                plantillaAnterior.UsuarioModificacionId,
                "PlantillaEditada",
                $"Plantilla editada: {plantillaAnterior.Nombre}.",
                Request);

            _db.SaveChanges();

            TempData["Mensaje"] = "Plantilla actualizada correctamente.";

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Plantillas.Editar")]
        public ActionResult Delete(int id)
        {
            var empresaId = EmpresaIdActual;

            var plantilla = _db.PlantillasMensaje
                .FirstOrDefault(p => p.EmpresaId == empresaId && p.PlantillaMensajeId == id);

            // Activo is not checked here, so deactivating an already inactive template succeeds
            // again and writes another audit entry.
            if (plantilla == null)
            {
                return HttpNotFound();
            }

            plantilla.Activo = false;
            plantilla.FechaModificacion = DateTime.Now;
            plantilla.UsuarioModificacionId = ObtenerUsuarioActualId();

            AuditoriaSeguridadService.Registrar(
                _db,
                plantilla.UsuarioModificacionId,
                "PlantillaDesactivada",
                $"Plantilla desactivada: {plantilla.Nombre}.",
                Request);

            _db.SaveChanges();

            TempData["Mensaje"] = "Plantilla desactivada correctamente.";

            return RedirectToAction("Index");
        }

        private void PrepararListas(int? productoId = null, string canal = null)
        {
            var empresaId = EmpresaIdActual;

            // Only the company's active products are offered, which matches the product check in
            // ValidarPlantilla.
            ViewBag.ProductoId = new SelectList(
                _db.Productos
                    .Where(p => p.EmpresaId == empresaId && p.Activo)
                    .OrderBy(p => p.Nombre)
                    .ToList(),
                "ProductoId",
                "Nombre",
                productoId);

            // These five channels must stay in step with canalesPermitidos in ValidarPlantilla, or
            // a listed channel would be rejected on post.
            ViewBag.Canal = new SelectList(new[]
            {
                "WhatsApp",
                "Email",
                "Facebook",
                "Instagram",
                "LinkedIn"
            }, canal);
        }

        private void ValidarPlantilla(PlantillaMensaje plantilla)
        {
            var empresaId = EmpresaIdActual;

            // A product is optional, and a null ProductoId marks a general template, so no lookup
            // is made.
            if (plantilla.ProductoId.HasValue)
            {
                var productoExiste = _db.Productos.Any(p =>
                    p.EmpresaId == empresaId &&
                    p.ProductoId == plantilla.ProductoId.Value &&
                    p.Activo);

                if (!productoExiste)
                {
                    ModelState.AddModelError(
                        "ProductoId",
                        "El producto seleccionado no está disponible.");
                }
            }

            var canalesPermitidos = new[]
            {
                "WhatsApp",
                "Email",
                "Facebook",
                "Instagram",
                "LinkedIn"
            };

            // The match is exact and case-sensitive. "whatsapp" fails, and so does a null Canal.
            if (!canalesPermitidos.Contains(plantilla.Canal))
            {
                ModelState.AddModelError(
                    "Canal",
                    "Seleccione un canal válido.");
            }

            // The duplicate query is skipped when the name or channel is blank.
            if (!string.IsNullOrWhiteSpace(plantilla.Nombre) &&
                !string.IsNullOrWhiteSpace(plantilla.Canal))
            {
                // The template's own id is excluded so that an unchanged edit does not collide
                // with itself. The uniqueness key is company, product, channel and name among
                // active rows. For example, a second active "Bienvenida" on WhatsApp for the same
                // product is rejected, while the same name on Email is allowed.
                var duplicada = _db.PlantillasMensaje.Any(p =>
                    p.EmpresaId == empresaId &&
                    p.Activo &&
                    p.PlantillaMensajeId != plantilla.PlantillaMensajeId &&
                    p.ProductoId == plantilla.ProductoId &&
                    p.Canal == plantilla.Canal &&
                    p.Nombre == plantilla.Nombre);

                if (duplicada)
                {
                    ModelState.AddModelError(
                        "Nombre",
                        "Ya existe una plantilla activa con ese nombre, producto y canal.");
                }
            }
        }

        private int? ObtenerUsuarioActualId()
        {
            // The active user is matched by login name. Casting to int? makes FirstOrDefault
            // return null rather than 0 when nothing matches.
            return _db.Usuarios
                .Where(u => u.Activo && u.UserName == User.Identity.Name)
                .Select(u => (int?)u.UsuarioId)
                .FirstOrDefault();
        }

        /// <summary>
        /// The context is disposed only on the managed disposal path, before the base class cleans
        /// up.
        /// </summary>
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
