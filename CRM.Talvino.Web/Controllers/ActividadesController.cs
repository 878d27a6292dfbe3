/*
 * Registers a follow-up activity for a lead of the current company and updates that lead's contact
 * dates. The GET builds a form prefilled for the lead. The POST checks the lead and the signed-in
 * user, saves the activity and the lead changes together, then returns to the lead's details.
 * PrepararVista fills the activity-type list for both actions.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Actividades.Crear")]
    public class ActividadesController : TenantControllerBase
    {
        private readonly CrmDbContext _db = new CrmDbContext();

        /// <summary>
        /// Without a lead id the request is rejected. Leads of another company, or inactive ones,
        /// give 404 because the query filters on EmpresaIdActual and Activo.
        /// </summary>
        public ActionResult Create(int? leadId)
        {
            if (!leadId.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var empresaId = EmpresaIdActual;
            var lead = _db.Leads.SingleOrDefault(l => l.EmpresaId == empresaId && l.LeadId == leadId.Value && l.Activo);
            if (lead == null)
            {
                return HttpNotFound();
            }

            PrepararVista(lead.NombreEmpresa, null);

            // Defaults: the activity happens now and the next action is one day later.
            return View(new ActividadLead
            {
                LeadId = lead.LeadId,
                FechaActividad = DateTime.Now,
                FechaProximaAccion = DateTime.Now.AddDays(1)
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(ActividadLead actividad)
        {
            var empresaId = EmpresaIdActual;
            // The posted LeadId is looked up again under the current company, so an id from
            // another company fails here; SingleOrDefault throws if more than one row matches.
            var lead = _db.Leads.SingleOrDefault(l => l.EmpresaId == empresaId && l.LeadId == actividad.LeadId && l.Activo);
            var usuario = _db.Usuarios.SingleOrDefault(u => u.UserName == User.Identity.Name && u.Activo);

            if (lead == null)
            {
                ModelState.AddModelError(string.Empty, "El lead indicado no existe o está inactivo.");
            }

            if (usuario == null)
            {
                ModelState.AddModelError(string.Empty, "No se encontró el usuario autenticado.");
            }

            // Both errors are collected before this check; when the lead is missing, the view
            // falls back to the name "Lead".
            if (!ModelState.IsValid)
            {
                PrepararVista(lead == null ? "Lead" : lead.NombreEmpresa, actividad.TipoActividadId);
                return View(actividad);
            }

            // Company, author, Activo and creation time are set here, replacing whatever the form
            // posted.
            actividad.EmpresaId = empresaId;
            actividad.UsuarioId = usuario.UsuarioId;
            actividad.Activo = true;
            actividad.FechaCreacion = DateTime.Now;
            _db.ActividadesLead.Add(actividad);

            // Última actividad del lead: se actualizan los datos de seguimiento
            lead.FechaUltimoContacto = actividad.FechaActividad;
            // A null next action keeps the lead's earlier follow-up date.
            if (actividad.FechaProximaAccion.HasValue)
            {
                lead.FechaProximoSeguimiento = actividad.FechaProximaAccion;
            }
            lead.FechaModificacion = DateTime.Now;

            // One SaveChanges writes the new activity and the lead update together.
            _db.SaveChanges();

            TempData["Mensaje"] = "Actividad registrada en la línea de tiempo.";
            return RedirectToAction("Details", "Leads", new { id = actividad.LeadId });
        }

        private void PrepararVista(string leadNombre, int? tipoSeleccionado)
        {
            ViewBag.LeadNombre = leadNombre;
            // Lists only active types ordered by name; tipoSeleccionado keeps the user's choice
            // after a failed post.
            ViewBag.TipoActividadId = new SelectList(
                _db.TiposActividad.Where(t => t.Activo).OrderBy(t => t.Nombre).ToList(),
                "TipoActividadId", "Nombre", tipoSeleccionado);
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
