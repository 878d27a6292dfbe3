/*
 * Serves the current tenant's company settings screens: general parameters, the WhatsApp Cloud API
 * integration and the AI provider integration (Gemini or OpenAI). GET actions build view models
 * through the Cargar* helpers, which read values through the parameter and integration services.
 * POST actions first collect validation errors (plan limits, permission to touch secrets,
 * confirmation before deleting a secret) and redisplay the form if any exist. Otherwise they write
 * each value through the services, record an audit entry, call SaveChanges once and redirect to
 * the GET. The test actions make a live call, store its outcome on the integration row and
 * redirect the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;
using System.Data.Entity;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    /// <summary>
    /// EmpresaIdActual, which every action uses to scope reads and writes to the active company, is
    /// inherited from TenantControllerBase.
    /// </summary>
    public class EmpresaConfiguracionController : TenantControllerBase
    {
        /// <summary>
        /// One context serves the whole request and is released in Dispose; all services below are
        /// handed this same instance.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();
        /// <summary>
        /// Each access builds a new SecretEncryptionService, so no encryption state is kept between
        /// calls.
        /// </summary>
        private SecretEncryptionService Cifrado { get { return new SecretEncryptionService(); } }
        /// <summary>
        /// A fresh service is created on every access, but each one wraps the shared _db, so rows
        /// it reads or changes belong to the same context that the action's SaveChanges commits.
        /// </summary>
        private EmpresaIntegracionService ServicioIntegraciones { get { return new EmpresaIntegracionService(_db, Cifrado); } }
        /// <summary>
        /// Like ServicioIntegraciones, this is rebuilt on every access around the shared context
        /// and a new encryption service.
        /// </summary>
        private EmpresaParametroService Parametros { get { return new EmpresaParametroService(_db, Cifrado); } }

        /// <summary>
        /// Dashboard listing the company, its active parameters sorted by group then key, and its
        /// integrations sorted by type with the principal row first.
        /// </summary>
        [Permiso("EmpresaParametros.Ver")]
        public ActionResult Index()
        {
            var empresaId = EmpresaIdActual;
            var empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == empresaId);
            if (empresa == null)
                return HttpNotFound();

            // ToList runs the query before the projection below, because the projection calls
            // EstadoIntegracion, a C# method that LINQ to Entities cannot translate to SQL.
            var integraciones = _db.EmpresaIntegraciones
                .Where(i => i.EmpresaId == empresaId)
                .OrderBy(i => i.TipoIntegracion)
                .ThenByDescending(i => i.EsPrincipal)
                .ToList();

            // Accion picks the settings screen each row links to: "WhatsAppCloudApi" goes to
            // WhatsApp, "Gemini" or "OpenAI" goes to IA, and any other type goes to Integraciones,
            // which redirects back here. EstadoIntegracion makes an extra service lookup for each
            // row.
            var model = new EmpresaConfiguracionIndexViewModel
            {
                Empresa = empresa,
                Parametros = _db.EmpresaParametros
                    .Where(p => p.EmpresaId == empresaId && p.Activo)
                    .OrderBy(p => p.Grupo)
                    .ThenBy(p => p.Clave)
                    .ToList(),
                Integraciones = integraciones.Select(i => new EmpresaIntegracionResumenViewModel
                {
                    Tipo = i.TipoIntegracion,
                    Nombre = i.Nombre,
                    Entorno = i.Entorno,
                    Activa = i.Activa,
                    EsPrincipal = i.EsPrincipal,
                    EstadoConfiguracion = EstadoIntegracion(i),
                    FechaUltimaPrueba = i.FechaUltimaPrueba,
                    UltimaPruebaExitosa = i.UltimaPruebaExitosa,
                    Accion = i.TipoIntegracion == "WhatsAppCloudApi"
                        ? "WhatsApp"
                        : (i.TipoIntegracion == "Gemini" || i.TipoIntegracion == "OpenAI" ? "IA" : "Integraciones")
                }).ToList()
            };
            return View(model);
        }

        [Permiso("EmpresaParametros.Ver")]
        public ActionResult General()
        {
            // The GET form is filled entirely from stored parameters by CargarGeneral.
            return View(CargarGeneral());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaParametros.Editar")]
        public ActionResult General(EmpresaParametrosGeneralesViewModel model)
        {
            var empresaId = EmpresaIdActual;
            // Company 1 is treated as the multi-company root. The flag is set on the posted model
            // before validation so that a redisplayed form still shows or hides the landing fields
            // correctly.
            var multiempresa = empresaId == 1;
            model.MostrarLandingProductosTalvino = multiempresa;
            // El landing comercial pertenece al catálogo institucional de Talvino (empresa 1)
            // y no se expone como parámetro editable para empresas hijas.
            if (!multiempresa)
            {
                model.UrlLandingPetClinic = null;
                model.UrlLandingSigmun = null;
                model.UrlLandingSigpro = null;
                // The bound landing values were already validated during model binding, so their
                // errors are removed here; otherwise an invalid URL in a field hidden from a child
                // company would block the save.
                ModelState.Remove("UrlLandingPetClinic");
                ModelState.Remove("UrlLandingSigmun");
                ModelState.Remove("UrlLandingSigpro");
            }
            // Nothing is written when validation fails; the posted model is shown again as typed.
            if (!ModelState.IsValid)
                return View(model);

            // This may be null when no active user matches the identity name; it is passed through
            // as the modifying user.
            var usuarioId = ObtenerUsuarioId();
            // Each call gives group, key, value type and value. Keys are grouped as "General",
            // "Landing" and "Comercial", which is the grouping Index sorts parameters by.
            GuardarParametro(empresaId, "General", "UrlBase", "Url", model.UrlBase, usuarioId);
            GuardarParametro(empresaId, "General", "UrlPoliticaPrivacidad", "Url", model.UrlPoliticaPrivacidad, usuarioId);
            GuardarParametro(empresaId, "General", "UrlTerminos", "Url", model.UrlTerminos, usuarioId);
            GuardarParametro(empresaId, "General", "EmailSoporte", "Email", model.EmailSoporte, usuarioId);
            GuardarParametro(empresaId, "General", "WhatsAppSoporte", "Texto", model.WhatsAppSoporte, usuarioId);
            GuardarParametro(empresaId, "General", "NombreComercialPublico", "Texto", model.NombreComercialPublico, usuarioId);
            // Only company 1 writes the landing keys, so any landing rows belonging to another
            // company are left untouched.
            if (multiempresa)
            {
                GuardarParametro(empresaId, "Landing", "UrlLandingPetClinic", "Url", model.UrlLandingPetClinic, usuarioId);
                GuardarParametro(empresaId, "Landing", "UrlLandingSigmun", "Url", model.UrlLandingSigmun, usuarioId);
                GuardarParametro(empresaId, "Landing", "UrlLandingSigpro", "Url", model.UrlLandingSigpro, usuarioId);
            }
            GuardarParametro(empresaId, "Comercial", "HorarioAtencion", "Texto", model.HorarioAtencion, usuarioId);
            GuardarParametro(empresaId, "Comercial", "MensajeFirma", "Texto", model.MensajeFirma, usuarioId);
            GuardarParametro(empresaId, "Comercial", "NombreVendedorDefault", "Texto", model.NombreVendedorDefault, usuarioId);

            // The audit entry goes through the same context before SaveChanges, so the parameter
            // writes and the audit record are saved by one call.
            AuditoriaSeguridadService.Registrar(_db, usuarioId, "EmpresaParametrosActualizados",
                "Parámetros generales actualizados para la empresa activa.", Request);
            _db.SaveChanges();
            // TempData survives the redirect, so the confirmation is shown after the
            // post-redirect-get round trip.
            TempData["Mensaje"] = "Parámetros guardados correctamente.";
            return RedirectToAction("General");
        }

        [Permiso("EmpresaIntegraciones.Ver")]
        public ActionResult Integraciones()
        {
            // Integrations have no screen of their own; they are listed on Index.
            return RedirectToAction("Index");
        }

        [Permiso("EmpresaIntegraciones.Ver")]
        public ActionResult WhatsApp()
        {
            // The GET form is filled by CargarWhatsApp from the stored integration and its
            // parameters.
            return View(CargarWhatsApp());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaIntegraciones.Editar")]
        public ActionResult WhatsApp(WhatsAppIntegracionViewModel model)
        {
            var empresaId = EmpresaIdActual;
            // The company row is needed both for the plan check and because PhoneNumberId and the
            // business account id are copied onto it below.
            var empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == empresaId);
            if (empresa == null)
                return HttpNotFound();

            var esSuperAdministrador = TenantContext.EsSuperAdministrador(HttpContext);
            // The plan limit is checked whenever the form is saved with Activa on and the company
            // plan does not include WhatsApp, not only on first activation. Super administrators
            // skip this check, and the skip is recorded as PlanOverride below.
            if (model.Activa && !empresa.WhatsAppEnabled && !esSuperAdministrador)
            {
                var validacion = new SaaSLimiteService(_db).PuedeActivarWhatsApp(empresaId, ObtenerUsuarioId());
                if (!validacion.Permitido)
                    ModelState.AddModelError("Activa", validacion.Mensaje);
            }

            // Without the secrets permission, any attempt to enter or delete a token or app secret
            // is rejected outright, rather than silently ignored.
            var puedeEditarSecretos = PermisosUsuario.Tiene(HttpContext, "EmpresaIntegraciones.Secretos");
            if (!puedeEditarSecretos && (!string.IsNullOrWhiteSpace(model.AccessTokenNuevo) ||
                !string.IsNullOrWhiteSpace(model.AppSecretNuevo) || model.EliminarAccessToken || model.EliminarAppSecret))
            {
                ModelState.AddModelError(string.Empty, "No tiene permiso para modificar secretos.");
            }
            // Deleting either secret needs the separate confirmation checkbox; a delete flag on
            // its own only produces a validation error.
            if ((model.EliminarAccessToken || model.EliminarAppSecret) && !model.ConfirmarEliminarSecretos)
            {
                ModelState.AddModelError("ConfirmarEliminarSecretos", "Confirme expresamente la eliminación de secretos.");
            }

            // CompletarEstadoWhatsApp restores the server-side display fields that are not posted
            // back, such as masked secrets and plan status, while keeping what the user typed.
            if (!ModelState.IsValid)
            {
                CompletarEstadoWhatsApp(model);
                return View(model);
            }

            var usuarioId = ObtenerUsuarioId();
            // This returns the company's existing WhatsApp integration or creates one with this
            // type and display name.
            var integracion = ServicioIntegraciones.ObtenerOCrear(
                empresaId, "WhatsAppCloudApi", "WhatsApp Cloud API", usuarioId);
            integracion.Activa = model.Activa;
            // WhatsApp has a single integration per company here, so it is always marked
            // principal.
            integracion.EsPrincipal = true;
            // Entorno is stored as "Pruebas" in test mode and as "Produccion" otherwise; Index
            // shows it as is.
            integracion.Entorno = model.ModoPrueba ? "Pruebas" : "Produccion";
            integracion.FechaModificacion = DateTime.Now;
            integracion.UsuarioModificacionId = usuarioId;

            GuardarIntegracion(integracion, "ApiVersion", "Texto", model.ApiVersion, false, usuarioId);
            GuardarIntegracion(integracion, "PhoneNumberId", "Texto", model.PhoneNumberId, false, usuarioId);
            GuardarIntegracion(integracion, "WhatsAppBusinessAccountId", "Texto", model.WhatsAppBusinessAccountId,
                false, usuarioId);
            GuardarIntegracion(integracion, "WebhookVerifyToken", "Texto", model.WebhookVerifyToken, false, usuarioId);
            GuardarIntegracion(integracion, "WebhookPublicUrl", "Url", model.WebhookPublicUrl, false, usuarioId);
            // Activa is kept both on the entity and as the "Enabled" parameter; bool.ToString
            // stores "True" or "False".
            GuardarIntegracion(integracion, "Enabled", "Booleano", model.Activa.ToString(), false, usuarioId);
            GuardarIntegracion(integracion, "ModoPrueba", "Booleano", model.ModoPrueba.ToString(), false, usuarioId);
            GuardarIntegracion(integracion, "NumeroPrueba", "Texto", model.NumeroPrueba, false, usuarioId);
            GuardarIntegracion(integracion, "NombreNumero", "Texto", model.NombreNumero, false, usuarioId);
            // PlanOverride is "True" only when a super administrator activates WhatsApp on a plan
            // without it. For example, Activa on, WhatsAppEnabled off and a super administrator
            // saving gives "True"; the same save by a user whose plan includes WhatsApp gives
            // "False".
            GuardarIntegracion(integracion, "PlanOverride", "Booleano",
                (model.Activa && !empresa.WhatsAppEnabled && esSuperAdministrador).ToString(), false, usuarioId);
            // Secrets are written only with the permission. Each call passes its own delete flag,
            // which was confirmed above.
            if (puedeEditarSecretos)
            {
                GuardarIntegracion(integracion, "AccessToken", "Secreto", model.AccessTokenNuevo, true, usuarioId, model.EliminarAccessToken);
                GuardarIntegracion(integracion, "AppSecret", "Secreto", model.AppSecretNuevo, true, usuarioId, model.EliminarAppSecret);
            }

            // The phone number id and the business account id are also copied onto the company
            // row, outside the integration parameters.
            empresa.WhatsAppPhoneNumberId = model.PhoneNumberId;
            empresa.WhatsAppWabaId = model.WhatsAppBusinessAccountId;
            empresa.FechaModificacion = DateTime.Now;
            // The audit text deliberately leaves out secret values.
            AuditoriaSeguridadService.Registrar(_db, usuarioId, "IntegracionWhatsAppActualizada",
                "Configuración WhatsApp actualizada para la empresa activa; no se registraron secretos.", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Integración WhatsApp guardada correctamente.";
            return RedirectToAction("WhatsApp");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [SuperAdministrador, Permiso("EmpresaIntegraciones.Secretos")]
        public ActionResult MigrarSecretosWhatsApp()
        {
            var empresaId = EmpresaIdActual;
            // The migration is refused with 403 for any company other than 1, even for a super
            // administrator holding the secrets permission.
            if (empresaId != 1)
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            // Reads the legacy secrets from appSettings under the "WhatsAppCloudApi:" keys.
            var accessToken = System.Configuration.ConfigurationManager.AppSettings[
                "WhatsAppCloudApi:AccessToken"];
            var appSecret = System.Configuration.ConfigurationManager.AppSettings[
                "WhatsAppCloudApi:AppSecret"];
            // With both values blank nothing is created or changed; the user only gets an error
            // message.
            if (string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(appSecret))
            {
                TempData["Error"] = "Web.config no contiene secretos heredados para migrar.";
                return RedirectToAction("WhatsApp");
            }

            var usuarioId = ObtenerUsuarioId();
            var integracion = ServicioIntegraciones.ObtenerOCrear(
                empresaId, "WhatsAppCloudApi", "WhatsApp Cloud API", usuarioId);
            // Each secret is migrated only if present, so a missing AppSecret in Web.config leaves
            // any stored AppSecret as it was.
            if (!string.IsNullOrWhiteSpace(accessToken))
                GuardarIntegracion(integracion, "AccessToken", "Secreto", accessToken, true, usuarioId);
            if (!string.IsNullOrWhiteSpace(appSecret))
                GuardarIntegracion(integracion, "AppSecret", "Secreto", appSecret, true, usuarioId);
            // Migration also switches the integration on, whatever its previous state.
            integracion.Activa = true;
            integracion.FechaModificacion = DateTime.Now;
            // This overload also receives empresaId explicitly.
            AuditoriaSeguridadService.Registrar(_db, empresaId, usuarioId, "SecretosWhatsAppMigrados",
                "Secretos WhatsApp migrados desde Web.config y cifrados; sus valores no fueron registrados.", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Secretos migrados y cifrados. Ya puede retirar los valores heredados de Web.config y desactivar el fallback.";
            return RedirectToAction("WhatsApp");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaIntegraciones.Probar")]
        public async Task<ActionResult> ProbarWhatsApp()
        {
            var empresaId = EmpresaIdActual;
            var configuracion = ServicioIntegraciones.ObtenerWhatsApp(empresaId);
            // A test needs a stored configuration with a test number; the test message is only
            // ever sent to that number.
            if (configuracion == null || string.IsNullOrWhiteSpace(configuracion.NumeroPrueba))
            {
                TempData["Error"] = "Configure un número autorizado de prueba antes de ejecutar el envío.";
                return RedirectToAction("WhatsApp");
            }

            // The principal WhatsApp row is used only to record the outcome; if none exists, the
            // result appears only in TempData.
            var integracion = _db.EmpresaIntegraciones.FirstOrDefault(i => i.EmpresaId == empresaId &&
                i.TipoIntegracion == "WhatsAppCloudApi" && i.EsPrincipal);
            try
            {
                var service = new WhatsAppCloudApiService();
                // The service receives empresaId and resolves the company's credentials on its
                // own.
                var cuerpo = await service.SendTextMessageAsync(
                    empresaId, configuracion.NumeroPrueba, "Prueba de configuración desde CRM Talvino.");
                // A response with no message id counts as failure. It is turned into an
                // InvalidOperationException carrying the diagnostic text, so it is handled by the
                // same catch as transport errors.
                if (string.IsNullOrWhiteSpace(WhatsAppCloudApiService.ExtraerMessageId(cuerpo)))
                    throw new InvalidOperationException(WhatsAppCloudApiService.CrearDiagnosticoError(cuerpo));
                if (integracion != null) ActualizarPrueba(integracion, true, "Meta aceptó el mensaje de prueba.");
                TempData["Mensaje"] = "Meta aceptó el mensaje de prueba.";
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException ||
                                       ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Only the four filtered exception types are caught; any other exception leaves
                // the action before SaveChanges. A cancelled task is shown as a timeout instead of
                // its raw message.
                if (integracion != null) ActualizarPrueba(integracion, false, Limitar(ex.Message, 500));
                TempData["Error"] = ex is TaskCanceledException
                    ? "La prueba superó el tiempo máximo de espera."
                    : ex.Message;
            }
            // Runs after both success and handled failure, so the recorded test result is
            // persisted either way.
            _db.SaveChanges();
            return RedirectToAction("WhatsApp");
        }

        [Permiso("EmpresaIntegraciones.Ver")]
        public ActionResult IA()
        {
            // The GET form is filled by CargarIA from the company's AI configuration.
            return View(CargarIA());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaIntegraciones.Editar")]
        public ActionResult IA(IAIntegracionViewModel model)
        {
            var empresaId = EmpresaIdActual;
            var empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == empresaId);
            if (empresa == null)
                return HttpNotFound();

            var esSuperAdministrador = TenantContext.EsSuperAdministrador(HttpContext);
            // Same plan rule as WhatsApp: checked on every save with Activa on when the plan lacks
            // AI, and bypassed for super administrators, with PlanOverride recording the bypass.
            if (model.Activa && !empresa.IAEnabled && !esSuperAdministrador)
            {
                var validacion = new SaaSLimiteService(_db).PuedeActivarIA(empresaId, ObtenerUsuarioId());
                if (!validacion.Permitido)
                    ModelState.AddModelError("Activa", validacion.Mensaje);
            }
            // Only the two provider names the integrations use are accepted; any other posted
            // value is a validation error.
            if (model.Proveedor != "Gemini" && model.Proveedor != "OpenAI")
                ModelState.AddModelError("Proveedor", "Seleccione Gemini u OpenAI.");
            var puedeEditarSecretos = PermisosUsuario.Tiene(HttpContext, "EmpresaIntegraciones.Secretos");
            if (!puedeEditarSecretos && (!string.IsNullOrWhiteSpace(model.ApiKeyNueva) || model.EliminarApiKey))
            {
                ModelState.AddModelError(string.Empty, "No tiene permiso para modificar secretos.");
            }
            if (model.EliminarApiKey && !model.ConfirmarEliminarSecreto)
            {
                ModelState.AddModelError("ConfirmarEliminarSecreto", "Confirme expresamente la eliminación de la API Key.");
            }
            // CompletarEstadoIA restores display-only fields while keeping the posted values.
            if (!ModelState.IsValid)
            {
                CompletarEstadoIA(model);
                return View(model);
            }

            var usuarioId = ObtenerUsuarioId();
            // Both provider rows are loaded so that the principal flag can move between them. For
            // example, if Gemini is principal and OpenAI is chosen, Gemini loses the flag and
            // OpenAI (existing or newly created) gains it. The other row keeps its Activa value.
            var integraciones = _db.EmpresaIntegraciones
                .Where(i => i.EmpresaId == empresaId &&
                    (i.TipoIntegracion == "Gemini" || i.TipoIntegracion == "OpenAI"))
                .ToList();
            foreach (var anterior in integraciones)
            {
                anterior.EsPrincipal = false;
            }
            // An already loaded row for the chosen provider is reused; otherwise one is created
            // with the provider name as both type and display name.
            var integracion = integraciones.FirstOrDefault(i => i.TipoIntegracion == model.Proveedor)
                ?? ServicioIntegraciones.ObtenerOCrear(empresaId, model.Proveedor, model.Proveedor, usuarioId);
            integracion.Activa = model.Activa;
            integracion.EsPrincipal = true;
            integracion.FechaModificacion = DateTime.Now;
            integracion.UsuarioModificacionId = usuarioId;

            GuardarIntegracion(integracion, "Enabled", "Booleano", model.Activa.ToString(), false, usuarioId);
            GuardarIntegracion(integracion, "Modelo", "Texto", model.Modelo, false, usuarioId);
            GuardarIntegracion(integracion, "BaseUrl", "Url", model.BaseUrl, false, usuarioId);
            GuardarIntegracion(integracion, "MaxSolicitudesDiarias", "Numero", model.MaxSolicitudesDiarias.ToString(), false, usuarioId);
            // Temperatura is written with the invariant culture, so 0.7 is stored as "0.7"
            // whatever the server culture is, matching the invariant parse in CargarIA.
            GuardarIntegracion(integracion, "Temperatura", "Numero", model.Temperatura.ToString(CultureInfo.InvariantCulture), false, usuarioId);
            GuardarIntegracion(integracion, "Timeout", "Numero", model.Timeout.ToString(), false, usuarioId);
            GuardarIntegracion(integracion, "PlanOverride", "Booleano",
                (model.Activa && !empresa.IAEnabled && esSuperAdministrador).ToString(), false, usuarioId);
            // As with WhatsApp, the API key is only written or deleted when the user holds the
            // secrets permission.
            if (puedeEditarSecretos)
                GuardarIntegracion(integracion, "ApiKey", "Secreto", model.ApiKeyNueva, true, usuarioId, model.EliminarApiKey);

            AuditoriaSeguridadService.Registrar(_db, usuarioId, "IntegracionIAActualizada",
                "Configuración IA actualizada para la empresa activa; no se registraron secretos.", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Integración IA guardada correctamente.";
            return RedirectToAction("IA");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaIntegraciones.Probar")]
        public async Task<ActionResult> ProbarIA()
        {
            var empresaId = EmpresaIdActual;
            // ObtenerIA yields null when the company has no AI configuration; in that case no test
            // is attempted.
            var configuracion = ServicioIntegraciones.ObtenerIA(empresaId);
            if (configuracion == null)
            {
                TempData["Error"] = "La empresa actual no tiene IA configurada.";
                return RedirectToAction("IA");
            }
            // The factory builds a client for the configured provider from the stored settings and
            // API key.
            var servicio = FabricaServicioIA.Crear(configuracion.Configuracion, configuracion.ApiKey);
            var resultado = await servicio.ProbarConexionAsync();
            // The outcome is recorded on the integration row when there is one; the message is
            // capped at 500 characters.
            if (configuracion.Integracion != null)
                ActualizarPrueba(configuracion.Integracion, resultado.Exito, Limitar(resultado.Mensaje, 500));
            // Only the result state is audited, not the provider's message.
            AuditoriaSeguridadService.Registrar(_db, ObtenerUsuarioId(), "IntegracionIAProbada",
                $"Prueba de IA finalizada con estado {resultado.Estado}.", Request);
            _db.SaveChanges();
            // The TempData key follows the result, so success and failure show in different
            // message areas.
            TempData[resultado.Exito ? "Mensaje" : "Error"] = resultado.Mensaje;
            return RedirectToAction("IA");
        }

        private EmpresaParametrosGeneralesViewModel CargarGeneral()
        {
            var empresaId = EmpresaIdActual;
            // Landing URLs are read only for company 1; for other companies they stay null and the
            // view hides them.
            var multiempresa = empresaId == 1;
            return new EmpresaParametrosGeneralesViewModel
            {
                MostrarLandingProductosTalvino = multiempresa,
                UrlBase = Parametros.ObtenerValor(empresaId, "General", "UrlBase"),
                UrlPoliticaPrivacidad = Parametros.ObtenerValor(empresaId, "General", "UrlPoliticaPrivacidad"),
                UrlTerminos = Parametros.ObtenerValor(empresaId, "General", "UrlTerminos"),
                EmailSoporte = Parametros.ObtenerValor(empresaId, "General", "EmailSoporte"),
                WhatsAppSoporte = Parametros.ObtenerValor(empresaId, "General", "WhatsAppSoporte"),
                NombreComercialPublico = Parametros.ObtenerValor(empresaId, "General", "NombreComercialPublico"),
                UrlLandingPetClinic = multiempresa ? Parametros.ObtenerValor(empresaId, "Landing", "UrlLandingPetClinic") : null,
                UrlLandingSigmun = multiempresa ? Parametros.ObtenerValor(empresaId, "Landing", "UrlLandingSigmun") : null,
                UrlLandingSigpro = multiempresa ? Parametros.ObtenerValor(empresaId, "Landing", "UrlLandingSigpro") : null,
                HorarioAtencion = Parametros.ObtenerValor(empresaId, "Comercial", "HorarioAtencion"),
                MensajeFirma = Parametros.ObtenerValor(empresaId, "Comercial", "MensajeFirma"),
                NombreVendedorDefault = Parametros.ObtenerValor(empresaId, "Comercial", "NombreVendedorDefault")
            };
        }

        private WhatsAppIntegracionViewModel CargarWhatsApp()
        {
            var empresaId = EmpresaIdActual;
            // First throws if the company row is missing; this helper returns no not-found result
            // of its own.
            var empresa = _db.Empresas.First(e => e.EmpresaId == empresaId);
            // Parameters are loaded with the row. Ordering by EsPrincipal descending picks the
            // principal WhatsApp row when one exists, and otherwise any WhatsApp row.
            var integracion = _db.EmpresaIntegraciones
                .Include(i => i.Parametros)
                .Where(i => i.EmpresaId == empresaId && i.TipoIntegracion == "WhatsAppCloudApi")
                .OrderByDescending(i => i.EsPrincipal)
                .FirstOrDefault();
            // When no configuration exists, the form gets defaults: ApiVersion "v25.0", test mode
            // off and empty identifiers.
            var config = ServicioIntegraciones.ObtenerWhatsApp(empresaId);
            // Secrets reach the view only as configured flags and masked values; the raw token and
            // app secret are not copied into the model.
            return new WhatsAppIntegracionViewModel
            {
                EmpresaIntegracionId = integracion == null ? (int?)null : integracion.EmpresaIntegracionId,
                EmpresaNombre = empresa.NombreComercial,
                PlanIncluido = empresa.WhatsAppEnabled,
                PuedeEditarSecretos = PermisosUsuario.Tiene(HttpContext, "EmpresaIntegraciones.Secretos"),
                Activa = integracion != null && integracion.Activa,
                ApiVersion = config == null ? "v25.0" : config.ApiVersion,
                PhoneNumberId = config == null ? null : config.PhoneNumberId,
                WhatsAppBusinessAccountId = config == null ? null : config.WhatsAppBusinessAccountId,
                WebhookVerifyToken = config == null ? null : config.WebhookVerifyToken,
                WebhookPublicUrl = config == null ? null : config.WebhookPublicUrl,
                ModoPrueba = config != null && config.ModoPrueba,
                NumeroPrueba = config == null ? null : config.NumeroPrueba,
                NombreNumero = config == null ? null : config.NombreNumero,
                AccessTokenConfigurado = config != null && !string.IsNullOrWhiteSpace(config.AccessToken),
                AppSecretConfigurado = config != null && !string.IsNullOrWhiteSpace(config.AppSecret),
                AccessTokenEnmascarado = config == null ? null : SecretEncryptionService.Enmascarar(config.AccessToken),
                AppSecretEnmascarado = config == null ? null : SecretEncryptionService.Enmascarar(config.AppSecret),
                UsaFallbackLegacy = config != null && config.UsaFallbackLegacy,
                FechaUltimaPrueba = integracion == null ? null : integracion.FechaUltimaPrueba,
                UltimaPruebaExitosa = integracion == null ? null : integracion.UltimaPruebaExitosa,
                MensajeUltimaPrueba = integracion == null ? null : integracion.MensajeUltimaPrueba
            };
        }

        private IAIntegracionViewModel CargarIA()
        {
            var empresaId = EmpresaIdActual;
            var empresa = _db.Empresas.First(e => e.EmpresaId == empresaId);
            var configuracion = ServicioIntegraciones.ObtenerIA(empresaId);
            // The integration row comes from the AI configuration, so the last test result shown
            // belongs to whichever provider ObtenerIA resolves.
            var integracion = configuracion == null ? null : configuracion.Integracion;
            // The stored temperature was written with the invariant culture; .2 when none is stored.
            decimal temperatura;
            // Without a configuration the defaults are Gemini, "gemini-2.5-flash", 100 daily
            // requests and a 30-second timeout. Temperatura is parsed separately from the stored
            // parameter text: "0.7" gives 0.7.
            return new IAIntegracionViewModel
            {
                EmpresaNombre = empresa.NombreComercial,
                PlanIncluido = empresa.IAEnabled,
                PuedeEditarSecretos = PermisosUsuario.Tiene(HttpContext, "EmpresaIntegraciones.Secretos"),
                Activa = configuracion != null && configuracion.Configuracion.Habilitado,
                Proveedor = integracion == null ? "Gemini" : integracion.TipoIntegracion,
                Modelo = configuracion == null ? "gemini-2.5-flash" : configuracion.Configuracion.Modelo,
                BaseUrl = configuracion == null ? null : configuracion.Configuracion.EndpointApi,
                MaxSolicitudesDiarias = configuracion == null ? 100 : configuracion.Configuracion.MaxSolicitudesDiarias,
                Temperatura = decimal.TryParse(ServicioIntegraciones.ObtenerValor(integracion, "Temperatura"), NumberStyles.Number, CultureInfo.InvariantCulture, out temperatura) ? temperatura : .2m,
                Timeout = configuracion == null ? 30 : configuracion.Configuracion.TimeoutSegundos,
                ApiKeyConfigurada = configuracion != null && !string.IsNullOrWhiteSpace(configuracion.ApiKey),
                ApiKeyEnmascarada = configuracion == null ? null : SecretEncryptionService.Enmascarar(configuracion.ApiKey),
                FechaUltimaPrueba = integracion == null ? null : integracion.FechaUltimaPrueba,
                UltimaPruebaExitosa = integracion == null ? null : integracion.UltimaPruebaExitosa,
                MensajeUltimaPrueba = integracion == null ? null : integracion.MensajeUltimaPrueba
            };
        }

        /// <summary>
        /// Rebuilds the full state from storage but copies back only fields the form does not post,
        /// so the user's edits stay in the redisplayed form.
        /// </summary>
        private void CompletarEstadoWhatsApp(WhatsAppIntegracionViewModel model)
        {
            var estado = CargarWhatsApp();
            model.EmpresaNombre = estado.EmpresaNombre;
            model.PlanIncluido = estado.PlanIncluido;
            model.PuedeEditarSecretos = estado.PuedeEditarSecretos;
            model.AccessTokenConfigurado = estado.AccessTokenConfigurado;
            model.AppSecretConfigurado = estado.AppSecretConfigurado;
            model.AccessTokenEnmascarado = estado.AccessTokenEnmascarado;
            model.AppSecretEnmascarado = estado.AppSecretEnmascarado;
            model.UsaFallbackLegacy = estado.UsaFallbackLegacy;
        }

        /// <summary>
        /// Same pattern as CompletarEstadoWhatsApp, limited to plan, permission and API key status.
        /// </summary>
        private void CompletarEstadoIA(IAIntegracionViewModel model)
        {
            var estado = CargarIA();
            model.EmpresaNombre = estado.EmpresaNombre;
            model.PlanIncluido = estado.PlanIncluido;
            model.PuedeEditarSecretos = estado.PuedeEditarSecretos;
            model.ApiKeyConfigurada = estado.ApiKeyConfigurada;
            model.ApiKeyEnmascarada = estado.ApiKeyEnmascarada;
        }

        /// <summary>
        /// Gives every general parameter the same call shape, with the remaining Guardar arguments
        /// fixed.
        /// </summary>
        private void GuardarParametro(int empresaId, string grupo, string clave, string tipo, string valor,
            int? usuarioId)
        {
            Parametros.Guardar(empresaId, grupo, clave, tipo, valor, false, null, usuarioId, false);
        }

        /// <summary>
        /// eliminar defaults to false, so only the secret writes in the POST actions pass a delete
        /// request through.
        /// </summary>
        private void GuardarIntegracion(EmpresaIntegracion integracion, string clave, string tipo, string valor,
            bool secreto, int? usuarioId, bool eliminar = false)
        {
            ServicioIntegraciones.GuardarParametro(integracion, clave, tipo, valor, secreto, null, usuarioId, eliminar);
        }

        /// <summary>
        /// Builds the status label for Index. An inactive row is "Inactiva" whatever its settings.
        /// WhatsApp is "Completa" only when its configuration is ready to send. An AI row needs a
        /// non-blank API key. Any other type is "Configurada".
        /// </summary>
        private string EstadoIntegracion(EmpresaIntegracion integracion)
        {
            if (!integracion.Activa) return "Inactiva";
            if (integracion.TipoIntegracion == "WhatsAppCloudApi")
            {
                var whatsapp = ServicioIntegraciones.ObtenerWhatsApp(integracion.EmpresaId);
                return whatsapp.CompletaParaEnvio ? "Completa" : "Incompleta";
            }
            if (integracion.TipoIntegracion == "Gemini" || integracion.TipoIntegracion == "OpenAI")
            {
                // The lookup takes only the company id, so a Gemini row and an OpenAI row of the
                // same company both get their status from the same configuration.
                var ia = ServicioIntegraciones.ObtenerIA(integracion.EmpresaId);
                return ia == null || string.IsNullOrWhiteSpace(ia.ApiKey) ? "Incompleta" : "Completa";
            }
            return "Configurada";
        }

        /// <summary>
        /// Only changes the entity in memory; each caller saves it with its own SaveChanges.
        /// </summary>
        private static void ActualizarPrueba(EmpresaIntegracion integracion, bool exito, string mensaje)
        {
            integracion.FechaUltimaPrueba = DateTime.Now;
            integracion.UltimaPruebaExitosa = exito;
            integracion.MensajeUltimaPrueba = Limitar(mensaje, 500);
            integracion.FechaModificacion = DateTime.Now;
        }

        /// <summary>
        /// Matches the logged-in identity name against active users only; an inactive or unknown
        /// user gives null. Each call queries the database again.
        /// </summary>
        private int? ObtenerUsuarioId()
        {
            return _db.Usuarios
                .Where(u => u.Activo && u.UserName == User.Identity.Name)
                .Select(u => (int?)u.UsuarioId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Null or empty input is returned unchanged; otherwise the first maximo characters are
        /// kept, so a 620-character message becomes 500 and a 30-character one stays as is.
        /// </summary>
        private static string Limitar(string valor, int maximo)
        {
            return string.IsNullOrEmpty(valor) ? valor : valor.Substring(0, Math.Min(valor.Length, maximo));
        }

        /// <summary>
        /// The context created for this controller is disposed together with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _db.Dispose();
            base.Dispose(disposing);
        }
    }
}
