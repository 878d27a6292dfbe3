/*
 * Manages the current company's products: listing, creating, editing and deactivating them behind
 * Permiso checks. Every lookup is filtered by EmpresaIdActual, so only rows of that company are
 * found. Each change stamps the date and the acting user, passes the context to the security audit
 * service, and then calls SaveChanges once. Deleting is a soft delete that clears Activo. Inactive
 * products are left out of the list and treated as not found when editing.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Productos.Ver")]
    public class ProductosController : TenantControllerBase
    {
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index()
        {
            int empresaId = EmpresaIdActual;

            var productos = _db.Productos
                .Where(p => p.EmpresaId == empresaId && p.Activo)
                .OrderBy(p => p.Nombre)
                .ToList();

            return View(productos);
        }

        /// <summary>
        /// Estado is preset so the form starts with the product marked active.
        /// </summary>
        [Permiso("Productos.Crear")]
        public ActionResult Create()
        {
            var modelo = new Producto
            {
                Estado = "Activo"
            };

            return View(modelo);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Productos.Crear")]
        public ActionResult Create(Producto producto)
        {
            if (!ModelState.IsValid)
            {
                return View(producto);
            }

            // The user is looked up before saving. The result is null when no active user row
            // matches the login name, and then null is stored as the creator.
            int? usuarioActualId = ObtenerUsuarioActualId();

            // Tenant, active flag and creation stamp are set here rather than taken from the
            // posted form, so they overwrite whatever the form sent.
            producto.EmpresaId = EmpresaIdActual;
            producto.Activo = true;
            producto.FechaCreacion = DateTime.Now;
            producto.UsuarioCreacionId = usuarioActualId;

            _db.Productos.Add(producto);

            // Registrar receives the same context before SaveChanges is called, so whatever it
            // adds to the context is saved together with the new product.
            AuditoriaSeguridadService.Registrar(
                _db,
                usuarioActualId,
                "ProductoCreado",
                "Producto creado: " + producto.Nombre + ".",
                Request);

            _db.SaveChanges();

            TempData["Mensaje"] = "Producto creado correctamente.";
            return RedirectToAction("Index");
        }

        [Permiso("Productos.Editar")]
        public ActionResult Edit(int? id)
        {
            if (!id.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            int empresaId = EmpresaIdActual;

            var producto = _db.Productos.FirstOrDefault(p =>
                p.EmpresaId == empresaId &&
                p.ProductoId == id.Value);

            if (producto == null || !producto.Activo)
            {
                return HttpNotFound();
            }

            return View(producto);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Productos.Editar")]
        public ActionResult Edit(Producto producto)
        {
            if (!ModelState.IsValid)
            {
                return View(producto);
            }

            int empresaId = EmpresaIdActual;

            // The posted ProductoId is used only once it matches a product of the current company.
            // An id belonging to another company, or an inactive product, gives a not-found
            // response.
            var productoExistente = _db.Productos.FirstOrDefault(p =>
                p.EmpresaId == empresaId &&
                p.ProductoId == producto.ProductoId);

            if (productoExistente == null || !productoExistente.Activo)
            {
                return HttpNotFound();
            }

            // Only these fields are copied onto the tracked entity, so the stored row keeps its
            // EmpresaId, Activo and creation data.
            productoExistente.Nombre = producto.Nombre;
            productoExistente.NombreComercial = producto.NombreComercial;
            productoExistente.Descripcion = producto.Descripcion;
            productoExistente.UrlLanding = producto.UrlLanding;
            productoExistente.Estado = producto.Estado;
            productoExistente.FechaModificacion = DateTime.Now;
            productoExistente.UsuarioModificacionId = ObtenerUsuarioActualId();

            AuditoriaSeguridadService.Registrar(
                _db,
                productoExistente.UsuarioModificacionId,
                "ProductoEditado",
                "Producto editado: " + productoExistente.Nombre + ".",
                Request);

            _db.SaveChanges();

            TempData["Mensaje"] = "Producto actualizado correctamente.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// This requires the edit permission, as the POST does, and shows a confirmation page only
        /// for an active product of the current company.
        /// </summary>
        [Permiso("Productos.Editar")]
        public ActionResult Delete(int? id)
        {
            if (!id.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            int empresaId = EmpresaIdActual;

            var producto = _db.Productos.FirstOrDefault(p =>
                p.EmpresaId == empresaId &&
                p.ProductoId == id.Value);

            if (producto == null || !producto.Activo)
            {
                return HttpNotFound();
            }

            return View(producto);
        }

        /// <summary>
        /// ActionName maps this POST method to the Delete URL, so the confirmation form posts back
        /// to the same address as the GET page.
        /// </summary>
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        [Permiso("Productos.Editar")]
        public ActionResult DeleteConfirmed(int ProductoId)
        {
            int empresaId = EmpresaIdActual;

            var producto = _db.Productos.FirstOrDefault(p =>
                p.EmpresaId == empresaId &&
                p.ProductoId == ProductoId);

            // Unlike the GET, this does not reject an already inactive product. Deactivating it
            // again only refreshes the modification stamps and adds another audit entry.
            if (producto == null)
            {
                return HttpNotFound();
            }

            producto.Activo = false;
            producto.Estado = "Inactivo";
            producto.FechaModificacion = DateTime.Now;
            producto.UsuarioModificacionId = ObtenerUsuarioActualId();

            AuditoriaSeguridadService.Registrar(
                _db,
                producto.UsuarioModificacionId,
                "ProductoDesactivado",
                "Producto desactivado: " + producto.Nombre + ".",
                Request);

            _db.SaveChanges();

            TempData["Mensaje"] = "Producto desactivado correctamente.";
            return RedirectToAction("Index");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _db.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The authenticated login name is matched against active users. Projecting to int? makes
        /// FirstOrDefault return null rather than 0 when no user matches.
        /// </summary>
        private int? ObtenerUsuarioActualId()
        {
            return _db.Usuarios
                .Where(u => u.Activo && u.UserName == User.Identity.Name)
                .Select(u => (int?)u.UsuarioId)
                .FirstOrDefault();
        }
    }
}
