/*
 * Lets a user of the current tenant pick a message template for one of its active leads, preview
 * the rendered text, and deliver it over WhatsApp in one of two ways. In the manual path, Usar
 * shows the picker, Preview returns JSON for the page, AbrirWhatsApp redirects to a link built
 * from the lead's number, and RegistrarEnviado later records the send as an ActividadLead. In the
 * Cloud path, ConfirmarCloud builds a confirmation view carrying a fresh operation token.
 * EnviarCloud then rebuilds that model on the server, checks limits and duplicates while holding a
 * per-key semaphore, sends through WhatsAppCloudApiService, and saves the activity, the lead
 * changes and the audit entries together. All actions share one CrmDbContext per controller
 * instance, which Dispose releases, and a static dictionary of semaphores shared by every request
 * in the process.
 */
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    /// <summary>
    /// Every action also carries its own Permiso attribute alongside this class-level one.
    /// </summary>
    [Permiso("Plantillas.Usar")]
    public class MensajesController : TenantControllerBase
    {
        /// <summary>
        /// The single context used by every action and helper. Anything added to it, such as audit
        /// entries from helpers, is written by the next SaveChanges on this same instance.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();
        private readonly PlantillaRenderService _render = new PlantillaRenderService();
        private readonly WhatsAppCloudApiService _whatsAppCloudApi = new WhatsAppCloudApiService();

        /// <summary>
        /// Static, so one entry per key is shared by all requests in this process. Keys are
        /// compared ordinally, and entries are only ever added, through GetOrAdd in EnviarCloud.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> BloqueosCloud =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

        /// <summary>
        /// Each access creates a new service over the same context and renderer, so lookups through
        /// it see the entities already tracked by _db.
        /// </summary>
        private PlantillaMensajeService Plantillas =>
            new PlantillaMensajeService(_db, _render);

        [Permiso("Plantillas.Preview")]
        public ActionResult Usar(int leadId, int? plantillaId, string origen)
        {
            // Returns null unless the lead belongs to the current tenant and is active.
            var lead = ObtenerLead(leadId);
            if (lead == null)
                return HttpNotFound();

            // A null model is treated as there being no active WhatsApp templates for the lead's
            // product.
            var modelo = Plantillas.CrearModelo(
                lead,
                ObtenerUsuarioActual(),
                plantillaId,
                origen);

            if (modelo == null)
            {
                TempData["Error"] = "No hay plantillas de WhatsApp activas para este producto.";
                return RedirigirOrigen(leadId, origen);
            }

            // Tells the view whether to offer the Cloud API path for the current tenant.
            modelo.CloudApiHabilitada = _whatsAppCloudApi.IsConfigured(EmpresaIdActual);

            return View(modelo);
        }

        /// <summary>
        /// Serves the client-side preview. Failures come back as ok = false inside a normal JSON
        /// response, and AllowGet is required because MVC refuses JSON replies to GET requests
        /// without it.
        /// </summary>
        [Permiso("Plantillas.Preview")]
        public ActionResult Preview(int leadId, int plantillaId)
        {
            var lead = ObtenerLead(leadId);
            if (lead == null)
            {
                return Json(
                    new { ok = false, mensaje = "El lead no existe o está inactivo." },
                    JsonRequestBehavior.AllowGet);
            }

            // Returns null when the template is not usable for this lead, and that case becomes
            // the second ok = false reply.
            var plantilla = Plantillas.ObtenerValida(lead, plantillaId);
            if (plantilla == null)
            {
                return Json(
                    new
                    {
                        ok = false,
                        mensaje = "La plantilla no está disponible para este lead."
                    },
                    JsonRequestBehavior.AllowGet);
            }

            var usuario = ObtenerUsuarioActual();
            var texto = _render.Renderizar(plantilla, lead, usuario);
            var numero = WhatsAppLinkService.ObtenerNumeroContacto(lead);
            // The normalized number is exposed only when valid. Otherwise numeroWhatsApp and
            // urlWhatsApp are null, so the page gets no link to follow.
            var numeroValido = WhatsAppLinkService.TryNormalizarNumeroParaguay(
                numero,
                out var numeroWhatsApp);

            // The link points at AbrirWhatsApp without an origen value, so any error redirect from
            // there falls back to the lead's Details page.
            return Json(
                new
                {
                    ok = true,
                    texto,
                    plantilla = plantilla.Nombre,
                    canal = plantilla.Canal,
                    producto = plantilla.Producto == null
                        ? "General"
                        : plantilla.Producto.Nombre,
                    numeroValido,
                    numero = string.IsNullOrWhiteSpace(numero) ? "Sin número" : numero,
                    numeroWhatsApp = numeroValido ? numeroWhatsApp : null,
                    urlWhatsApp = numeroValido
                        ? Url.Action(
                            "AbrirWhatsApp",
                            new { leadId, plantillaId })
                        : null
                },
                JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Opens WhatsApp with the rendered text, but records nothing. The activity is only written
        /// when the page later posts to RegistrarEnviado.
        /// </summary>
        [Permiso("Plantillas.EnviarWhatsApp")]
        public ActionResult AbrirWhatsApp(int leadId, int plantillaId, string origen)
        {
            // The plan limit is checked before the lead is even loaded, and a null current user is
            // passed on as a null id.
            var validacionSaaS = new SaaSLimiteService(_db)
                .PuedeUsarWhatsApp(EmpresaIdActual, ObtenerUsuarioActual()?.UsuarioId);
            if (!validacionSaaS.Permitido)
            {
                TempData["Error"] = validacionSaaS.Mensaje;
                return RedirigirOrigen(leadId, origen);
            }

            var lead = ObtenerLead(leadId);
            if (lead == null)
                return HttpNotFound();

            var plantilla = Plantillas.ObtenerValida(lead, plantillaId);
            if (plantilla == null)
            {
                TempData["Error"] = "La plantilla seleccionada no está disponible.";
                return RedirigirOrigen(leadId, origen);
            }

            // The text is rendered again on the server from the template and lead, rather than
            // taken from the preview.
            var texto = _render.Renderizar(plantilla, lead, ObtenerUsuarioActual());
            var numero = WhatsAppLinkService.ObtenerNumeroContacto(lead);
            var url = WhatsAppLinkService.CrearUrl(numero, texto);

            // CrearUrl yields null when the contact number cannot be used, and the user is then
            // sent back with an error.
            if (url == null)
            {
                TempData["Error"] =
                    "El lead no tiene un número de WhatsApp o teléfono válido para Paraguay.";
                return RedirigirOrigen(leadId, origen);
            }

            return Redirect(url);
        }


        /// <summary>
        /// GET step of the Cloud path. The checks run in this order: lead, tenant configuration,
        /// plan limit, template, and finally the current user.
        /// </summary>
        [Permiso("WhatsAppCloudApi.Enviar")]
        public ActionResult ConfirmarCloud(int leadId, int plantillaId, string origen)
        {
            var lead = ObtenerLead(leadId);
            if (lead == null)
            {
                return HttpNotFound();
            }

            if (!_whatsAppCloudApi.IsConfigured(EmpresaIdActual))
            {
                TempData["Error"] =
                    "La empresa actual todavía no tiene WhatsApp Cloud API configurado.";
                return RedirigirOrigen(leadId, origen);
            }

            var validacionSaaS = new SaaSLimiteService(_db)
                .PuedeUsarWhatsApp(
                    EmpresaIdActual,
                    ObtenerUsuarioActual()?.UsuarioId);

            if (!validacionSaaS.Permitido)
            {
                TempData["Error"] = validacionSaaS.Mensaje;
                return RedirigirOrigen(leadId, origen);
            }

            var plantilla = Plantillas.ObtenerValida(lead, plantillaId);
            if (plantilla == null)
            {
                TempData["Error"] =
                    "La plantilla seleccionada no está disponible para este lead.";
                return RedirigirOrigen(leadId, origen);
            }

            var usuario = ObtenerUsuarioActual();
            if (usuario == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            }

            // The new Guid is the operation token carried by the form. EnviarCloud rejects
            // Guid.Empty and any token already stored on an ActividadLead of this tenant, so each
            // confirmation screen can produce at most one send.
            var modelo = CrearModeloCloud(
                lead,
                plantilla,
                usuario,
                origen,
                Guid.NewGuid());

            return View(modelo);
        }

        /// <summary>
        /// Sends the confirmed template through the Cloud API. The posted model supplies only the
        /// lead, template, origin and token, while the number and message text are rebuilt from the
        /// database.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("WhatsAppCloudApi.Enviar")]
        public async Task<ActionResult> EnviarCloud(
            ConfirmarCloudPlantillaViewModel model)
        {
            var lead = ObtenerLead(model.LeadId);
            if (lead == null)
            {
                return HttpNotFound();
            }

            var usuario = ObtenerUsuarioActual();
            if (usuario == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            }

            // Template validity is checked before the other conditions, because the server model
            // below needs a valid template.
            var plantilla = Plantillas.ObtenerValida(lead, model.PlantillaMensajeId);
            if (plantilla == null)
            {
                TempData["Error"] =
                    "La plantilla seleccionada no está disponible para este lead.";
                return RedirigirOrigen(model.LeadId, model.Origen);
            }

            // Unlike the GET step, a plan-limit failure becomes a model error here. This lets
            // every problem be collected and shown together on the confirmation view.
            var validacionSaaS = new SaaSLimiteService(_db)
                .PuedeUsarWhatsApp(EmpresaIdActual, usuario.UsuarioId);
            if (!validacionSaaS.Permitido)
            {
                ModelState.AddModelError(
                    string.Empty,
                    validacionSaaS.Mensaje);
            }

            // The view is always re-rendered from this server-built model, so edited hidden fields
            // in the posted form cannot change the number or text that gets sent.
            var modeloServidor = CrearModeloCloud(
                lead,
                plantilla,
                usuario,
                model.Origen,
                model.TokenOperacion);

            if (!_whatsAppCloudApi.IsConfigured(EmpresaIdActual))
            {
                ModelState.AddModelError(
                    string.Empty,
                    "La empresa actual todavía no tiene WhatsApp Cloud API configurado.");
            }

            if (model.TokenOperacion == Guid.Empty)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "La confirmación no es válida. Recargue la pantalla.");
            }

            if (!modeloServidor.NumeroValido)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "El destino no tiene un número válido para Paraguay.");
            }

            if (string.IsNullOrWhiteSpace(modeloServidor.Mensaje))
            {
                ModelState.AddModelError(
                    string.Empty,
                    "La plantilla generó un mensaje vacío.");
            }

            // Any validation error stops here, before the lock is taken and before anything is
            // sent.
            if (!ModelState.IsValid)
            {
                return View("ConfirmarCloud", modeloServidor);
            }

            var empresaId = EmpresaIdActual;

            // For example, tenant 3, lead 15, template 7 and user 2 give the key "3:15:7:2".
            // Concurrent submits with the same key run one after another, so the second one sees
            // the activity the first one saved.
            var claveBloqueo = $"{empresaId}:{lead.LeadId}:{plantilla.PlantillaMensajeId}:{usuario.UsuarioId}";
            var bloqueo = BloqueosCloud.GetOrAdd(claveBloqueo, _ => new SemaphoreSlim(1, 1));
            // There is no timeout on this wait. The finally block below releases the semaphore on
            // every return and on any exception raised after this point.
            await bloqueo.WaitAsync();

            try
            {
                // The token check runs inside the lock, so a double-posted form with the same
                // token finds the first request's saved activity.
                var operacionYaProcesada = _db.ActividadesLead
                    .Any(a =>
                        a.EmpresaId == empresaId &&
                        a.TokenOperacion == model.TokenOperacion);

                if (operacionYaProcesada)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "Esta operación ya fue procesada; no se envió un mensaje duplicado.");
                    return View("ConfirmarCloud", modeloServidor);
                }

                // This catches a resend with a new token, for example after the page is reloaded.
                // If an identical send was stored at 10:00:30, a submit at 10:02:00 looks back to
                // 10:00:00 and is blocked, while one at 10:03:00 looks back to 10:01:00 and goes
                // through. The comparison uses local DateTime.Now, the same clock that fills
                // FechaActividad.
                var ahora = DateTime.Now;
                var desde = ahora.AddMinutes(-2);

                var envioDuplicadoReciente = _db.ActividadesLead
                    .Any(a =>
                        a.EmpresaId == empresaId &&
                        a.Activo &&
                        a.LeadId == lead.LeadId &&
                        a.UsuarioId == usuario.UsuarioId &&
                        a.PlantillaMensajeId == plantilla.PlantillaMensajeId &&
                        a.Resultado == "Mensaje enviado por WhatsApp Cloud API" &&
                        a.MensajeEnviado == modeloServidor.Mensaje &&
                        a.FechaActividad >= desde);

                if (envioDuplicadoReciente)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "Ya existe un envío idéntico registrado durante los últimos 2 minutos.");
                    return View("ConfirmarCloud", modeloServidor);
                }

                // Only the four listed exception types become messages on the view; any other
                // exception propagates after the semaphore is released. A TaskCanceledException
                // gets a fixed timeout text, and the others show their own Message.
                try
                {
                    modeloServidor.MetaResponse = await _whatsAppCloudApi.SendTextMessageAsync(
                        empresaId,
                        modeloServidor.NumeroNormalizado,
                        modeloServidor.Mensaje);
                }
                catch (Exception exception)
                when (exception is InvalidOperationException
                    || exception is ArgumentException
                    || exception is HttpRequestException
                    || exception is TaskCanceledException)
                {
                    string mensajeOperativo = exception is TaskCanceledException
                        ? "La solicitud a Meta superó el tiempo máximo de espera."
                        : exception.Message;

                    ModelState.AddModelError(string.Empty, mensajeOperativo);
                    // The failure is audited and saved at once, before any activity is added to
                    // the context, so that save writes only the audit entry.
                    RegistrarErrorCloud(usuario, lead, plantilla, mensajeOperativo);

                    return View("ConfirmarCloud", modeloServidor);
                }

                // An empty message id means the response did not confirm acceptance. The raw
                // response is then both turned into a diagnostic for the user and audited.
                modeloServidor.MetaMessageId =
                    WhatsAppCloudApiService.ExtraerMessageId(modeloServidor.MetaResponse);

                if (string.IsNullOrWhiteSpace(modeloServidor.MetaMessageId))
                {
                    ModelState.AddModelError(
                        string.Empty,
                        WhatsAppCloudApiService.CrearDiagnosticoError(modeloServidor.MetaResponse));

                    RegistrarErrorCloud(
                        usuario,
                        lead,
                        plantilla,
                        modeloServidor.MetaResponse);

                    return View("ConfirmarCloud", modeloServidor);
                }

                // At this point the message has already been sent, so a missing activity type
                // cannot be retried safely. No activity is stored in this case, which means the
                // token is not recorded either.
                var tipoActividadId = _db.TiposActividad
                    .Where(t => t.Activo && t.Nombre == "WhatsApp enviado")
                    .Select(t => (int?)t.TipoActividadId)
                    .FirstOrDefault();

                if (!tipoActividadId.HasValue)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "Meta aceptó el mensaje, pero no existe el tipo de actividad WhatsApp enviado. No reintente el envío.");

                    RegistrarErrorCloud(
                        usuario,
                        lead,
                        plantilla,
                        "Meta message id: " + modeloServidor.MetaMessageId
                        + ". Falta el tipo de actividad.");

                    return View("ConfirmarCloud", modeloServidor);
                }

                // The timestamp is refreshed after the network call so that it reflects the moment
                // of the send. The follow-up date is set one day later.
                ahora = DateTime.Now;
                var proximoSeguimiento = ahora.AddDays(1);

                // The Resultado text, MensajeEnviado and TokenOperacion stored here are exactly
                // what the duplicate checks above query, so changing any of them changes duplicate
                // detection. Comentario is cut to 1000 characters.
                _db.ActividadesLead.Add(new ActividadLead
                {
                    EmpresaId = empresaId,
                    LeadId = lead.LeadId,
                    UsuarioId = usuario.UsuarioId,
                    TipoActividadId = tipoActividadId.Value,
                    FechaActividad = ahora,
                    Resultado = "Mensaje enviado por WhatsApp Cloud API",
                    Comentario = Limitar(
                        "Plantilla: " + plantilla.Nombre
                        + Environment.NewLine
                        + "Meta message id: " + modeloServidor.MetaMessageId,
                        1000),
                    ProximaAccion = "Realizar seguimiento",
                    FechaProximaAccion = proximoSeguimiento,
                    FechaCreacion = ahora,
                    Activo = true,
                    PlantillaMensajeId = plantilla.PlantillaMensajeId,
                    Canal = "WhatsApp",
                    MensajeEnviado = modeloServidor.Mensaje,
                    TokenOperacion = model.TokenOperacion,
                    MetaMessageId = modeloServidor.MetaMessageId
                });

                // The previous state name is captured before any change so the audit text can
                // report it.
                var estadoAnterior = lead.EstadoLead == null
                    ? null
                    : lead.EstadoLead.Nombre;
                var estadoCambio = false;

                // A lead advances when its state is named "Nuevo" (ignoring case) or has Orden 1.
                // It moves to the first active state the query returns that is named "Contactado"
                // or has Orden 2. If no such state exists, the lead's state is left as it was.
                if (lead.EstadoLead != null &&
                    (string.Equals(
                        lead.EstadoLead.Nombre,
                        "Nuevo",
                        StringComparison.OrdinalIgnoreCase)
                    || lead.EstadoLead.Orden == 1))
                {
                    var estadoContactado = _db.EstadosLead
                        .FirstOrDefault(e =>
                            e.Activo && (e.Nombre == "Contactado" || e.Orden == 2));

                    if (estadoContactado != null)
                    {
                        lead.EstadoLeadId = estadoContactado.EstadoLeadId;
                        lead.EstadoLead = estadoContactado;
                        estadoCambio = true;
                    }
                }

                // These changes are made on the tracked lead and are saved together with the
                // activity and the audit entries in the single SaveChanges below.
                lead.FechaUltimoContacto = ahora;
                lead.FechaProximoSeguimiento = proximoSeguimiento;
                lead.FechaModificacion = ahora;
                lead.UsuarioModificacionId = usuario.UsuarioId;

                AuditoriaSeguridadService.Registrar(
                    _db,
                    usuario.UsuarioId,
                    "WhatsAppCloudPlantillaEnviado",
                    "Envío Cloud API al lead " + lead.NombreEmpresa
                    + " con plantilla " + plantilla.Nombre
                    + ". Meta message id: "
                    + modeloServidor.MetaMessageId + ".",
                    Request);

                if (estadoCambio)
                {
                    AuditoriaSeguridadService.Registrar(
                        _db,
                        usuario.UsuarioId,
                        "EstadoLeadAutomatico",
                        "Lead " + lead.NombreEmpresa
                        + " cambiado de " + estadoAnterior
                        + " a Contactado tras envío Cloud API.",
                        Request);
                }

                AuditoriaSeguridadService.Registrar(
                    _db,
                    usuario.UsuarioId,
                    "SeguimientoAutomatico",
                    "Seguimiento del lead " + lead.NombreEmpresa
                    + " programado para "
                    + proximoSeguimiento.ToString("dd/MM/yyyy HH:mm")
                    + " tras envío Cloud API.",
                    Request);

                // A DbUpdateException here happens after Meta accepted the message, so the user is
                // told not to retry. Any other exception propagates.
                try
                {
                    _db.SaveChanges();
                }
                catch (DbUpdateException)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "Meta aceptó el mensaje, pero el CRM no pudo guardar la trazabilidad. No reintente el envío y contacte al administrador.");
                    return View("ConfirmarCloud", modeloServidor);
                }

                // A success re-renders the confirmation view with EnvioExitoso set instead of
                // redirecting, and it also leaves the message in TempData.
                modeloServidor.EnvioExitoso = true;
                TempData["Mensaje"] =
                    "Mensaje enviado por Cloud API y seguimiento programado para mañana.";

                return View("ConfirmarCloud", modeloServidor);
            }
            finally
            {
                bloqueo.Release();
            }
        }

        /// <summary>
        /// Records a manual send after the user opened WhatsApp; nothing is sent from here. The
        /// token is the idempotency key, checked both before the insert and again when the save
        /// fails.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Plantillas.EnviarWhatsApp")]
        public ActionResult RegistrarEnviado(
            RegistrarMensajePlantillaViewModel model)
        {
            if (model.TokenOperacion == Guid.Empty)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "La confirmación del envío no es válida. Recargue el panel.");
            }

            // ModelState combines the binding validation of the posted model with the empty-token
            // check above.
            if (!ModelState.IsValid)
            {
                TempData["Error"] =
                    "No se pudo registrar el mensaje. Revise la selección e intente nuevamente.";
                return RedirigirOrigen(model.LeadId, model.Origen);
            }

            // The current user may be null at this point. That null check only runs after the
            // duplicate check and the lead lookup.
            var usuario = ObtenerUsuarioActual();
            var validacionSaaS = new SaaSLimiteService(_db)
                .PuedeUsarWhatsApp(
                    EmpresaIdActual,
                    usuario?.UsuarioId);

            if (!validacionSaaS.Permitido)
            {
                TempData["Error"] = validacionSaaS.Mensaje;
                return RedirigirOrigen(model.LeadId, model.Origen);
            }

            var empresaId = EmpresaIdActual;

            // A token that is already stored counts as done, so a repeated post lands with an
            // informational message rather than an error.
            var operacionYaRegistrada = _db.ActividadesLead
                .Any(a =>
                    a.EmpresaId == empresaId
                    && a.TokenOperacion == model.TokenOperacion);

            if (operacionYaRegistrada)
            {
                TempData["Mensaje"] =
                    "Este envío ya había sido registrado; no se creó una actividad duplicada.";
                return RedirigirOrigen(model.LeadId, model.Origen);
            }

            var lead = ObtenerLead(model.LeadId);
            if (lead == null)
                return HttpNotFound();

            if (usuario == null)
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);

            var plantilla = Plantillas.ObtenerValida(lead, model.PlantillaMensajeId);
            if (plantilla == null)
            {
                TempData["Error"] =
                    "La plantilla seleccionada no está disponible para este lead.";
                return RedirigirOrigen(model.LeadId, model.Origen);
            }

            var tipoActividadId = _db.TiposActividad
                .Where(t => t.Activo && t.Nombre == "WhatsApp enviado")
                .Select(t => (int?)t.TipoActividadId)
                .FirstOrDefault();

            if (!tipoActividadId.HasValue)
            {
                TempData["Error"] =
                    "No existe el tipo de actividad WhatsApp enviado.";
                return RedirigirOrigen(model.LeadId, model.Origen);
            }

            // The text stored is rendered at registration time from the current template and lead.
            var texto = _render.Renderizar(plantilla, lead, usuario);
            var ahora = DateTime.Now;
            var proximoSeguimiento = ahora.AddDays(1);

            _db.ActividadesLead.Add(new ActividadLead
            {
                EmpresaId = empresaId,
                LeadId = lead.LeadId,
                UsuarioId = usuario.UsuarioId,
                TipoActividadId = tipoActividadId.Value,
                FechaActividad = ahora,
                Resultado = "Mensaje enviado con plantilla",
                Comentario = Limitar(texto, 1000),
                ProximaAccion = "Realizar seguimiento",
                FechaProximaAccion = proximoSeguimiento,
                FechaCreacion = ahora,
                Activo = true,
                PlantillaMensajeId = plantilla.PlantillaMensajeId,
                Canal = "WhatsApp",
                MensajeEnviado = texto,
                TokenOperacion = model.TokenOperacion
            });

            // The manual path advances only Orden 1 to the first active Orden 2 state. It has no
            // name match and writes no state-change audit entry.
            if (lead.EstadoLead.Orden == 1)
            {
                var estadoContactado = _db.EstadosLead
                    .FirstOrDefault(e => e.Activo && e.Orden == 2);

                if (estadoContactado != null)
                {
                    lead.EstadoLeadId = estadoContactado.EstadoLeadId;
                    lead.EstadoLead = estadoContactado;
                }
            }

            lead.FechaUltimoContacto = ahora;
            lead.FechaProximoSeguimiento = proximoSeguimiento;
            lead.FechaModificacion = ahora;
            lead.UsuarioModificacionId = usuario.UsuarioId;

            AuditoriaSeguridadService.Registrar(
                _db,
                usuario.UsuarioId,
                "WhatsAppPlantillaEnviado",
                "Mensaje WhatsApp registrado para "
                + lead.NombreEmpresa
                + " con la plantilla "
                + plantilla.Nombre
                + ".",
                Request);

            try
            {
                _db.SaveChanges();
            }
            catch (DbUpdateException)
            {
                // There is no lock on this path. If a concurrent request saved the same token
                // first, the failure is reported as already registered, and any other cause is
                // rethrown.
                var yaRegistrado = _db.ActividadesLead.Any(a =>
                    a.EmpresaId == empresaId
                    && a.TokenOperacion == model.TokenOperacion);

                if (yaRegistrado)
                {
                    TempData["Mensaje"] =
                        "Este envío ya había sido registrado; no se creó una actividad duplicada.";
                    return RedirigirOrigen(model.LeadId, model.Origen);
                }

                throw;
            }

            TempData["Mensaje"] =
                "Mensaje enviado con plantilla registrado y seguimiento programado para mañana.";
            return RedirigirOrigen(model.LeadId, model.Origen);
        }

        /// <summary>
        /// Related data is loaded eagerly because later steps use it: EstadoLead for the state
        /// transition, and Producto and Campana for the Cloud confirmation model. SingleOrDefault
        /// throws if more than one row matches.
        /// </summary>
        private Lead ObtenerLead(int leadId)
        {
            var empresaId = EmpresaIdActual;

            return _db.Leads
                .Include(l => l.Producto)
                .Include(l => l.Campana)
                .Include(l => l.EstadoLead)
                .Include(l => l.Contactos)
                .SingleOrDefault(l =>
                    l.EmpresaId == empresaId &&
                    l.LeadId == leadId &&
                    l.Activo);
        }

        /// <summary>
        /// Matches the signed-in name against active users only and returns null if none matches.
        /// Every call queries again, so one action can run this lookup more than once.
        /// </summary>
        private Usuario ObtenerUsuarioActual()
        {
            return _db.Usuarios.SingleOrDefault(u =>
                u.UserName == User.Identity.Name && u.Activo);
        }

        /// <summary>
        /// Used by both the GET and the POST steps, so the values the user confirmed are rebuilt
        /// identically on submit. The normalized number is filled in even when it is invalid, and
        /// the caller decides based on NumeroValido.
        /// </summary>
        private ConfirmarCloudPlantillaViewModel CrearModeloCloud(
            Lead lead,
            PlantillaMensaje plantilla,
            Usuario usuario,
            string origen,
            Guid token)
        {
            var numeroOriginal =
                WhatsAppLinkService.ObtenerNumeroContacto(lead);

            var numeroValido =
                WhatsAppLinkService.TryNormalizarNumeroParaguay(
                    numeroOriginal,
                    out var numeroNormalizado);

            return new ConfirmarCloudPlantillaViewModel
            {
                LeadId = lead.LeadId,
                PlantillaMensajeId = plantilla.PlantillaMensajeId,
                LeadNombre = lead.NombreEmpresa,
                Producto = lead.Producto == null
                    ? string.Empty
                    : lead.Producto.Nombre,
                Campana = lead.Campana == null
                    ? "Sin campaña"
                    : lead.Campana.Nombre,
                NumeroOriginal = numeroOriginal,
                NumeroNormalizado = numeroNormalizado,
                NumeroValido = numeroValido,
                PlantillaNombre = plantilla.Nombre,
                Mensaje = _render.Renderizar(plantilla, lead, usuario),
                Origen = NormalizarOrigen(origen),
                TokenOperacion = token
            };
        }

        /// <summary>
        /// Saves right away, so it should only run while no other unsaved changes are pending on
        /// _db. In EnviarCloud it is called before the activity and lead updates are added.
        /// </summary>
        private void RegistrarErrorCloud(
            Usuario usuario,
            Lead lead,
            PlantillaMensaje plantilla,
            string detalle)
        {
            AuditoriaSeguridadService.Registrar(
                _db,
                usuario.UsuarioId,
                "WhatsAppCloudPlantillaError",
                "Error Cloud API para lead " + lead.NombreEmpresa
                + " con plantilla " + plantilla.Nombre
                + ". Detalle: " + Limitar(detalle, 600),
                Request);

            try
            {
                _db.SaveChanges();
            }
            catch (DbUpdateException)
            {
                // El error operativo principal ya se mostró en el panel.
                // No se interrumpe al usuario por una falla secundaria de auditoría.
            }
        }

        /// <summary>
        /// Only an origin of "Tareas" goes back to the task list. Any other value, including null,
        /// goes to the lead's Details page.
        /// </summary>
        private ActionResult RedirigirOrigen(int leadId, string origen)
        {
            if (NormalizarOrigen(origen) == "Tareas")
            {
                return RedirectToAction("Index", "Tareas");
            }

            return RedirectToAction("Details", "Leads", new { id = leadId });
        }

        /// <summary>
        /// For example, "tareas" becomes "Tareas", while null or "Leads" becomes "Lead".
        /// </summary>
        private static string NormalizarOrigen(string origen)
        {
            const string origenTareas = "Tareas";

            return string.Equals(
                origen,
                origenTareas,
                StringComparison.OrdinalIgnoreCase)
                ? origenTareas
                : "Lead";
        }

        /// <summary>
        /// Null or empty values come back unchanged. A 1200-character value with a maximum of 1000
        /// keeps its first 1000 UTF-16 characters, and shorter values are returned whole.
        /// </summary>
        private static string Limitar(
            string valor,
            int maximo)
        {
            if (string.IsNullOrEmpty(valor))
                return valor;

            return valor.Substring(
                0,
                Math.Min(valor.Length, maximo));
        }

        /// <summary>
        /// Releases the shared context along with the controller.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _db.Dispose();

            base.Dispose(disposing);
        }
    }
}
