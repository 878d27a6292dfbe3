/*
 * Manages the contacts attached to a tenant's leads. GET actions load a form, and POST actions
 * validate the input, write through one shared CrmDbContext and redirect to the lead's Details
 * page with a TempData message. Every lookup filters by EmpresaIdActual, so a record from another
 * tenant produces 404 instead of being read or changed. Before a save that marks a contact as
 * principal, QuitarPrincipalActual clears the flag on the lead's other active contacts. Deleting
 * only deactivates the row.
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
    /// <summary>
    /// Gestion de contactos (personas) registrados dentro de la cuenta de un lead.
    /// Aislado por tenant via EmpresaId.
    /// </summary>
    public class ContactosController : TenantControllerBase
    {
        /// <summary>
        /// One context serves every action. Entities loaded here are tracked, changed in place and
        /// saved through it, and Dispose releases it.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        [Permiso("Contactos.Crear")]
        public ActionResult Create(int? leadId)
        {
            if (leadId == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var empresaId = EmpresaIdActual;
            // The lead must belong to the current tenant and be active, or the result is 404.
            var lead = _db.Leads.SingleOrDefault(l => l.EmpresaId == empresaId
                                                      && l.LeadId == leadId.Value
                                                      && l.Activo);
            if (lead == null)
            {
                return HttpNotFound();
            }

            ViewBag.LeadNombre = lead.NombreEmpresa;
            // EsPrincipal is preselected only when the lead has no active contacts yet. For
            // example, the first contact of a new lead starts checked, and later contacts start
            // unchecked.
            return View(new ContactoLead
            {
                LeadId = lead.LeadId,
                EsPrincipal = !_db.ContactosLead.Any(c => c.EmpresaId == empresaId
                                                         && c.LeadId == lead.LeadId
                                                         && c.Activo)
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Contactos.Crear")]
        public ActionResult Create(ContactoLead contacto)
        {
            var empresaId = EmpresaIdActual;
            // The posted LeadId is checked again against the tenant rather than taken from the
            // form. A missing or inactive lead becomes a model error, so the form is shown again
            // instead of saving.
            var lead = _db.Leads.SingleOrDefault(l => l.EmpresaId == empresaId
                                                   && l.LeadId == contacto.LeadId
                                                   && l.Activo);
            if (lead == null)
            {
                ModelState.AddModelError(string.Empty, "El lead indicado no existe o está inactivo.");
            }

            if (!ModelState.IsValid)
            {
                // lead can be null on this path, so a fallback title is used.
                ViewBag.LeadNombre = lead == null ? "Lead" : lead.NombreEmpresa;
                return View(contacto);
            }

            if (contacto.EsPrincipal)
            {
                // null is passed because the new contact has no id yet. The cleared flags are
                // persisted by the same SaveChanges that inserts the contact.
                QuitarPrincipalActual(contacto.LeadId, null);
            }

            // These fields are set on the server, overwriting whatever the form posted.
            contacto.EmpresaId = empresaId;
            contacto.Activo = true;
            contacto.FechaCreacion = DateTime.Now;
            _db.ContactosLead.Add(contacto);
            _db.SaveChanges();

            TempData["Mensaje"] = "Contacto registrado correctamente.";
            return RedirectToAction("Details", "Leads", new { id = contacto.LeadId });
        }

        [Permiso("Contactos.Editar")]
        public ActionResult Edit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var empresaId = EmpresaIdActual;
            // Include loads the Lead so that its name can be read for the view without another
            // query.
            var contacto = _db.ContactosLead.Include(c => c.Lead)
                .SingleOrDefault(c => c.EmpresaId == empresaId && c.ContactoId == id.Value && c.Activo);
            if (contacto == null)
            {
                return HttpNotFound();
            }

            ViewBag.LeadNombre = contacto.Lead.NombreEmpresa;
            return View(contacto);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Contactos.Editar")]
        public ActionResult Edit(ContactoLead contacto)
        {
            if (!ModelState.IsValid)
            {
                var empresaId = EmpresaIdActual;
                // This lookup only supplies the title when the form is shown again, and it does
                // not filter by Activo.
                var nombre = _db.Leads.Where(l => l.EmpresaId == empresaId && l.LeadId == contacto.LeadId)
                    .Select(l => l.NombreEmpresa).FirstOrDefault();
                ViewBag.LeadNombre = nombre ?? "Lead";
                return View(contacto);
            }

            var tenantId = EmpresaIdActual;
            // The query has no Activo filter, so the next check rejects inactive contacts. It also
            // returns 404 when the posted LeadId differs from the stored one, which prevents
            // moving a contact to another lead.
            var actual = _db.ContactosLead.FirstOrDefault(c => c.EmpresaId == tenantId && c.ContactoId == contacto.ContactoId);
            if (actual == null || !actual.Activo || actual.LeadId != contacto.LeadId)
            {
                return HttpNotFound();
            }

            if (contacto.EsPrincipal)
            {
                // The edited contact is excluded so that its own flag is not cleared and then set
                // again.
                QuitarPrincipalActual(actual.LeadId, actual.ContactoId);
            }

            // Only the user-editable fields are copied. EmpresaId, LeadId, Activo and
            // FechaCreacion keep their stored values.
            actual.Nombre = contacto.Nombre;
            actual.Cargo = contacto.Cargo;
            actual.Telefono = contacto.Telefono;
            actual.WhatsApp = contacto.WhatsApp;
            actual.Email = contacto.Email;
            actual.EsPrincipal = contacto.EsPrincipal;
            actual.Observaciones = contacto.Observaciones;
            actual.FechaModificacion = DateTime.Now;

            _db.SaveChanges();
            TempData["Mensaje"] = "Contacto actualizado correctamente.";
            return RedirectToAction("Details", "Leads", new { id = actual.LeadId });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Contactos.Editar")]
        public ActionResult Delete(int id)
        {
            var empresaId = EmpresaIdActual;
            // The query has no Activo filter, so deleting an already inactive contact succeeds
            // again and updates FechaModificacion.
            var contacto = _db.ContactosLead.FirstOrDefault(c => c.EmpresaId == empresaId && c.ContactoId == id);
            if (contacto == null)
            {
                return HttpNotFound();
            }

            contacto.Activo = false;
            // The principal flag is cleared as well, so an inactive contact never stays marked as
            // principal.
            contacto.EsPrincipal = false;
            contacto.FechaModificacion = DateTime.Now;
            _db.SaveChanges();

            TempData["Mensaje"] = "Contacto desactivado correctamente.";
            return RedirectToAction("Details", "Leads", new { id = contacto.LeadId });
        }

        /// <summary>
        /// Unsets EsPrincipal on the lead's active contacts, optionally skipping one id. It only
        /// changes tracked entities, and the caller's SaveChanges persists them.
        /// </summary>
        private void QuitarPrincipalActual(int leadId, int? exceptoContactoId)
        {
            var empresaId = EmpresaIdActual;
            var principales = _db.ContactosLead.Where(c => c.EmpresaId == empresaId
                                                          && c.LeadId == leadId
                                                          && c.Activo
                                                          && c.EsPrincipal);
            if (exceptoContactoId != null)
            {
                principales = principales.Where(c => c.ContactoId != exceptoContactoId.Value);
            }
            // ToList runs the query before the loop changes the entities.
            foreach (var p in principales.ToList())
            {
                p.EsPrincipal = false;
                p.FechaModificacion = DateTime.Now;
            }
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
