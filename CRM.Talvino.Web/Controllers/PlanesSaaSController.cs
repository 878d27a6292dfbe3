/*
 * Handles the super-administrator screens for SaaS plans: a list with counts of active companies,
 * a detail view, create, edit, and switching a plan between active and inactive. Create and Edit
 * run NormalizarYValidar before anything is written. Edit also checks the new values against what
 * the assigned companies already use, then copies the plan's code onto every assigned company, and
 * its limits and feature flags too unless the plan allows custom limits. Each write calls the
 * audit service with the shared context before SaveChanges. One CrmDbContext per controller
 * instance serves all actions and is disposed with the controller.
 */
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.ViewModels;
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    [SuperAdministrador]
    [Permiso("PlanesSaaS.Ver")]
    public class PlanesSaaSController : Controller
    {
        /// <summary>
        /// Fills the WhatsApp dropdown and is also the list of accepted values in validation. "No"
        /// and "Incluido" force WhatsAppEnabled off or on, while "Opcional" keeps the posted
        /// checkbox.
        /// </summary>
        private static readonly string[] ModosWhatsApp = { "No", "Opcional", "Incluido" };

        /// <summary>
        /// Created with the controller and released in Dispose, so every query and change in a
        /// request uses this one context.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index()
        {
            // The first ToList loads the plans so the Select runs in memory. EmpresasActivas is
            // therefore a separate Count query for each plan in the list.
            var planes = _db.PlanesSaaS
                .OrderBy(p => p.Orden)
                .ThenBy(p => p.Nombre)
                .ToList()
                .Select(p => new PlanSaaSListaViewModel
                {
                    PlanSaaSId = p.PlanSaaSId,
                    Codigo = p.Codigo,
                    Nombre = p.Nombre,
                    LimiteUsuarios = p.LimiteUsuarios,
                    LimiteLeads = p.LimiteLeads,
                    WhatsAppModo = p.WhatsAppModo,
                    IAEnabled = p.IAEnabled,
                    WhatsAppEnabled = p.WhatsAppEnabled,
                    EsEnterprise = p.EsEnterprise,
                    PrecioMensual = p.PrecioMensual,
                    Moneda = p.Moneda,
                    Orden = p.Orden,
                    VisibleEnRegistro = p.VisibleEnRegistro,
                    Activo = p.Activo,
                    EmpresasActivas = _db.Empresas.Count(e => e.PlanSaaSId == p.PlanSaaSId && e.Activo)
                })
                .ToList();

            return View(planes);
        }

        public ActionResult Details(int? id)
        {
            // A missing id gives 400 and an id with no matching plan gives 404.
            if (id == null) return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            var plan = _db.PlanesSaaS.FirstOrDefault(p => p.PlanSaaSId == id.Value);
            if (plan == null) return HttpNotFound();

            // EmpresasAsignadas counts every company on the plan, while EmpresasActivas counts
            // only those with Activo set.
            var vm = new PlanSaaSDetalleViewModel
            {
                Plan = Mapear(plan),
                EmpresasAsignadas = _db.Empresas.Count(e => e.PlanSaaSId == plan.PlanSaaSId),
                EmpresasActivas = _db.Empresas.Count(e => e.PlanSaaSId == plan.PlanSaaSId && e.Activo),
                FechaCreacion = plan.FechaCreacion,
                FechaModificacion = plan.FechaModificacion
            };
            return View(vm);
        }

        [Permiso("PlanesSaaS.Crear")]
        public ActionResult Create()
        {
            PrepararModos();
            // Defaults for a new plan: no WhatsApp, PYG currency, active.
            return View(new PlanSaaSEditarViewModel
            {
                WhatsAppModo = "No",
                Moneda = "PYG",
                Activo = true
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("PlanesSaaS.Crear")]
        public ActionResult Create(PlanSaaSEditarViewModel model)
        {
            // A null plan id means no existing plan is excluded from the duplicate-code check.
            NormalizarYValidar(model, null);
            if (!ModelState.IsValid)
            {
                PrepararModos();
                return View(model);
            }

            // The creation date is set only here, because Aplicar copies form fields and never
            // touches dates.
            var plan = new PlanSaaS { FechaCreacion = DateTime.Now };
            Aplicar(plan, model);
            _db.PlanesSaaS.Add(plan);
            AuditoriaSeguridadService.Registrar(_db, ObtenerUsuarioActualId(), "PlanSaaSCreado",
                "Plan SaaS " + plan.Codigo + " creado.", Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Plan SaaS creado correctamente.";
            return RedirectToAction("Details", new { id = plan.PlanSaaSId });
        }

        [Permiso("PlanesSaaS.Editar")]
        public ActionResult Edit(int? id)
        {
            if (id == null) return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            var plan = _db.PlanesSaaS.FirstOrDefault(p => p.PlanSaaSId == id.Value);
            if (plan == null) return HttpNotFound();
            PrepararModos();
            return View(Mapear(plan));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("PlanesSaaS.Editar")]
        public ActionResult Edit(PlanSaaSEditarViewModel model)
        {
            // Unlike the GET action, an id that matches nothing goes straight to 404 with no
            // separate 400 check.
            var plan = _db.PlanesSaaS.FirstOrDefault(p => p.PlanSaaSId == model.PlanSaaSId);
            if (plan == null) return HttpNotFound();

            // Captured before Aplicar overwrites the code. It is used for the change check, for
            // redisplaying the form and in the audit message.
            var codigoOriginal = plan.Codigo;
            NormalizarYValidar(model, plan.PlanSaaSId);
            ValidarConsumoActualEnEmpresasAsignadas(model, plan.PlanSaaSId);
            // NormalizarYValidar has already uppercased the posted code, and the comparison
            // ignores case. A stored "BASIC" against a posted " basic " therefore counts as
            // unchanged.
            var cambiaCodigo = !string.Equals(codigoOriginal, model.Codigo, StringComparison.OrdinalIgnoreCase);
            var empresasAsignadas = _db.Empresas.Count(e => e.PlanSaaSId == plan.PlanSaaSId);
            // Renaming a plan that companies use needs the confirmation box. For example, BASIC
            // renamed to START with 3 assigned companies and the box unticked adds an error and
            // shows the form again.
            if (cambiaCodigo && empresasAsignadas > 0 && !model.ConfirmarCambioCodigo)
                ModelState.AddModelError("ConfirmarCambioCodigo", "Confirme el cambio de código: hay empresas asignadas a este plan.");

            if (!ModelState.IsValid)
            {
                // Set again so the redisplayed form still knows the stored code for its
                // confirmation prompt.
                model.CodigoOriginal = codigoOriginal;
                PrepararModos();
                return View(model);
            }

            Aplicar(plan, model);
            plan.FechaModificacion = DateTime.Now;
            // Every assigned company gets the new code. Limits and flags are copied only for
            // non-configurable plans, so companies on configurable plans keep their own values.
            // The usage check earlier in this action ensures the copied limits are not below
            // current usage.
            foreach (var empresa in _db.Empresas.Where(e => e.PlanSaaSId == plan.PlanSaaSId).ToList())
            {
                empresa.PlanCodigo = plan.Codigo;
                if (!plan.PermiteLimitesPersonalizados)
                {
                    empresa.LimiteUsuarios = plan.LimiteUsuarios;
                    empresa.LimiteLeads = plan.LimiteLeads;
                    empresa.WhatsAppEnabled = plan.WhatsAppEnabled;
                    empresa.IAEnabled = plan.IAEnabled;
                }
                empresa.FechaModificacion = DateTime.Now;
            }

            AuditoriaSeguridadService.Registrar(_db, ObtenerUsuarioActualId(), "PlanSaaSEditado",
                "Plan SaaS " + codigoOriginal + " actualizado como " + plan.Codigo + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Plan SaaS actualizado correctamente.";
            return RedirectToAction("Details", new { id = plan.PlanSaaSId });
        }

        /// <summary>
        /// Only the plan's flag changes and companies keep their assignment. The active-company
        /// count appears only in the audit text.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("PlanesSaaS.Desactivar")]
        public ActionResult CambiarActivo(int id)
        {
            var plan = _db.PlanesSaaS.FirstOrDefault(p => p.PlanSaaSId == id);
            if (plan == null) return HttpNotFound();
            plan.Activo = !plan.Activo;
            plan.FechaModificacion = DateTime.Now;
            var activas = _db.Empresas.Count(e => e.PlanSaaSId == id && e.Activo);
            AuditoriaSeguridadService.Registrar(_db, ObtenerUsuarioActualId(),
                plan.Activo ? "PlanSaaSActivado" : "PlanSaaSDesactivado",
                "Plan " + plan.Codigo + "; empresas activas asignadas: " + activas + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = plan.Activo
                ? "Plan activado. Ya puede asignarse nuevamente."
                : "Plan desactivado para nuevas asignaciones; las empresas existentes lo conservan.";
            return RedirectToAction("Details", new { id });
        }

        /// <summary>
        /// Blank strings become null, and the rest are trimmed. Codigo and Moneda are also
        /// uppercased, so " basic " is stored as "BASIC".
        /// </summary>
        private void NormalizarYValidar(PlanSaaSEditarViewModel model, int? planId)
        {
            model.Codigo = Limpiar(model.Codigo);
            model.Codigo = model.Codigo?.ToUpperInvariant();
            model.Nombre = Limpiar(model.Nombre);
            model.WhatsAppModo = Limpiar(model.WhatsAppModo);
            model.Moneda = Limpiar(model.Moneda)?.ToUpperInvariant();

            if (model.Codigo == null) ModelState.AddModelError("Codigo", "Ingrese el código.");
            if (model.Nombre == null) ModelState.AddModelError("Nombre", "Ingrese el nombre.");
            // When editing, the plan's own row is excluded so that saving it unchanged does not
            // report its own code as a duplicate.
            if (model.Codigo != null && _db.PlanesSaaS.Any(p => (!planId.HasValue || p.PlanSaaSId != planId.Value)
                    && p.Codigo == model.Codigo))
                ModelState.AddModelError("Codigo", "Ya existe un plan con ese código.");
            // A blank mode becomes null after cleaning and is rejected here as well.
            if (!ModosWhatsApp.Contains(model.WhatsAppModo))
                ModelState.AddModelError("WhatsAppModo", "Seleccione un modo de WhatsApp válido.");

            // Only plans that are neither configurable nor enterprise must set both limits. Others
            // may leave a limit null, and the usage check then skips that limit.
            if (!model.PermiteLimitesPersonalizados && !model.EsEnterprise
                && (!model.LimiteUsuarios.HasValue || !model.LimiteLeads.HasValue))
                ModelState.AddModelError(string.Empty, "Los planes no configurables deben definir límites de usuarios y leads.");

            // This runs before the usage check in Edit, so the forced WhatsApp value is the one
            // compared against companies.
            if (model.WhatsAppModo == "No") model.WhatsAppEnabled = false;
            if (model.WhatsAppModo == "Incluido") model.WhatsAppEnabled = true;
        }

        /// <summary>
        /// Runs two count queries per assigned company and keeps going after a failure, so every
        /// company that breaks a rule gets its own message.
        /// </summary>
        private void ValidarConsumoActualEnEmpresasAsignadas(PlanSaaSEditarViewModel model, int planId)
        {
            // Configurable plans do not push their values onto companies, so current usage is not
            // checked against them.
            if (model.PermiteLimitesPersonalizados) return;

            foreach (var empresa in _db.Empresas.Where(e => e.PlanSaaSId == planId).ToList())
            {
                var usuariosActivos = _db.UsuariosEmpresas.Count(ue => ue.EmpresaId == empresa.EmpresaId && ue.Activo);
                var leadsActivos = _db.Leads.Count(l => l.EmpresaId == empresa.EmpresaId && l.Activo);

                // A feature may not be turned off while any assigned company has it enabled.
                if (!model.WhatsAppEnabled && empresa.WhatsAppEnabled)
                    ModelState.AddModelError("PlanSaaSId", "El plan seleccionado no puede quitar WhatsApp porque la empresa " + empresa.NombreComercial + " tiene WhatsApp habilitado.");
                if (!model.IAEnabled && empresa.IAEnabled)
                    ModelState.AddModelError("PlanSaaSId", "El plan seleccionado no puede quitar IA porque la empresa " + empresa.NombreComercial + " tiene IA habilitada.");
                // Usage may equal the limit but not exceed it. With LimiteUsuarios 5, a company
                // with 5 active users passes and one with 6 fails.
                if (model.LimiteUsuarios.HasValue && usuariosActivos > model.LimiteUsuarios.Value)
                    ModelState.AddModelError(string.Empty, $"La empresa {empresa.NombreComercial} ya tiene {usuariosActivos} usuarios activos, más que el límite establecido de {model.LimiteUsuarios}.");
                if (model.LimiteLeads.HasValue && leadsActivos > model.LimiteLeads.Value)
                    ModelState.AddModelError(string.Empty, $"La empresa {empresa.NombreComercial} ya tiene {leadsActivos} leads activos, más que el límite establecido de {model.LimiteLeads}.");
            }
        }

        /// <summary>
        /// Copies every editable field except the id and dates. Descripcion is cleaned here because
        /// NormalizarYValidar does not handle it. Activo comes from the form, so Edit can also
        /// switch a plan on or off.
        /// </summary>
        private static void Aplicar(PlanSaaS plan, PlanSaaSEditarViewModel model)
        {
            plan.Codigo = model.Codigo;
            plan.Nombre = model.Nombre;
            plan.Descripcion = Limpiar(model.Descripcion);
            plan.LimiteUsuarios = model.LimiteUsuarios;
            plan.LimiteLeads = model.LimiteLeads;
            plan.WhatsAppModo = model.WhatsAppModo;
            plan.IAEnabled = model.IAEnabled;
            plan.WhatsAppEnabled = model.WhatsAppEnabled;
            plan.EsEnterprise = model.EsEnterprise;
            plan.PermiteLimitesPersonalizados = model.PermiteLimitesPersonalizados;
            plan.PrecioMensual = model.PrecioMensual;
            plan.Moneda = model.Moneda;
            plan.Orden = model.Orden;
            plan.VisibleEnRegistro = model.VisibleEnRegistro;
            plan.Activo = model.Activo;
        }

        /// <summary>
        /// CodigoOriginal starts as the stored code so the edit form can detect a code change.
        /// </summary>
        private static PlanSaaSEditarViewModel Mapear(PlanSaaS plan) => new PlanSaaSEditarViewModel
        {
            PlanSaaSId = plan.PlanSaaSId,
            Codigo = plan.Codigo,
            CodigoOriginal = plan.Codigo,
            Nombre = plan.Nombre,
            Descripcion = plan.Descripcion,
            LimiteUsuarios = plan.LimiteUsuarios,
            LimiteLeads = plan.LimiteLeads,
            WhatsAppModo = plan.WhatsAppModo,
            IAEnabled = plan.IAEnabled,
            WhatsAppEnabled = plan.WhatsAppEnabled,
            EsEnterprise = plan.EsEnterprise,
            PermiteLimitesPersonalizados = plan.PermiteLimitesPersonalizados,
            PrecioMensual = plan.PrecioMensual,
            Moneda = plan.Moneda,
            Orden = plan.Orden,
            VisibleEnRegistro = plan.VisibleEnRegistro,
            Activo = plan.Activo
        };

        private void PrepararModos() => ViewBag.ModosWhatsApp = new SelectList(ModosWhatsApp);

        /// <summary>
        /// Returns null when no user row matches the signed-in name, and that null is passed to the
        /// audit service.
        /// </summary>
        private int? ObtenerUsuarioActualId()
            => _db.Usuarios.Where(u => u.UserName == User.Identity.Name).Select(u => (int?)u.UsuarioId).FirstOrDefault();

        /// <summary>
        /// Turns null, empty or whitespace-only input into null and trims anything else.
        /// </summary>
        private static string Limpiar(string valor) => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();

        protected override void Dispose(bool disposing)
        {
            // Releases the shared context only on an explicit dispose, then runs the base cleanup.
            if (disposing) _db.Dispose();
            base.Dispose(disposing);
        }
    }
}
