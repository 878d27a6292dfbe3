/*
 * Serves the lead screens of the current company: a filtered list, a details page, creation,
 * editing, soft deletion and reactivation, and a confirmed test send through WhatsApp Cloud API.
 * Every lead query is scoped to EmpresaIdActual, and posted leads pass ValidarCampana before any
 * save. Each change adds an audit entry through AuditoriaSeguridadService on the same context, so
 * one SaveChanges stores the change and its audit entry together. The send flow gives the form a
 * GUID token on GET. On POST it refuses a token already stored on an ActividadLead, so a
 * resubmitted form does not log or send a second time.
 */
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Leads.Ver")]
    public class LeadsController : TenantControllerBase
    {
        /// <summary>
        /// One context per controller instance, shared by every action and helper and released in
        /// Dispose. Leads loaded through it are tracked, so Edit, Delete and Reactivar change the
        /// loaded entity and SaveChanges writes those changes.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();
        /// <summary>
        /// Asked per company whether Cloud API is configured, and used by the POST send action to
        /// deliver the text.
        /// </summary>
        private readonly WhatsAppCloudApiService _whatsAppCloudApi = new WhatsAppCloudApiService();

        /// <summary>
        /// Every filter is optional: a null or blank string and a missing id each skip their Where,
        /// so with no arguments all active leads of the company are listed.
        /// </summary>
        public ActionResult Index(string buscar, int? productoId, int? estadoId, string prioridad)
        {
            var empresaId = EmpresaIdActual;

            // The base query keeps only active leads of the current company; the Includes load
            // product, campaign and state for the list view.
            var query = _db.Leads
                .Include(l => l.Producto)
                .Include(l => l.Campana)
                .Include(l => l.EstadoLead)
                .Where(l => l.EmpresaId == empresaId && l.Activo);

            if (!string.IsNullOrWhiteSpace(buscar))
            {
                // A lead is kept when the search text appears in any one of the five columns.
                query = query.Where(l =>
                    l.NombreEmpresa.Contains(buscar) ||
                    l.Ciudad.Contains(buscar) ||
                    l.Telefono.Contains(buscar) ||
                    l.WhatsApp.Contains(buscar) ||
                    l.Email.Contains(buscar));
            }

            if (productoId.HasValue)
            {
                query = query.Where(l => l.ProductoId == productoId.Value);
            }

            if (estadoId.HasValue)
            {
                query = query.Where(l => l.EstadoLeadId == estadoId.Value);
            }

            if (!string.IsNullOrWhiteSpace(prioridad))
            {
                query = query.Where(l => l.Prioridad == prioridad);
            }

            // Dropdowns are rebuilt with the incoming values preselected, so the form keeps
            // showing the filters that produced the list.
            PrepararFiltros(productoId, estadoId, prioridad);
            ViewBag.Buscar = buscar;

            // The SQL runs only here; the list is ordered by next follow-up date, then by company
            // name.
            var leads = query
                .OrderBy(l => l.FechaProximoSeguimiento)
                .ThenBy(l => l.NombreEmpresa)
                .ToList();

            return View(leads);
        }

        public ActionResult Details(int? id)
        {
            if (!id.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var empresaId = EmpresaIdActual;

            var lead = _db.Leads
                .Include(l => l.Producto)
                .Include(l => l.Campana)
                .Include(l => l.EstadoLead)
                .Include(l => l.Contactos)
                .Include(l => l.Actividades.Select(a => a.TipoActividad))
                .Include(l => l.Actividades.Select(a => a.PlantillaMensaje))
                .SingleOrDefault(l => l.EmpresaId == empresaId && l.LeadId == id.Value && l.Activo);

            if (lead == null)
            {
                return HttpNotFound();
            }

            // Principal contact: active, same company and EsPrincipal. If several match, the most
            // recently changed one wins, using FechaCreacion when FechaModificacion is null.
            var contacto = lead.Contactos
                .Where(c => c.EmpresaId == empresaId && c.Activo && c.EsPrincipal)
                .OrderByDescending(c => c.FechaModificacion ?? c.FechaCreacion)
                .FirstOrDefault();

            // Each side prefers WhatsApp over Telefono, and the lead's own number beats the
            // contact's. Example: lead WhatsApp and Telefono both blank, contact WhatsApp set
            // gives the contact's WhatsApp; if everything is blank the result is null.
            var numeroContacto = contacto == null
                ? null
                : PrimerValorDisponible(contacto.WhatsApp, contacto.Telefono);
            var numeroLead = PrimerValorDisponible(lead.WhatsApp, lead.Telefono);
            var numeroSeleccionado = PrimerValorDisponible(numeroLead, numeroContacto);

            // The recipient name follows the same choice: the lead name when the lead has a
            // number, otherwise the contact name, or the lead name again when there is no contact.
            ViewBag.WhatsAppDestinatario = !string.IsNullOrWhiteSpace(numeroLead)
                ? lead.NombreEmpresa
                : contacto == null
                    ? lead.NombreEmpresa
                    : contacto.Nombre;
            ViewBag.WhatsAppNumeroDestino = numeroSeleccionado;
            // The label depends only on numeroLead, so it reads "Contacto principal" even when no
            // number was found at all.
            ViewBag.WhatsAppOrigenDestino = !string.IsNullOrWhiteSpace(numeroLead)
                ? "Número general del lead"
                : "Contacto principal";

            // The prefilled text comes from the lowest-id active WhatsApp template of the lead's
            // product; with no template the message stays null.
            var plantillaLead = _db.PlantillasMensaje
                .Where(p => p.EmpresaId == empresaId && p.ProductoId == lead.ProductoId && p.Canal == "WhatsApp" && p.Activo)
                .OrderBy(p => p.PlantillaMensajeId)
                .FirstOrDefault();

            // usuario is null when no active user matches the login name, and it is passed on to
            // both renderers as is.
            var usuario = _db.Usuarios.FirstOrDefault(u =>
                u.Activo && u.UserName == User.Identity.Name);

            var mensajeWhatsApp = plantillaLead == null
                ? null
                : new PlantillaRenderService().Renderizar(plantillaLead, lead, usuario);

            // Two links are built from the same number, one with the rendered message and one
            // (WhatsAppBaseUrl below) without any text.
            ViewBag.WhatsAppUrl = WhatsAppLinkService.CrearUrl(numeroSeleccionado, mensajeWhatsApp);

            // Only the five newest AI suggestions for this lead and company are shown.
            var sugerenciasIA = _db.SugerenciasIA
                .Where(s => s.EmpresaId == empresaId && s.LeadId == lead.LeadId)
                .OrderByDescending(s => s.FechaCreacion)
                .Take(5)
                .ToList();
            ViewBag.SugerenciasIA = sugerenciasIA;
            ViewBag.WhatsAppBaseUrl = WhatsAppLinkService.CrearUrl(numeroSeleccionado, null);

            var empresaIntegracionService = new EmpresaIntegracionService(_db, new SecretEncryptionService());
            var integracionIA = empresaIntegracionService.ObtenerIA(empresaId);
            var configuracionIA = integracionIA?.Configuracion;
            // The && chain stops at the first false value, so integracionIA.ApiKey is read only
            // after configuracionIA is non-null, which also means integracionIA is non-null.
            ViewBag.IAActiva = configuracionIA != null
                && configuracionIA.Habilitado
                && configuracionIA.Modo != "Manual"
                && FabricaServicioIA.TieneCredencial(configuracionIA, integracionIA.ApiKey);
            // With no AI integration the mode shown falls back to "Manual".
            ViewBag.ModoIA = configuracionIA?.Modo ?? "Manual";
            ViewBag.WhatsAppCloudApiEnabled = _whatsAppCloudApi.IsConfigured(empresaId);

            // The commercial message model is built only when the user holds both template keys;
            // otherwise ViewBag.MensajesComerciales is never set.
            if (PermisosUsuario.Tiene(HttpContext, "Plantillas.Usar") &&
                PermisosUsuario.Tiene(HttpContext, "Plantillas.Preview"))
            {
                var modeloPlantilla = new PlantillaMensajeService(_db, new PlantillaRenderService())
                    .CrearModelo(lead, usuario, null, "Lead");
                if (modeloPlantilla != null)
                {
                    modeloPlantilla.CloudApiHabilitada = _whatsAppCloudApi.IsConfigured(empresaId);
                }
                ViewBag.MensajesComerciales = modeloPlantilla;
            }

            return View(lead);
        }

        /// <summary>
        /// Fills the new-lead form with defaults: the active "Nuevo" state (0 when none exists,
        /// since FirstOrDefault on an int returns 0), country, priority B and a follow-up at this
        /// time tomorrow.
        /// </summary>
        [Permiso("Leads.Crear")]
        public ActionResult Create()
        {
            PrepararListas();

            var estadoNuevo = _db.EstadosLead
                .Where(e => e.Nombre == "Nuevo" && e.Activo)
                .Select(e => e.EstadoLeadId)
                .FirstOrDefault();

            var lead = new Lead
            {
                EstadoLeadId = estadoNuevo,
                Pais = "Paraguay",
                Prioridad = "B",
                FechaProximoSeguimiento = DateTime.Now.AddDays(1)
            };

            return View(lead);
        }

        /// <summary>
        /// The campaign check and the limit check run first and only add ModelState errors; one
        /// IsValid test then decides whether the form is shown again with its lists rebuilt.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Leads.Crear")]
        public ActionResult Create(Lead lead)
        {
            ValidarCampana(lead);

            var usuarioId = ObtenerUsuarioActualId();
            var limiteService = new SaaSLimiteService(_db);
            // The limit is checked for one additional lead of the current company.
            var resultadoLimite = limiteService.PuedeCrearLead(EmpresaIdActual, 1, usuarioId);
            if (!resultadoLimite.Permitido)
            {
                ModelState.AddModelError(string.Empty, resultadoLimite.Mensaje);
            }

            if (!ModelState.IsValid)
            {
                PrepararListas(lead);
                return View(lead);
            }

            // These fields are set on the server, so any posted values for them are overwritten.
            lead.EmpresaId = EmpresaIdActual;
            lead.Activo = true;
            lead.FechaAlta = DateTime.Now;
            lead.FechaCreacion = DateTime.Now;
            lead.UsuarioCreacionId = usuarioId;

            _db.Leads.Add(lead);
            // The audit entry is added before SaveChanges and saved with the lead; LeadId is
            // assigned only by that save, and the redirect below uses it.
            AuditoriaSeguridadService.Registrar(_db, usuarioId, "LeadCreado", "Lead creado: " + lead.NombreEmpresa + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Lead creado correctamente.";

            return RedirectToAction("Details", new { id = lead.LeadId });
        }

        /// <summary>
        /// An inactive lead gets the same 404 as a missing one, so deactivated leads cannot be
        /// opened for editing.
        /// </summary>
        [Permiso("Leads.Editar")]
        public ActionResult Edit(int? id)
        {
            if (!id.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var empresaId = EmpresaIdActual;

            var lead = _db.Leads
                .FirstOrDefault(l => l.EmpresaId == empresaId && l.LeadId == id.Value);

            if (lead == null || !lead.Activo)
            {
                return HttpNotFound();
            }

            PrepararListas(lead);
            return View(lead);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Leads.Editar")]
        public ActionResult Edit(Lead lead)
        {
            // Validation runs on the posted values before the stored lead is loaded.
            ValidarCampana(lead);

            if (!ModelState.IsValid)
            {
                PrepararListas(lead);
                return View(lead);
            }

            var empresaId = EmpresaIdActual;

            // The lookup is scoped to the company, so a LeadId from another company finds nothing
            // and returns 404.
            var leadDb = _db.Leads
                .FirstOrDefault(l => l.EmpresaId == empresaId && l.LeadId == lead.LeadId);

            if (leadDb == null || !leadDb.Activo)
            {
                return HttpNotFound();
            }

            // Only the fields below come from the form; EmpresaId, Activo, FechaAlta,
            // FechaCreacion and UsuarioCreacionId keep their stored values.
            leadDb.ProductoId = lead.ProductoId;
            leadDb.CampanaId = lead.CampanaId;
            leadDb.EstadoLeadId = lead.EstadoLeadId;
            leadDb.ResponsableUsuarioId = lead.ResponsableUsuarioId;
            leadDb.NombreEmpresa = lead.NombreEmpresa;
            leadDb.Rubro = lead.Rubro;
            leadDb.Ciudad = lead.Ciudad;
            leadDb.Departamento = lead.Departamento;
            leadDb.Pais = lead.Pais;
            leadDb.Direccion = lead.Direccion;
            leadDb.Telefono = lead.Telefono;
            leadDb.WhatsApp = lead.WhatsApp;
            leadDb.Email = lead.Email;
            leadDb.SitioWeb = lead.SitioWeb;
            leadDb.Facebook = lead.Facebook;
            leadDb.Instagram = lead.Instagram;
            leadDb.LinkedIn = lead.LinkedIn;
            leadDb.Fuente = lead.Fuente;
            leadDb.Prioridad = lead.Prioridad;
            leadDb.Observaciones = lead.Observaciones;
            leadDb.FechaUltimoContacto = lead.FechaUltimoContacto;
            leadDb.FechaProximoSeguimiento = lead.FechaProximoSeguimiento;
            leadDb.FechaModificacion = DateTime.Now;
            leadDb.UsuarioModificacionId = ObtenerUsuarioActualId();
            AuditoriaSeguridadService.Registrar(_db, leadDb.UsuarioModificacionId, "LeadEditado", "Lead editado: " + leadDb.NombreEmpresa + ".", Request);

            _db.SaveChanges();
            TempData["Mensaje"] = "Lead actualizado correctamente.";

            return RedirectToAction("Details", new { id = leadDb.LeadId });
        }

        /// <summary>
        /// A soft delete: the row stays with Activo false, so it drops out of Index and Details and
        /// only Reactivar can bring it back.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Leads.Eliminar")]
        public ActionResult Delete(int id)
        {
            var empresaId = EmpresaIdActual;
            var lead = _db.Leads.FirstOrDefault(l => l.EmpresaId == empresaId && l.LeadId == id);
            if (lead == null)
            {
                return HttpNotFound();
            }

            lead.Activo = false;
            lead.FechaModificacion = DateTime.Now;
            lead.UsuarioModificacionId = ObtenerUsuarioActualId();
            AuditoriaSeguridadService.Registrar(_db, lead.UsuarioModificacionId, "LeadDesactivado", "Lead desactivado: " + lead.NombreEmpresa + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Lead desactivado correctamente.";

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Leads.Editar")]
        public ActionResult Reactivar(int id)
        {
            var empresaId = EmpresaIdActual;
            // Only inactive leads match here; an id of an active lead returns 404.
            var lead = _db.Leads.FirstOrDefault(l => l.EmpresaId == empresaId && l.LeadId == id && !l.Activo);
            if (lead == null)
            {
                return HttpNotFound();
            }

            var usuarioId = ObtenerUsuarioActualId();
            var limiteService = new SaaSLimiteService(_db);
            // The same one-lead limit as Create is applied; when it is refused the error goes to
            // TempData and the lead stays inactive.
            var resultadoLimite = limiteService.PuedeCrearLead(empresaId, 1, usuarioId);
            if (!resultadoLimite.Permitido)
            {
                TempData["Error"] = resultadoLimite.Mensaje;
                return RedirectToAction("Index");
            }

            lead.Activo = true;
            lead.FechaModificacion = DateTime.Now;
            lead.UsuarioModificacionId = usuarioId;
            AuditoriaSeguridadService.Registrar(_db, usuarioId, "LeadReactivado", "Lead reactivado: " + lead.NombreEmpresa + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Lead reactivado correctamente.";

            return RedirectToAction("Details", new { id = lead.LeadId });
        }

        /// <summary>
        /// A missing id sends the user back to the list instead of returning 400.
        /// </summary>
        [Permiso("IA.Configurar")]
        public ActionResult WhatsAppCloud(int? id)
        {
            if (!id.HasValue)
            {
                return RedirectToAction("Index");
            }

            var empresaId = EmpresaIdActual;
            var lead = _db.Leads
                .Include(l => l.EstadoLead)
                .SingleOrDefault(l => l.EmpresaId == empresaId && l.LeadId == id.Value && l.Activo);

            if (lead == null)
            {
                TempData["Error"] = "El lead solicitado no existe o ya no está activo.";
                return RedirectToAction("Index");
            }

            var usuarioId = ObtenerUsuarioActualId();
            var limiteService = new SaaSLimiteService(_db);
            // Checks run in order: active lead, WhatsApp usage limit, then Cloud API
            // configuration; each failure redirects with a TempData error.
            var resultadoLimite = limiteService.PuedeUsarWhatsApp(empresaId, usuarioId);
            if (!resultadoLimite.Permitido)
            {
                TempData["Error"] = resultadoLimite.Mensaje;
                return RedirectToAction("Details", new { id = id.Value });
            }

            if (!_whatsAppCloudApi.IsConfigured(empresaId))
            {
                TempData["Error"] = "La empresa actual todavía no tiene WhatsApp Cloud API configurado.";
                return RedirectToAction("Details", new { id = id.Value });
            }

            if (!_whatsAppCloudApi.IsConfigured(empresaId))
            {
                TempData["Error"] = "WhatsApp Cloud API está deshabilitada en Web.config.";
                return RedirectToAction("Details", new { id = id.Value });
            }

            // The confirmation view gets a model with a freshly generated token.
            return View("~/Views/WhatsAppLead/Confirmar.cshtml", CrearModeloWhatsAppCloud(lead));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("IA.Configurar")]
        public async Task<ActionResult> WhatsAppCloud(WhatsAppLeadViewModel model)
        {
            var empresaId = EmpresaIdActual;
            // The lead is loaded again and the model rebuilt on the server, so the number and text
            // sent come from the database; the post supplies only LeadId and TokenOperacion.
            var lead = _db.Leads
                .Include(l => l.EstadoLead)
                .SingleOrDefault(l => l.EmpresaId == empresaId && l.LeadId == model.LeadId && l.Activo);
            var usuario = _db.Usuarios.SingleOrDefault(u =>
                u.Activo && u.UserName == User.Identity.Name);

            if (lead == null)
            {
                TempData["Error"] = "El lead solicitado no existe o ya no está activo.";
                return RedirectToAction("Index");
            }

            // Without an active user matching the login the action answers 401 before any check or
            // send.
            if (usuario == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            }

            // Limit and configuration failures only add errors, so every remaining problem can be
            // collected and shown together.
            var limiteService = new SaaSLimiteService(_db);
            var resultadoLimite = limiteService.PuedeUsarWhatsApp(empresaId, usuario.UsuarioId);
            if (!resultadoLimite.Permitido)
            {
                ModelState.AddModelError(string.Empty, resultadoLimite.Mensaje);
            }

            // The posted token is kept when non-empty. For Guid.Empty a new token is generated,
            // and the check below still adds an error, so the redisplayed form carries a usable
            // token for the next submit.
            var modeloServidor = CrearModeloWhatsAppCloud(lead, model.TokenOperacion);
            if (!_whatsAppCloudApi.IsConfigured(empresaId))
            {
                ModelState.AddModelError(string.Empty, "La empresa actual todavía no tiene WhatsApp Cloud API configurado.");
            }

            if (model.TokenOperacion == Guid.Empty)
            {
                ModelState.AddModelError(string.Empty, "La confirmación no es válida. Recargue la pantalla.");
            }

            if (!modeloServidor.NumeroValido)
            {
                ModelState.AddModelError(string.Empty, "El lead no tiene un WhatsApp o teléfono válido para Paraguay.");
            }

            // A token already stored for this company means the send was recorded earlier, and
            // this returns at once, before any other error is considered.
            if (_db.ActividadesLead.Any(a => a.EmpresaId == empresaId && a.TokenOperacion == model.TokenOperacion))
            {
                ModelState.AddModelError(string.Empty, "Este envío ya fue registrado anteriormente.");
                return View("~/Views/WhatsAppLead/Confirmar.cshtml", modeloServidor);
            }

            if (!ModelState.IsValid)
            {
                return View("~/Views/WhatsAppLead/Confirmar.cshtml", modeloServidor);
            }

            // Only the four exception types listed below are caught and shown as form errors; any
            // other exception leaves the action.
            try
            {
                modeloServidor.MetaResponse = await _whatsAppCloudApi.SendTextMessageAsync(
                    empresaId,
                    modeloServidor.NumeroNormalizado,
                    modeloServidor.Mensaje);

                // A response without a message id counts as a failure: a diagnostic is shown and
                // nothing is saved.
                modeloServidor.MetaMessageId = WhatsAppCloudApiService.ExtraerMessageId(modeloServidor.MetaResponse);
                if (string.IsNullOrWhiteSpace(modeloServidor.MetaMessageId))
                {
                    ModelState.AddModelError(string.Empty, WhatsAppCloudApiService.CrearDiagnosticoError(modeloServidor.MetaResponse));
                    return View("~/Views/WhatsAppLead/Confirmar.cshtml", modeloServidor);
                }

                // The activity type is found by its exact name. If it is missing, the message has
                // already gone out but nothing is recorded, so the error tells the user not to
                // resend.
                var tipoActividadId = _db.TiposActividad
                    .Where(t => t.Activo && t.Nombre == "WhatsApp enviado")
                    .Select(t => (int?)t.TipoActividadId)
                    .FirstOrDefault();
                if (!tipoActividadId.HasValue)
                {
                    ModelState.AddModelError(string.Empty, "Meta aceptó el mensaje, pero no existe el tipo de actividad WhatsApp enviado. No reintente el envío.");
                    return View("~/Views/WhatsAppLead/Confirmar.cshtml", modeloServidor);
                }

                var fechaActividad = DateTime.Now;
                // The stored TokenOperacion is what the duplicate check above finds when the same
                // form is posted again.
                _db.ActividadesLead.Add(new ActividadLead
                {
                    EmpresaId = empresaId,
                    LeadId = lead.LeadId,
                    UsuarioId = usuario.UsuarioId,
                    TipoActividadId = tipoActividadId.Value,
                    FechaActividad = fechaActividad,
                    Resultado = "Mensaje enviado por WhatsApp Cloud API",
                    Comentario = LimitarTexto("Mensaje: " + modeloServidor.Mensaje + Environment.NewLine + "Meta message id: " + modeloServidor.MetaMessageId, 1000),
                    FechaCreacion = fechaActividad,
                    Activo = true,
                    Canal = "WhatsApp Cloud API",
                    MensajeEnviado = modeloServidor.Mensaje,
                    TokenOperacion = model.TokenOperacion,
                    MetaMessageId = modeloServidor.MetaMessageId
                });

                AuditoriaSeguridadService.Registrar(
                    _db,
                    usuario.UsuarioId,
                    "WhatsAppCloudApiLeadEnviado",
                    "Mensaje de prueba enviado por Cloud API al lead " + lead.NombreEmpresa + ". Meta message id: " + modeloServidor.MetaMessageId + ".",
                    Request);

                // The activity and its audit entry are saved together; EnvioExitoso is set only
                // after this save succeeds.
                _db.SaveChanges();
                modeloServidor.EnvioExitoso = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException ||
                ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException)
            {
                // A timeout shows a fixed message; the other caught types show their own exception
                // text.
                ModelState.AddModelError(string.Empty, ex is TaskCanceledException
                    ? "La solicitud a Meta superó el tiempo máximo de espera."
                    : ex.Message);
            }

            return View("~/Views/WhatsAppLead/Confirmar.cshtml", modeloServidor);
        }

        /// <summary>
        /// Adds field-keyed ModelState errors for a product outside the company or inactive, a
        /// campaign that is inactive or belongs to another company or product, and a responsible
        /// user without an active membership in the company or who is inactive.
        /// </summary>
        private void ValidarCampana(Lead lead)
        {
            var empresaId = EmpresaIdActual;
            var productoValido = _db.Productos
                .Any(p => p.EmpresaId == empresaId && p.ProductoId == lead.ProductoId && p.Activo);

            if (!productoValido)
            {
                ModelState.AddModelError("ProductoId", "El producto seleccionado no pertenece a la empresa activa.");
            }

            // Campaign and responsible user are optional and checked only when a value was posted.
            if (lead.CampanaId.HasValue)
            {
                var campanaValida = _db.Campanas
                    .Any(c => c.EmpresaId == empresaId &&
                        c.CampanaId == lead.CampanaId &&
                        c.ProductoId == lead.ProductoId &&
                        c.Activo);

                if (!campanaValida)
                {
                    ModelState.AddModelError("CampanaId", "La campaña seleccionada no corresponde al producto.");
                }
            }

            if (lead.ResponsableUsuarioId.HasValue)
            {
                var responsableValido = _db.UsuariosEmpresas
                    .Any(ue => ue.EmpresaId == empresaId && ue.UsuarioId == lead.ResponsableUsuarioId.Value && ue.Activo && ue.Usuario.Activo);

                if (!responsableValido)
                {
                    ModelState.AddModelError("ResponsableUsuarioId", "El responsable seleccionado no pertenece a la empresa activa.");
                }
            }
        }

        /// <summary>
        /// Products are limited to the company, states are taken from all active states in display
        /// order, and priorities are the fixed A, B and C.
        /// </summary>
        private void PrepararFiltros(int? productoId, int? estadoId, string prioridad)
        {
            var empresaId = EmpresaIdActual;
            ViewBag.Productos = new SelectList(_db.Productos
                .Where(p => p.EmpresaId == empresaId && p.Activo)
                .OrderBy(p => p.Nombre)
                .ToList(), "ProductoId", "Nombre", productoId);

            ViewBag.Estados = new SelectList(_db.EstadosLead
                .Where(e => e.Activo)
                .OrderBy(e => e.Orden)
                .ToList(), "EstadoLeadId", "Nombre", estadoId);

            ViewBag.Prioridades = new SelectList(new[] { "A", "B", "C" }, prioridad);
        }

        /// <summary>
        /// The ViewBag keys match the Lead property names the form fields use. The campaign list
        /// shows all active campaigns of the company whatever the product, so a mismatch is caught
        /// only by ValidarCampana.
        /// </summary>
        private void PrepararListas(Lead lead = null)
        {
            var empresaId = EmpresaIdActual;
            ViewBag.ProductoId = new SelectList(_db.Productos.Where(p => p.EmpresaId == empresaId && p.Activo).OrderBy(p => p.Nombre).ToList(), "ProductoId", "Nombre", lead == null ? (int?)null : lead.ProductoId);
            ViewBag.CampanaId = new SelectList(_db.Campanas.Where(c => c.EmpresaId == empresaId && c.Activo).OrderBy(c => c.Nombre).ToList(), "CampanaId", "Nombre", lead == null ? (int?)null : lead.CampanaId);
            ViewBag.EstadoLeadId = new SelectList(_db.EstadosLead.Where(e => e.Activo).OrderBy(e => e.Orden).ToList(), "EstadoLeadId", "Nombre", lead == null ? (int?)null : lead.EstadoLeadId);

            // Distinct collapses a user who appears through more than one membership row, and the
            // list is sorted by first name, then last name.
            var responsables = _db.UsuariosEmpresas
                .Where(ue => ue.EmpresaId == empresaId && ue.Activo && ue.Usuario.Activo)
                .Select(ue => ue.Usuario)
                .Distinct()
                .OrderBy(u => u.Nombre)
                .ThenBy(u => u.Apellido)
                .ToList();

            ViewBag.ResponsableUsuarioId = new SelectList(responsables, "UsuarioId", "Nombre", lead == null ? (int?)null : lead.ResponsableUsuarioId);
            ViewBag.Prioridades = new SelectList(new[] { "A", "B", "C" }, lead == null ? null : lead.Prioridad);
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, or null when none
        /// qualifies; for example ("  ", "x") gives "x".
        /// </summary>
        private static string PrimerValorDisponible(params string[] valores)
        {
            return valores.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        /// <summary>
        /// Null when no active user matches the login name; that null is then stored in the creator
        /// or modifier fields.
        /// </summary>
        private int? ObtenerUsuarioActualId()
        {
            return _db.Usuarios
                .Where(u => u.Activo && u.UserName == User.Identity.Name)
                .Select(u => (int?)u.UsuarioId)
                .FirstOrDefault();
        }

        /// <summary>
        /// The number is WhatsApp when not blank, otherwise Telefono, and normalization for
        /// Paraguay decides NumeroValido, which the POST needs before sending. A non-empty token is
        /// kept; null or Guid.Empty gets a new one.
        /// </summary>
        private static WhatsAppLeadViewModel CrearModeloWhatsAppCloud(Lead lead, Guid? token = null)
        {
            var numeroOriginal = !string.IsNullOrWhiteSpace(lead.WhatsApp) ? lead.WhatsApp : lead.Telefono;
            string numeroNormalizado;
            var numeroValido = WhatsAppLinkService.TryNormalizarNumeroParaguay(numeroOriginal, out numeroNormalizado);

            return new WhatsAppLeadViewModel
            {
                LeadId = lead.LeadId,
                LeadNombre = lead.NombreEmpresa,
                NumeroOriginal = numeroOriginal,
                NumeroNormalizado = numeroNormalizado,
                NumeroValido = numeroValido,
                Mensaje = "Prueba desde CRM Talvino para lead " + lead.NombreEmpresa + " usando WhatsApp Cloud API.",
                TokenOperacion = token != null && token.Value != Guid.Empty ? token.Value : Guid.NewGuid()
            };
        }

        /// <summary>
        /// Null and empty input come back unchanged; longer text is cut to maximo characters, so
        /// 1200 characters at maximo 1000 become the first 1000.
        /// </summary>
        private static string LimitarTexto(string valor, int maximo)
        {
            return string.IsNullOrEmpty(valor) ? valor : valor.Substring(0, Math.Min(valor.Length, maximo));
        }

        /// <summary>
        /// Releases the shared context when the controller is disposed, then lets the base class
        /// dispose its own resources.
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
