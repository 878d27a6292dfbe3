/*
 * Runs an AI copilot for CRM leads and carries its suggestions through to the lead and,
 * optionally, to WhatsApp. Analizar builds a plain-text context from an active lead, asks an IA
 * service for an analysis, records an EjecucionIA and stores the result as a "Pendiente"
 * SugerenciaIA. That suggestion is then handled by Rechazar or Aplicar, by ConfirmarWhatsApp
 * (which only logs a confirmed message), or by the two-step PrepararCloud/EnviarCloud pair, which
 * shows a confirmation view with a fresh operation token and then sends the text through WhatsApp
 * Cloud API. Every query is scoped by EmpresaIdActual. Each controller instance owns its
 * CrmDbContext, while the static BloqueosCloud dictionary is shared by all instances in the
 * process.
 */
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    /// <summary>
    /// This permission sits on the class, so every action needs it; the two Cloud API actions carry
    /// further Permiso attributes on top of it.
    /// </summary>
    [Permiso("Leads.Editar")]
    public class CopilotoController : TenantControllerBase
    {
        /// <summary>
        /// Every entity is loaded and saved through this one context. That is why lead changes made
        /// by AplicarDatosSugeridos are persisted by the action's next SaveChanges. Dispose
        /// releases it.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();
        /// <summary>
        /// Used only by the Cloud API actions, to check configuration per company and to send the
        /// text.
        /// </summary>
        private readonly WhatsAppCloudApiService _whatsAppCloudApi = new WhatsAppCloudApiService();
        /// <summary>
        /// Holds one single-slot semaphore per "empresa:sugerencia:usuario" key, compared
        /// ordinally. Because it is static, it serializes concurrent EnviarCloud calls for the same
        /// key within this process only.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> BloqueosCloud = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);


        /// <summary>
        /// Runs one AI analysis for an active lead of the current company and saves it as a pending
        /// suggestion. The lead itself is not modified here.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Analizar(int leadId)
        {
            int empresaId = EmpresaIdActual;
            // Producto, EstadoLead and the activities with their types are eager-loaded because
            // ConstruirContexto reads all of them. The EmpresaId filter makes a lead id from
            // another tenant end in 404.
            var lead = _db.Leads.Include(l => l.Producto).Include(l => l.EstadoLead)
                .Include(l => l.Actividades.Select(a => a.TipoActividad))
                .SingleOrDefault(l => l.EmpresaId == empresaId && l.LeadId == leadId && l.Activo);
            if (lead == null) return HttpNotFound();
            var usuarioId = ObtenerUsuarioId();
            // The plan-level AI limit is checked before any integration lookup. On refusal the
            // user is sent back to the lead details with the service's message.
            var limite = new SaaSLimiteService(_db).PuedeUsarIA(empresaId, usuarioId);
            if (!limite.Permitido)
            {
                TempData["Error"] = limite.Mensaje;
                return RedirectToAction("Details", "Leads", new { id = leadId });
            }
            var servicioIntegraciones = new EmpresaIntegracionService(_db, new SecretEncryptionService());
            var integracion = servicioIntegraciones.ObtenerIA(empresaId);
            var config = integracion?.Configuracion;
            IServicioIA servicio;
            // Falls back to the manual service when there is no integration, it is disabled, or
            // its Modo is exactly "Manual".
            if (config == null || !config.Habilitado || config.Modo == "Manual")
            {
                servicio = new ServicioManualIA("La asistencia de IA está en modo manual. Puede continuar gestionando el lead normalmente.");
            }
            else
            {
                // Control simple y sin guardar la respuesta completa de IA. La auditoría conserva únicamente un resumen técnico.
                var inicioDia = DateTime.Today;
                int consultasHoy = _db.EjecucionesIA.Count(e => e.EmpresaId == empresaId && e.TipoOperacion == "AnalisisLead" && e.FechaCreacion >= inicioDia);
                servicio = consultasHoy >= config.MaxSolicitudesDiarias
                    ? new ServicioManualIA("Se alcanzó el límite diario configurado. Continúe de forma manual.")
                    : FabricaServicioIA.Crear(config, integracion.ApiKey);
            }
            // The result is consumed the same way whether the service is manual or a real
            // provider.
            var resultado = await servicio.AnalizarLeadAsync(ConstruirContexto(lead));
            // An execution row is written for both success and failure. Proveedor and Modelo stay
            // null without a configuration, and Error holds the message, cut to 500 characters,
            // only on failure.
            var ejecucion = new EjecucionIA
            {
                EmpresaId = empresaId,
                TipoOperacion = "AnalisisLead",
                EntidadTipo = "Lead",
                EntidadId = lead.LeadId,
                Proveedor = config == null ? null : config.Proveedor,
                Modelo = config == null ? null : config.Modelo,
                Estado = resultado.Estado,
                DuracionMs = resultado.DuracionMs,
                TokensEntrada = resultado.TokensEntrada,
                TokensSalida = resultado.TokensSalida,
                Error = resultado.Exito ? null : Limitar(resultado.Mensaje, 500),
                FechaCreacion = DateTime.Now,
                UsuarioId = usuarioId
            };
            _db.EjecucionesIA.Add(ejecucion);
            AuditoriaSeguridadService.Registrar(_db, usuarioId, "IAAnalisisLead", "Análisis IA ejecutado para el lead " + lead.NombreEmpresa + ". Estado: " + resultado.Estado + ".", Request);
            // Saving the execution and the audit entry before the success check keeps failed
            // attempts in the quota count. It also fills ejecucion.EjecucionIAId, which the
            // suggestion below links to.
            _db.SaveChanges();
            if (!resultado.Exito)
            {
                TempData["Error"] = resultado.Mensaje;
                return RedirectToAction("Details", "Leads", new { id = lead.LeadId });
            }
            // Only the exact, case-sensitive values "A", "B" or "C" are kept. Anything else, for
            // example "a" or null, falls back to the lead's current priority.
            string prioridadSugerida = new[] { "A", "B", "C" }.Contains(resultado.PrioridadSugerida) ? resultado.PrioridadSugerida : lead.Prioridad;
            // Text fields are trimmed to column-sized limits with Limitar, except MensajeSugerido,
            // which is stored as returned.
            _db.SugerenciasIA.Add(new SugerenciaIA
            {
                EmpresaId = empresaId,
                LeadId = lead.LeadId,
                EjecucionIAId = ejecucion.EjecucionIAId,
                Resumen = Limitar(resultado.Resumen, 2000),
                PrioridadSugerida = prioridadSugerida,
                ProximaAccion = Limitar(resultado.ProximaAccion, 500),
                FechaProximaAccion = resultado.FechaProximaAccion,
                MensajeSugerido = resultado.MensajeWhatsApp,
                Explicacion = Limitar(resultado.Explicacion, 1000),
                Confianza = resultado.Confianza,
                Estado = "Pendiente",
                FechaCreacion = DateTime.Now,
                UsuarioCreacionId = usuarioId
            });
            _db.SaveChanges();
            TempData["Mensaje"] = "El copiloto generó una sugerencia. Revísela antes de aplicarla.";
            return RedirectToAction("Details", "Leads", new { id = lead.LeadId });
        }
        /// <summary>
        /// Applies a pending suggestion's priority and follow-up date to the lead, logs an internal
        /// note when it can and marks the suggestion "Aprobada". Nothing is sent.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Aplicar(long id)
        {
            int empresaId = EmpresaIdActual;
            // Both the suggestion's and the lead's EmpresaId must match the current company.
            var sugerencia = _db.SugerenciasIA.Include(s => s.Lead)
                .SingleOrDefault(s => s.EmpresaId == empresaId && s.SugerenciaIAId == id && s.Lead.EmpresaId == empresaId);
            if (sugerencia == null || !sugerencia.Lead.Activo) return HttpNotFound();
            // Only "Pendiente" suggestions may be applied, so a second Aplicar, or one after
            // Rechazar, is refused.
            if (sugerencia.Estado != "Pendiente")
            {
                TempData["Error"] = "La sugerencia ya fue procesada.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }
            // Changes the tracked lead in memory; they are committed by the SaveChanges below.
            AplicarDatosSugeridos(sugerencia);
            int? usuarioId = ObtenerUsuarioId();
            // Registra una actividad interna en lugar de simular un envío.
            int? tipoInternaId = _db.TiposActividad.Where(t => t.Activo && t.Nombre == "Nota interna").Select(t => (int?)t.TipoActividadId).FirstOrDefault();
            if (usuarioId.HasValue && tipoInternaId.HasValue)
            {
                _db.ActividadesLead.Add(new ActividadLead
                {
                    EmpresaId = empresaId,
                    LeadId = sugerencia.LeadId,
                    UsuarioId = usuarioId.Value,
                    TipoActividadId = tipoInternaId.Value,
                    FechaActividad = DateTime.Now,
                    Resultado = "Sugerencia de IA aprobada",
                    Comentario = Limitar("Sugerencia aprobada por el usuario: " + sugerencia.ProximaAccion, 1000),
                    ProximaAccion = Limitar(sugerencia.ProximaAccion, 250),
                    FechaProximaAccion = sugerencia.FechaProximaAccion,
                    FechaCreacion = DateTime.Now,
                    Activo = true
                });
            }
            sugerencia.Estado = "Aprobada";
            sugerencia.Aplicada = true;
            sugerencia.FechaDecision = DateTime.Now;
            // This may be null when no active user matches the login name.
            sugerencia.UsuarioDecisionId = usuarioId;
            AuditoriaSeguridadService.Registrar(_db, usuarioId, "IASugerenciaAplicada", "Sugerencia IA aplicada al lead " + sugerencia.Lead.NombreEmpresa + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Sugerencia aplicada. El mensaje continúa como borrador y no fue enviado.";
            return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
        }

        /// <summary>
        /// Records in the lead timeline that the user confirmed a WhatsApp message for this
        /// suggestion, without calling any messaging API.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ConfirmarWhatsApp(long id, string mensajeConfirmado)
        {
            int empresaId = EmpresaIdActual;
            var usuarioId = ObtenerUsuarioId();

            var sugerencia = _db.SugerenciasIA.Include(s => s.Lead)
                .SingleOrDefault(s => s.EmpresaId == empresaId && s.SugerenciaIAId == id && s.Lead.EmpresaId == empresaId);

            if (sugerencia == null || !sugerencia.Lead.Activo) return HttpNotFound();

            // The WhatsApp plan limit applies even though nothing is sent from here.
            var limiteWhatsApp = new SaaSLimiteService(_db).PuedeUsarWhatsApp(empresaId, usuarioId);
            if (!limiteWhatsApp.Permitido)
            {
                TempData["Error"] = limiteWhatsApp.Mensaje;
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }

            // A blank confirmed text falls back to the stored suggestion; otherwise the posted
            // text is trimmed.
            string texto = string.IsNullOrWhiteSpace(mensajeConfirmado) ? sugerencia.MensajeSugerido : mensajeConfirmado.Trim();
            // A rejected suggestion cannot be confirmed, but an already approved one can, unlike
            // in Aplicar.
            if (sugerencia.Estado == "Rechazada" || string.IsNullOrWhiteSpace(texto))
            {
                TempData["Error"] = "La sugerencia no contiene un mensaje disponible para confirmar.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }
            // The 3000-character limit is checked after trimming.
            if (texto.Length > 3000)
            {
                TempData["Error"] = "El mensaje supera el máximo de 3000 caracteres.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }

            // Picks the most recently changed active principal contact, using FechaCreacion when
            // FechaModificacion is null.
            var contacto = _db.ContactosLead
                .Where(c => c.EmpresaId == empresaId && c.LeadId == sugerencia.LeadId && c.Activo && c.EsPrincipal)
                .OrderByDescending(c => c.FechaModificacion ?? c.FechaCreacion)
                .FirstOrDefault();
            // The number is the first non-blank of contact WhatsApp, contact Telefono, lead
            // WhatsApp and lead Telefono.
            var numeroContacto = contacto == null ? null : PrimerValorDisponible(contacto.WhatsApp, contacto.Telefono);
            var numero = PrimerValorDisponible(numeroContacto, sugerencia.Lead.WhatsApp, sugerencia.Lead.Telefono);
            // The contact's name is used only when the number came from the contact. Example: a
            // principal contact with no numbers gives the lead's number and NombreEmpresa.
            var destinatario = !string.IsNullOrWhiteSpace(numeroContacto) ? contacto.Nombre : sugerencia.Lead.NombreEmpresa;

            if (string.IsNullOrWhiteSpace(numero))
            {
                TempData["Error"] = "El lead no tiene un número disponible para confirmar el envío de WhatsApp.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }

            int? tipoWhatsAppId = _db.TiposActividad
                .Where(t => t.Activo && t.Nombre == "WhatsApp enviado")
                .Select(t => (int?)t.TipoActividadId)
                .FirstOrDefault();

            // Both values are required because the activity row needs a user and a type.
            if (!usuarioId.HasValue || !tipoWhatsAppId.HasValue)
            {
                TempData["Error"] = "No fue posible identificar el usuario o el tipo de actividad WhatsApp enviado.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }

            // Protege contra doble clic: el marcador único no depende del texto, por si el usuario editó el mensaje.
            string marcador = "Sugerencia IA #" + sugerencia.SugerenciaIAId;
            // The check finds an earlier WhatsApp activity by the marker that opens its comment, not
            // by the message, so a confirmation with edited text is still seen as a repeat.
            bool yaRegistrado = _db.ActividadesLead.Any(a =>
                a.EmpresaId == empresaId && a.LeadId == sugerencia.LeadId && a.Activo &&
                a.TipoActividadId == tipoWhatsAppId.Value && a.Comentario.StartsWith(marcador + " |"));
            if (yaRegistrado)
            {
                TempData["Mensaje"] = "El envío de este borrador ya estaba registrado en la línea de tiempo.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }

            var ahora = DateTime.Now;
            // Stores the confirmed, possibly edited, text so that the suggestion matches what was
            // logged.
            sugerencia.MensajeSugerido = texto;
            // This runs again even for an already approved suggestion, so the lead's priority and
            // follow-up date are re-applied from it.
            AplicarDatosSugeridos(sugerencia);
            sugerencia.Aplicada = true;
            sugerencia.Lead.FechaUltimoContacto = ahora;
            sugerencia.Lead.FechaModificacion = ahora;

            // Only the first decision is recorded; an earlier approval keeps its date and user.
            if (sugerencia.Estado == "Pendiente")
            {
                sugerencia.Estado = "Aprobada";
                sugerencia.FechaDecision = ahora;
                sugerencia.UsuarioDecisionId = usuarioId;
            }

            _db.ActividadesLead.Add(new ActividadLead
            {
                EmpresaId = empresaId,
                LeadId = sugerencia.LeadId,
                UsuarioId = usuarioId.Value,
                TipoActividadId = tipoWhatsAppId.Value,
                FechaActividad = ahora,
                Resultado = "Envío confirmado por el usuario",
                Comentario = Limitar(marcador + " | Destinatario: " + destinatario + " (" + numero + ") | Mensaje: " + texto, 1000),
                ProximaAccion = Limitar(sugerencia.ProximaAccion, 250),
                FechaProximaAccion = sugerencia.FechaProximaAccion,
                FechaCreacion = ahora,
                Activo = true
            });

            _db.SaveChanges();
            TempData["Mensaje"] = "WhatsApp confirmado y actividad registrada automáticamente.";
            return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
        }

        /// <summary>
        /// First step of a Cloud API send: it validates and renders ConfirmarCloud with a new Guid
        /// token. Nothing is saved or sent here.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("ConversacionAsistida.EnviarCloudApi")]
        [Permiso("Leads.Contactar")]
        public ActionResult PrepararCloud(long id, string mensaje)
        {
            int empresaId = EmpresaIdActual;
            var sugerencia = ObtenerSugerenciaParaEnvio(empresaId, id);
            if (sugerencia == null) return HttpNotFound();
            // A suggestion already sent is reported as information, not as an error.
            if (sugerencia.EnviadaPorCloudApi)
            {
                TempData["Mensaje"] = "La sugerencia ya fue enviada por Cloud API.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }

            var usuarioId = ObtenerUsuarioId();
            var limiteWhatsApp = new SaaSLimiteService(_db).PuedeUsarWhatsApp(empresaId, usuarioId);
            if (!limiteWhatsApp.Permitido)
            {
                TempData["Error"] = limiteWhatsApp.Mensaje;
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }
            // Configuration is checked here and checked again in EnviarCloud, since it may change
            // between the two requests.
            if (!_whatsAppCloudApi.IsConfigured(empresaId))
            {
                TempData["Error"] = "La empresa actual todavía no tiene WhatsApp Cloud API configurado.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }
            // As in ConfirmarWhatsApp, a blank posted text falls back to the stored suggestion.
            string textoParaEnviar = string.IsNullOrWhiteSpace(mensaje) ? sugerencia.MensajeSugerido : mensaje.Trim();
            if (string.IsNullOrWhiteSpace(textoParaEnviar))
            {
                TempData["Error"] = "No hay mensaje para enviar. Genere una sugerencia o escriba un mensaje antes de continuar.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }
            if (textoParaEnviar.Length > 3000)
            {
                TempData["Error"] = "El mensaje no puede superar 3000 caracteres.";
                return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
            }

            // Each preparation gets a new token, so the token only guards repeated posts of the
            // same confirmation form. The two-minute check in EnviarCloud covers forms prepared
            // separately.
            var modelo = CrearModeloCloud(sugerencia, textoParaEnviar, Guid.NewGuid());

            return View("ConfirmarCloud", modelo);
        }

        /// <summary>
        /// Second step: revalidates everything, sends the text through Cloud API and records the
        /// send. From the posted model only SugerenciaIAId, LeadId, Mensaje and TokenOperacion are
        /// used; the number and names are rebuilt on the server.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("ConversacionAsistida.EnviarCloudApi")]
        [Permiso("Leads.Contactar")]
        public async Task<ActionResult> EnviarCloud(ConfirmarCloudSugerenciaViewModel model)
        {
            int empresaId = EmpresaIdActual;
            var sugerencia = ObtenerSugerenciaParaEnvio(empresaId, model.SugerenciaIAId);
            // A LeadId that does not match the stored suggestion is treated as not found.
            if (sugerencia == null || sugerencia.LeadId != model.LeadId) return HttpNotFound();

            var usuario = _db.Usuarios.SingleOrDefault(u => u.Activo && u.UserName == User.Identity.Name);
            // Unlike the other actions, this one requires a resolved user and answers 401
            // otherwise.
            if (usuario == null) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);

            var limiteWhatsApp = new SaaSLimiteService(_db).PuedeUsarWhatsApp(empresaId, usuario.UsuarioId);
            if (!limiteWhatsApp.Permitido) ModelState.AddModelError("", limiteWhatsApp.Mensaje);

            var empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == empresaId);
            if (empresa == null || !empresa.EstaOperativa) ModelState.AddModelError("", "La empresa activa no está operativa.");
            if (!_whatsAppCloudApi.IsConfigured(empresaId)) ModelState.AddModelError("", "La empresa actual todavía no tiene WhatsApp Cloud API configurado.");
            // Guid.Empty means no token was posted with the form.
            if (model.TokenOperacion == Guid.Empty) ModelState.AddModelError("", "La confirmación no es válida. Recargue la pantalla.");

            // Here a blank text becomes null and is rejected; there is no fallback to
            // MensajeSugerido as in PrepararCloud.
            string mensaje = string.IsNullOrWhiteSpace(model.Mensaje) ? null : model.Mensaje.Trim();
            if (string.IsNullOrWhiteSpace(mensaje)) ModelState.AddModelError("Mensaje", "No hay mensaje para enviar. Genere una sugerencia o escriba un mensaje antes de continuar.");
            else if (mensaje.Length > 3000) ModelState.AddModelError("Mensaje", "El mensaje no puede superar 3000 caracteres.");

            // The model is built even with a null text so the confirmation view can always be
            // shown again.
            var modeloServidor = CrearModeloCloud(sugerencia, mensaje, model.TokenOperacion);
            if (!modeloServidor.NumeroValido) ModelState.AddModelError("", "El lead no tiene un número válido para Paraguay.");
            // This first duplicate check runs without the lock and returns at once, ahead of the
            // other validation errors.
            if (sugerencia.EnviadaPorCloudApi || _db.ActividadesLead.Any(a => a.EmpresaId == empresaId && a.TokenOperacion == model.TokenOperacion))
            {
                ModelState.AddModelError("", "Este envío ya fue procesado anteriormente.");
                return View("ConfirmarCloud", modeloServidor);
            }
            if (!ModelState.IsValid) return View("ConfirmarCloud", modeloServidor);

            // La integración externa no debe ejecutarse dentro de una transacción SQL mantenida abierta.
            // Un único bloqueo por (Empresa, Sugerencia, Usuario) evita carreras del mismo registro; no es
            // un candado global para otros leads ni tenants. El token único de idempotencia sigue siendo
            // la protección final aun fuera del proceso actual.
            var llaveEnvio = empresaId + ":" + sugerencia.SugerenciaIAId + ":" + usuario.UsuarioId;
            // GetOrAdd returns the single stored semaphore for the key even if two requests race
            // to create it.
            var bloqueo = BloqueosCloud.GetOrAdd(llaveEnvio, _ => new SemaphoreSlim(1, 1));
            // The wait has no timeout, so a second request for the same key waits until the first
            // one leaves the finally block.
            await bloqueo.WaitAsync();
            try
            {
            // Segunda comprobación bajo el bloqueo: evita que un doble clic o una pestaña duplicada reintente el mismo registro.
            _db.Entry(sugerencia).Reload();
            // The suggestion is reloaded from the database just before this check, so the second
            // waiter sees EnviadaPorCloudApi already set by the first.
            if (sugerencia.EnviadaPorCloudApi || _db.ActividadesLead.Any(a => a.EmpresaId == empresaId && a.TokenOperacion == model.TokenOperacion))
            {
                ModelState.AddModelError("", "Este envío ya fue procesado anteriormente.");
                return View("ConfirmarCloud", modeloServidor);
            }

            var ahora = DateTime.Now;
            // Example: the same user sends the same text to the same lead at 10:00:30; a repeat at
            // 10:02:00 is blocked, while one at 10:03:00 is allowed.
            var ventanaIdentica = ahora.AddMinutes(-2);
            // Defensa secundaria contra envíos accidentalmente duplicados con distinto token (por ejemplo,
            // varias pestañas). Otro día o mensaje ya editado sí puede repetirse de forma legítima.
            if (_db.ActividadesLead.Any(a => a.EmpresaId == empresaId && a.LeadId == sugerencia.LeadId && a.UsuarioId == usuario.UsuarioId && a.Activo && a.Canal == "WhatsApp Cloud API" && a.MensajeEnviado == mensaje && a.FechaActividad >= ventanaIdentica))
            {
                ModelState.AddModelError("", "Ya existe un envío idéntico registrado durante los últimos 2 minutos.");
                return View("ConfirmarCloud", modeloServidor);
            }

            string respuesta;
            try
            {
                // This external call runs while the lock is held but outside any database
                // transaction.
                respuesta = await _whatsAppCloudApi.SendTextMessageAsync(empresaId, modeloServidor.NumeroNormalizado, mensaje);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is HttpRequestException || ex is TaskCanceledException)
            {
                // A timeout gets a fixed message; other handled failures show the exception's own
                // message.
                string mensajeError = ex is TaskCanceledException
                    ? "La solicitud a Meta superó el tiempo máximo de espera."
                    : ex.Message;
                ModelState.AddModelError("", mensajeError);
                // Only the audit entry is saved on failure. The suggestion stays unsent and no
                // activity holds the token, so the same form can be submitted again.
                AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "ConversacionAsistidaCloudError", "Error de envío Cloud API para el lead " + sugerencia.Lead.NombreEmpresa + "; no se registraron secretos.", Request);
                _db.SaveChanges();
                return View("ConfirmarCloud", modeloServidor);
            }

            string messageId = WhatsAppCloudApiService.ExtraerMessageId(respuesta);
            // A response without a message id is treated as a rejection, and the view shows a
            // diagnostic built from the raw response.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                ModelState.AddModelError("", WhatsAppCloudApiService.CrearDiagnosticoError(respuesta));
                AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "ConversacionAsistidaCloudRechazado", "Meta no confirmó el envío Cloud API para el lead " + sugerencia.Lead.NombreEmpresa + ".", Request);
                _db.SaveChanges();
                return View("ConfirmarCloud", modeloServidor);
            }

            var tipoWhatsAppId = _db.TiposActividad
                .Where(t => t.Activo && t.Nombre == "WhatsApp enviado")
                .Select(t => (int?)t.TipoActividadId)
                .FirstOrDefault();
            // At this point Meta has accepted the message but nothing marks the suggestion as
            // sent, which is why the text tells the user not to retry.
            if (!tipoWhatsAppId.HasValue)
            {
                ModelState.AddModelError("", "Meta aceptó el mensaje, pero no existe el tipo de actividad WhatsApp enviado. No reintente el envío.");
                return View("ConfirmarCloud", modeloServidor);
            }

            var ultimaFecha = DateTime.Now;
            // The follow-up date is always exactly one day after the send.
            var proximaFecha = ultimaFecha.AddDays(1);
            // This activity carries the Canal, MensajeEnviado and TokenOperacion values that the
            // duplicate checks above query.
            _db.ActividadesLead.Add(new ActividadLead
            {
                EmpresaId = empresaId,
                LeadId = sugerencia.LeadId,
                UsuarioId = usuario.UsuarioId,
                TipoActividadId = tipoWhatsAppId.Value,
                FechaActividad = ultimaFecha,
                Resultado = "Mensaje enviado por WhatsApp Cloud API desde Conversación Asistida",
                Comentario = Limitar("Sugerencia IA #" + sugerencia.SugerenciaIAId + " | Meta message id: " + messageId, 1000),
                ProximaAccion = "Realizar seguimiento",
                FechaProximaAccion = proximaFecha,
                FechaCreacion = ultimaFecha,
                Activo = true,
                Canal = "WhatsApp Cloud API",
                MensajeEnviado = mensaje,
                TokenOperacion = model.TokenOperacion,
                MetaMessageId = Limitar(messageId, 250)
            });
            // A lead in the first state (Orden 1 or named "Nuevo") moves to the first active state
            // with Orden 2 or named "Contactado". Leads in any other state keep theirs.
            if (sugerencia.Lead.EstadoLead != null && (sugerencia.Lead.EstadoLead.Orden == 1 || sugerencia.Lead.EstadoLead.Nombre == "Nuevo"))
            {
                var estadoContactado = _db.EstadosLead.FirstOrDefault(e => e.Activo && (e.Orden == 2 || e.Nombre == "Contactado"));
                if (estadoContactado != null) sugerencia.Lead.EstadoLeadId = estadoContactado.EstadoLeadId;
            }
            sugerencia.Lead.FechaUltimoContacto = ultimaFecha;
            sugerencia.Lead.FechaProximoSeguimiento = proximaFecha;
            sugerencia.Lead.FechaModificacion = ultimaFecha;
            sugerencia.Lead.UsuarioModificacionId = usuario.UsuarioId;
            sugerencia.MensajeSugerido = mensaje;
            sugerencia.Estado = "Aprobada";
            sugerencia.Aplicada = true;
            sugerencia.EnviadaPorCloudApi = true;
            sugerencia.FechaEnvio = ultimaFecha;
            sugerencia.MetaMessageId = Limitar(messageId, 250);
            sugerencia.UsuarioEnvioId = usuario.UsuarioId;
            // A decision already made by Aplicar or ConfirmarWhatsApp keeps its original date and
            // user.
            sugerencia.FechaDecision = sugerencia.FechaDecision ?? ultimaFecha;
            sugerencia.UsuarioDecisionId = sugerencia.UsuarioDecisionId ?? usuario.UsuarioId;
            AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "ConversacionAsistidaCloudEnviado", "Mensaje Cloud API enviado desde Conversación Asistida al lead " + sugerencia.Lead.NombreEmpresa + ".", Request);
            try
            {
                // One SaveChanges commits the activity, the lead, the suggestion and the audit
                // entry together.
                _db.SaveChanges();
            }
            catch (System.Data.Entity.Infrastructure.DbUpdateException)
            {
                // Reached only after Meta accepted the message, so the user is told not to resend.
                ModelState.AddModelError("", "Meta aceptó el mensaje, pero el CRM no pudo guardar la trazabilidad. No reintente el envío y contacte al administrador.");
                return View("ConfirmarCloud", modeloServidor);
            }
            // On success the view is rendered directly, showing the Meta message id.
            modeloServidor.EnvioExitoso = true;
            modeloServidor.MetaMessageId = messageId;
            TempData["Mensaje"] = "Mensaje enviado por Cloud API y seguimiento programado para mañana.";
            return View("ConfirmarCloud", modeloServidor);
            }
            finally
            {
                // Runs on every return inside the try, including the early duplicate and error
                // returns.
                bloqueo.Release();
            }
        }
        /// <summary>
        /// Marks a pending suggestion as "Rechazada". The lead is never changed.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Rechazar(long id)
        {
            int empresaId = EmpresaIdActual;
            // Only the suggestion's EmpresaId is checked, and the lead is not loaded, so the audit
            // text uses LeadId instead of a name.
            var sugerencia = _db.SugerenciasIA.FirstOrDefault(s => s.EmpresaId == empresaId && s.SugerenciaIAId == id);
            if (sugerencia == null) return HttpNotFound();
            // For a suggestion that is not pending, nothing is saved, yet the same confirmation
            // message is shown.
            if (sugerencia.Estado == "Pendiente")
            {
                sugerencia.Estado = "Rechazada";
                sugerencia.FechaDecision = DateTime.Now;
                sugerencia.UsuarioDecisionId = ObtenerUsuarioId();
                AuditoriaSeguridadService.Registrar(_db, sugerencia.UsuarioDecisionId, "IASugerenciaRechazada", "Sugerencia IA rechazada para el lead " + sugerencia.LeadId + ".", Request);
                _db.SaveChanges();
            }
            TempData["Mensaje"] = "Sugerencia rechazada sin modificar el lead.";
            return RedirectToAction("Details", "Leads", new { id = sugerencia.LeadId });
        }

        /// <summary>
        /// Returns null for another tenant's suggestion or an inactive lead. It loads the lead's
        /// state and contacts for the Cloud API flow and CrearModeloCloud.
        /// </summary>
        private SugerenciaIA ObtenerSugerenciaParaEnvio(int empresaId, long id)
        {
            return _db.SugerenciasIA
                .Include(s => s.Lead.EstadoLead)
                .Include(s => s.Lead.Contactos)
                .SingleOrDefault(s => s.EmpresaId == empresaId && s.SugerenciaIAId == id && s.Lead.EmpresaId == empresaId && s.Lead.Activo);
        }

        /// <summary>
        /// Builds the confirmation model from server data. The contact number comes from
        /// WhatsAppLinkService, and NumeroValido is false when Paraguay normalization fails.
        /// </summary>
        private ConfirmarCloudSugerenciaViewModel CrearModeloCloud(SugerenciaIA sugerencia, string mensaje, Guid token)
        {
            var empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == sugerencia.EmpresaId);
            string original = WhatsAppLinkService.ObtenerNumeroContacto(sugerencia.Lead);
            string normalizado;
            bool valido = WhatsAppLinkService.TryNormalizarNumeroParaguay(original, out normalizado);

            return new ConfirmarCloudSugerenciaViewModel
            {
                SugerenciaIAId = sugerencia.SugerenciaIAId,
                LeadId = sugerencia.LeadId,
                LeadNombre = sugerencia.Lead.NombreEmpresa,
                EmpresaNombre = empresa == null ? string.Empty : empresa.NombreComercial,
                NumeroOriginal = original,
                NumeroNormalizado = normalizado,
                NumeroValido = valido,
                Mensaje = mensaje,
                TokenOperacion = token
            };
        }
        /// <summary>
        /// Requires sugerencia.Lead to be loaded. It only changes the tracked lead; the caller
        /// saves.
        /// </summary>
        private static void AplicarDatosSugeridos(SugerenciaIA sugerencia)
        {
            // Solo se actualiza con valores validados; los campos inválidos permanecen sin cambios.
            if (new[] { "A", "B", "C" }.Contains(sugerencia.PrioridadSugerida))
            {
                sugerencia.Lead.Prioridad = sugerencia.PrioridadSugerida;
            }
            // A follow-up date in the past or exactly now is ignored, so the lead's current date
            // stays.
            if (sugerencia.FechaProximaAccion.HasValue && sugerencia.FechaProximaAccion.Value > DateTime.Now)
            {
                sugerencia.Lead.FechaProximoSeguimiento = sugerencia.FechaProximaAccion;
            }
            // The modification date is updated even when neither field changed.
            sugerencia.Lead.FechaModificacion = DateTime.Now;
        }
        /// <summary>
        /// Builds the prompt as one labelled line per fact. Observations are cut to 700 characters,
        /// each activity result to 200 and each comment to 500, and only the 10 newest active
        /// activities of the same company are listed. Text is cut first and then flattened by
        /// LimpiarLinea.
        /// </summary>
        private static string ConstruirContexto(Lead lead)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Fecha actual: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("Empresa: " + LimpiarLinea(lead.NombreEmpresa));
            sb.AppendLine("Producto: " + LimpiarLinea(lead.Producto == null ? null : lead.Producto.Nombre));
            sb.AppendLine("Estado: " + LimpiarLinea(lead.EstadoLead == null ? null : lead.EstadoLead.Nombre));
            sb.AppendLine("Prioridad actual: " + LimpiarLinea(lead.Prioridad));
            sb.AppendLine("Rubro: " + LimpiarLinea(lead.Rubro));
            sb.AppendLine("Ciudad: " + LimpiarLinea(lead.Ciudad));
            sb.AppendLine("Fuente: " + LimpiarLinea(lead.Fuente));
            sb.AppendLine("Último contacto: " + (lead.FechaUltimoContacto.HasValue ? lead.FechaUltimoContacto.Value.ToString("yyyy-MM-dd HH:mm") : "sin registro"));
            sb.AppendLine("Próximo seguimiento actual: " + (lead.FechaProximoSeguimiento.HasValue ? lead.FechaProximoSeguimiento.Value.ToString("yyyy-MM-dd HH:mm") : "sin fecha"));
            sb.AppendLine("Observaciones: " + LimpiarLinea(Limitar(lead.Observaciones, 700)));
            sb.AppendLine("Actividades recientes:");
            foreach (var actividad in lead.Actividades.Where(a => a.EmpresaId == lead.EmpresaId && a.Activo).OrderByDescending(a => a.FechaActividad).Take(10))
            {
                sb.AppendLine("- " + actividad.FechaActividad.ToString("yyyy-MM-dd HH:mm") + " | " + LimpiarLinea(actividad.TipoActividad == null ? null : actividad.TipoActividad.Nombre)
                    + " | Resultado: " + LimpiarLinea(Limitar(actividad.Resultado, 200))
                    + " | Comentario: " + LimpiarLinea(Limitar(actividad.Comentario, 500)));
            }
            // Phones, emails and contact names are never added to this text, and this closing line
            // tells the model so.
            sb.AppendLine("No se incluyen teléfonos, emails ni nombres de contactos. Devuelve una recomendación basada únicamente en estos datos.");
            return sb.ToString();
        }
        /// <summary>
        /// Returns null when no active user has the current login name.
        /// </summary>
        private int? ObtenerUsuarioId()
        {
            return _db.Usuarios.Where(u => u.UserName == User.Identity.Name && u.Activo).Select(u => (int?)u.UsuarioId).FirstOrDefault();
        }
        /// <summary>
        /// Blank values become "sin dato", and carriage returns and line feeds become spaces so a
        /// value cannot break the line-per-field layout.
        /// </summary>
        private static string LimpiarLinea(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? "sin dato" : valor.Replace("\r", " ").Replace("\n", " ").Trim();
        }
        /// <summary>
        /// Returns the first non-blank argument, or null when all are blank.
        /// </summary>
        private static string PrimerValorDisponible(params string[] valores)
        {
            return valores.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }
        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the result keeps at most maximo
        /// UTF-16 characters; for example ("abcdef", 3) gives "abc".
        /// </summary>
        private static string Limitar(string valor, int maximo)
        {
            return string.IsNullOrEmpty(valor) ? valor : valor.Substring(0, Math.Min(valor.Length, maximo));
        }

        /// <summary>
        /// Disposes only the per-instance context; the static semaphores are left alone.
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
