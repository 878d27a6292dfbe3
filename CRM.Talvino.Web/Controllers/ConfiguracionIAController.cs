/*
 * Saves and tests one company's AI provider settings, stored in a single ConfiguracionIA row per
 * company through an Entity Framework context that the controller owns and disposes. Guardar
 * validates the posted options, copies them onto that row, manages the protected key, adds an
 * audit entry and saves once. ProbarConexion builds a service from the stored row, records the
 * test outcome and an EjecucionIA log entry, then saves. Both POST actions first call
 * IAConfiguradaParaEmpresaActual, which returns false as written, so they redirect to
 * EmpresaConfiguracion's IA page with an error message in TempData.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("IA.Configurar")]
    public class ConfiguracionIAController : TenantControllerBase
    {
        /// <summary>
        /// One context for the whole request: every query, insert and SaveChanges in the actions
        /// and helpers below goes through it, and Dispose releases it.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index()
        {
            return RedirectToAction("IA", "EmpresaConfiguracion");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Guardar(ConfiguracionIAViewModel model)
        {
            // This check runs before any database access, so a redirect here reads, creates and
            // audits nothing.
            if (!IAConfiguradaParaEmpresaActual())
            {
                return RedirigirSinConfiguracion();
            }

            // Loading also inserts and saves a default row when the company has none, so the
            // updates below always apply to an existing tracked entity.
            ConfiguracionIA configuracion = ObtenerConfiguracion();
            ValidarOpciones(model);
            if (!ModelState.IsValid)
            {
                // The new key is cleared so the re-rendered form does not send the plaintext key
                // back to the browser.
                model.ApiKeyNueva = null;
                // Status fields such as the masked key and the effective mode come from the stored
                // row, not from the rejected input.
                CompletarEstado(model, configuracion);
                // The select lists live in ViewBag and do not survive a post, so they are rebuilt
                // with the posted choices preselected before the view renders again.
                PrepararListas(model.Modo, model.OrigenClave, model.Proveedor, model.TipoAutenticacion);
                return View("Index", model);
            }

            // The old provider is kept before it is overwritten, so the provider-change check
            // below can compare the two.
            string proveedorAnterior = configuracion.Proveedor;
            configuracion.Habilitado = model.Habilitado;
            configuracion.Modo = model.Modo;
            configuracion.Proveedor = model.Proveedor;
            // Trim is safe here because ValidarOpciones already rejected a blank Modelo.
            configuracion.Modelo = model.Modelo.Trim();
            // Only OpenAICompatible keeps an endpoint, and validation has required a valid
            // absolute URL for it; the other providers store null.
            configuracion.EndpointApi = model.Proveedor == "OpenAICompatible" ? model.EndpointApi.Trim() : null;
            // The authentication type comes from the form only for OpenAICompatible; the fixed
            // providers get the catalog default for their name.
            configuracion.TipoAutenticacion = model.Proveedor == "OpenAICompatible"
                ? model.TipoAutenticacion : CatalogoProveedoresIA.AutenticacionPredeterminada(model.Proveedor);
            // A custom header name is kept only for OpenAICompatible with Encabezado, which passed
            // the header-name pattern check; otherwise the catalog header for the provider is
            // stored.
            configuracion.NombreHeaderApiKey = model.Proveedor == "OpenAICompatible" && model.TipoAutenticacion == "Encabezado"
                ? model.NombreHeaderApiKey.Trim() : CatalogoProveedoresIA.HeaderPredeterminado(model.Proveedor);
            configuracion.OrigenClave = model.OrigenClave;
            // A blank variable name falls back to the provider's default, so switching provider
            // with an empty field picks up the new provider's usual variable.
            configuracion.NombreVariableEntorno = string.IsNullOrWhiteSpace(model.NombreVariableEntorno)
                ? CatalogoProveedoresIA.VariableEntornoPredeterminada(model.Proveedor) : model.NombreVariableEntorno.Trim();
            configuracion.MaxSolicitudesDiarias = model.MaxSolicitudesDiarias;
            configuracion.TimeoutSegundos = model.TimeoutSegundos;

            if (model.EliminarClaveGuardada)
            {
                configuracion.ClaveProtegida = null;
            }

            // Example: a key stored for OpenAI, a switch to Anthropic, BaseDatosProtegida and no
            // new key, so the OpenAI key is dropped rather than kept for Anthropic. The comparison
            // ignores case, so "openai" to "OpenAI" is not a change.
            if (!string.Equals(proveedorAnterior, model.Proveedor, StringComparison.OrdinalIgnoreCase) &&
                model.OrigenClave == "BaseDatosProtegida" &&
                string.IsNullOrWhiteSpace(model.ApiKeyNueva))
            {
                configuracion.ClaveProtegida = null;
            }

            // This runs after both clearing steps, so a newly entered key wins even when
            // EliminarClaveGuardada is checked. Only the output of ProtectorClaveIA.Proteger is
            // stored, never the typed text.
            if (model.OrigenClave == "BaseDatosProtegida" && !string.IsNullOrWhiteSpace(model.ApiKeyNueva))
            {
                configuracion.ClaveProtegida = ProtectorClaveIA.Proteger(model.ApiKeyNueva);
            }

            configuracion.FechaModificacion = DateTime.Now;
            configuracion.UsuarioModificacionId = ObtenerUsuarioId();
            // The audit call gets the same context before the single SaveChanges below.
            AuditoriaSeguridadService.Registrar(
                _db,
                configuracion.UsuarioModificacionId,
                "ConfiguracionIAGuardada",
                "Configuración de IA actualizada para la empresa activa.",
                Request);
            _db.SaveChanges();

            // TempData survives the redirect, so the message reaches the next page.
            TempData["Mensaje"] = "Configuración de " + CatalogoProveedoresIA.NombreVisible(model.Proveedor) +
                " guardada. El modo efectivo se ajustará según la disponibilidad del servicio.";
            // Index redirects again, so the user lands on EmpresaConfiguracion's IA page.
            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> ProbarConexion()
        {
            if (!IAConfiguradaParaEmpresaActual())
            {
                return RedirigirSinConfiguracion();
            }

            ConfiguracionIA configuracion = ObtenerConfiguracion();
            // The test uses the stored row, not any unsaved form values.
            ResultadoServicioIA resultado = await FabricaServicioIA.Crear(configuracion).ProbarConexionAsync();

            configuracion.FechaUltimaPrueba = DateTime.Now;
            configuracion.UltimaPruebaExitosa = resultado.Exito;
            // Limitar cuts the message to 500 characters before it is stored.
            configuracion.MensajeUltimaPrueba = Limitar(resultado.Mensaje, 500);
            configuracion.FechaModificacion = DateTime.Now;
            configuracion.UsuarioModificacionId = ObtenerUsuarioId();
            // One log row per test, success or failure; Error is filled only on failure.
            _db.EjecucionesIA.Add(new EjecucionIA
            {
                EmpresaId = EmpresaIdActual,
                TipoOperacion = "PruebaConexion",
                Proveedor = configuracion.Proveedor,
                Modelo = configuracion.Modelo,
                Estado = resultado.Estado,
                DuracionMs = resultado.DuracionMs,
                Error = resultado.Exito ? null : Limitar(resultado.Mensaje, 500),
                FechaCreacion = DateTime.Now,
                UsuarioId = ObtenerUsuarioId()
            });
            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioId(),
                "ConexionIAProbada",
                "Prueba de conexión IA finalizada con estado " + resultado.Estado + ".",
                Request);
            _db.SaveChanges();

            // The TempData key follows the outcome, so the message appears as a success or as an
            // error.
            TempData[resultado.Exito ? "Mensaje" : "Error"] = resultado.Mensaje;
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Picks the company's row with the lowest id. When none exists it saves a disabled Manual
        /// OpenAI default, reading its key from an environment variable, with 100 requests per day
        /// and a 30 second timeout. The immediate save lets later requests find that row.
        /// </summary>
        private ConfiguracionIA ObtenerConfiguracion()
        {
            int empresaId = EmpresaIdActual;
            var configuracion = _db.ConfiguracionesIA
                .Where(c => c.EmpresaId == empresaId)
                .OrderBy(c => c.ConfiguracionIAId)
                .FirstOrDefault();
            if (configuracion != null)
            {
                return configuracion;
            }

            configuracion = new ConfiguracionIA
            {
                EmpresaId = empresaId,
                Habilitado = false,
                Modo = "Manual",
                Proveedor = "OpenAI",
                Modelo = CatalogoProveedoresIA.ModeloPredeterminado("OpenAI"),
                EndpointApi = null,
                TipoAutenticacion = "Bearer",
                NombreHeaderApiKey = null,
                OrigenClave = "VariableEntorno",
                NombreVariableEntorno = CatalogoProveedoresIA.VariableEntornoPredeterminada("OpenAI"),
                MaxSolicitudesDiarias = 100,
                TimeoutSegundos = 30,
                FechaCreacion = DateTime.Now
            };
            _db.ConfiguracionesIA.Add(configuracion);
            _db.SaveChanges();
            return configuracion;
        }

        private bool IAConfiguradaParaEmpresaActual()
        {
            return false;
        }

        private ActionResult RedirigirSinConfiguracion()
        {
            // Read after the redirect to explain why the action did nothing.
            TempData["Error"] = "La configuración IA heredada fue reemplazada por Integraciones de empresa.";
            return RedirectToAction("IA", "EmpresaConfiguracion");
        }

        /// <summary>
        /// A blank stored provider is shown as OpenAI, and a blank authentication type as that
        /// provider's catalog default.
        /// </summary>
        private ConfiguracionIAViewModel CrearViewModel(ConfiguracionIA configuracion)
        {
            string proveedor = string.IsNullOrWhiteSpace(configuracion.Proveedor) ? "OpenAI" : configuracion.Proveedor;
            var model = new ConfiguracionIAViewModel
            {
                ConfiguracionIAId = configuracion.ConfiguracionIAId,
                Habilitado = configuracion.Habilitado,
                Modo = configuracion.Modo,
                Proveedor = proveedor,
                Modelo = configuracion.Modelo,
                EndpointApi = configuracion.EndpointApi,
                TipoAutenticacion = string.IsNullOrWhiteSpace(configuracion.TipoAutenticacion)
                    ? CatalogoProveedoresIA.AutenticacionPredeterminada(proveedor) : configuracion.TipoAutenticacion,
                NombreHeaderApiKey = configuracion.NombreHeaderApiKey,
                OrigenClave = configuracion.OrigenClave,
                NombreVariableEntorno = configuracion.NombreVariableEntorno,
                MaxSolicitudesDiarias = configuracion.MaxSolicitudesDiarias,
                TimeoutSegundos = configuracion.TimeoutSegundos,
                FechaUltimaPrueba = configuracion.FechaUltimaPrueba,
                UltimaPruebaExitosa = configuracion.UltimaPruebaExitosa,
                MensajeUltimaPrueba = configuracion.MensajeUltimaPrueba
            };
            CompletarEstado(model, configuracion);
            return model;
        }

        /// <summary>
        /// Example of ModoEfectivo: Habilitado true, Modo Asistido, no credential gives Manual; the
        /// stored mode is shown only when the row is enabled, not Manual and has a credential.
        /// </summary>
        private static void CompletarEstado(ConfiguracionIAViewModel model, ConfiguracionIA configuracion)
        {
            // The resolved key is used only to build the masked text and is not put on the model.
            string clave = ProtectorClaveIA.Resolver(configuracion);
            model.ClaveConfigurada = FabricaServicioIA.TieneCredencial(configuracion);
            model.ClaveEnmascarada = ProtectorClaveIA.Enmascarar(clave);
            model.ModoEfectivo = configuracion.Habilitado && configuracion.Modo != "Manual" && model.ClaveConfigurada
                ? configuracion.Modo : "Manual";
            model.FechaUltimaPrueba = configuracion.FechaUltimaPrueba;
            model.UltimaPruebaExitosa = configuracion.UltimaPruebaExitosa;
            model.MensajeUltimaPrueba = configuracion.MensajeUltimaPrueba;
        }

        /// <summary>
        /// Every check runs and errors accumulate in ModelState, so the user sees all problems at
        /// once. The fixed providers always need a key, so SinClave is rejected for them.
        /// </summary>
        private void ValidarOpciones(ConfiguracionIAViewModel model)
        {
            string[] modos = { "Manual", "Asistido", "AutomaticoSupervisado" };
            string[] origenes = { "VariableEntorno", "BaseDatosProtegida", "SinClave" };
            if (!modos.Contains(model.Modo))
            {
                ModelState.AddModelError("Modo", "Seleccione un modo válido.");
            }

            if (!origenes.Contains(model.OrigenClave))
            {
                ModelState.AddModelError("OrigenClave", "Seleccione un origen de clave válido.");
            }

            if (!CatalogoProveedoresIA.EsProveedorValido(model.Proveedor))
            {
                ModelState.AddModelError("Proveedor", "Seleccione un proveedor de IA válido.");
            }

            if (string.IsNullOrWhiteSpace(model.Modelo))
            {
                ModelState.AddModelError("Modelo", "Ingrese el identificador del modelo.");
            }

            if (model.Proveedor == "OpenAICompatible")
            {
                ValidarProveedorCompatible(model);
            }
            else if (model.OrigenClave == "SinClave")
            {
                ModelState.AddModelError("OrigenClave", "El proveedor seleccionado requiere una clave API.");
            }
        }

        private void ValidarProveedorCompatible(ConfiguracionIAViewModel model)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(model.EndpointApi) ||
                !Uri.TryCreate(model.EndpointApi.Trim(), UriKind.Absolute, out uri))
            {
                ModelState.AddModelError("EndpointApi", "Ingrese una URL absoluta válida para la API.");
            }
            else if ((uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                     !string.IsNullOrEmpty(uri.UserInfo))
            {
                ModelState.AddModelError("EndpointApi", "El endpoint debe usar HTTP/HTTPS y no puede contener credenciales.");
            }
            else if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            {
                ModelState.AddModelError("EndpointApi", "Los endpoints remotos deben usar HTTPS. HTTP se permite únicamente en localhost.");
            }

            if (!CatalogoProveedoresIA.EsAutenticacionValida(model.TipoAutenticacion))
            {
                ModelState.AddModelError("TipoAutenticacion", "Seleccione un tipo de autenticación válido.");
            }

            // The header name may contain only letters, digits and hyphens: "X-Api-Key" passes,
            // while "X_Api_Key" or "X Api" fail.
            if (model.TipoAutenticacion == "Encabezado" &&
                (string.IsNullOrWhiteSpace(model.NombreHeaderApiKey) ||
                 !System.Text.RegularExpressions.Regex.IsMatch(model.NombreHeaderApiKey, @"^[A-Za-z0-9-]+$")))
            {
                ModelState.AddModelError("NombreHeaderApiKey", "Ingrese un nombre de encabezado HTTP válido.");
            }

            // Ninguna and SinClave must go together; these two checks enforce the pairing in both
            // directions.
            if (model.TipoAutenticacion == "Ninguna" && model.OrigenClave != "SinClave")
            {
                ModelState.AddModelError("OrigenClave", "Seleccione Sin clave cuando la autenticación sea Ninguna.");
            }
            if (model.TipoAutenticacion != "Ninguna" && model.OrigenClave == "SinClave")
            {
                ModelState.AddModelError("OrigenClave", "El tipo de autenticación seleccionado requiere una clave.");
            }
        }

        /// <summary>
        /// The option values must match the strings that ValidarOpciones and Guardar compare
        /// against, or a valid choice would be rejected.
        /// </summary>
        private void PrepararListas(string modo, string origen, string proveedor, string tipoAutenticacion)
        {
            ViewBag.Modo = new SelectList(new[]
            {
                new { Valor = "Manual", Texto = "Manual" },
                new { Valor = "Asistido", Texto = "Asistido" },
                new { Valor = "AutomaticoSupervisado", Texto = "Automático supervisado" }
            }, "Valor", "Texto", modo);
            ViewBag.OrigenClave = new SelectList(new[]
            {
                new { Valor = "VariableEntorno", Texto = "Variable de entorno (recomendado)" },
                new { Valor = "BaseDatosProtegida", Texto = "Base de datos cifrada con DPAPI" },
                new { Valor = "SinClave", Texto = "Sin clave (servidor local)" }
            }, "Valor", "Texto", origen);
            ViewBag.Proveedor = new SelectList(new[]
            {
                new { Valor = "OpenAI", Texto = "OpenAI" },
                new { Valor = "Anthropic", Texto = "Anthropic Claude" },
                new { Valor = "Gemini", Texto = "Google Gemini" },
                new { Valor = "OpenAICompatible", Texto = "API compatible con OpenAI / personalizada" }
            }, "Valor", "Texto", proveedor);
            ViewBag.TipoAutenticacion = new SelectList(new[]
            {
                new { Valor = "Bearer", Texto = "Bearer token" },
                new { Valor = "Encabezado", Texto = "Encabezado personalizado" },
                new { Valor = "Ninguna", Texto = "Ninguna (servidor local)" }
            }, "Valor", "Texto", tipoAutenticacion);
        }

        /// <summary>
        /// Returns null when no active user has the current identity name, and the audit and log
        /// rows then store a null user.
        /// </summary>
        private int? ObtenerUsuarioId()
        {
            return _db.Usuarios
                .Where(u => u.UserName == User.Identity.Name && u.Activo)
                .Select(u => (int?)u.UsuarioId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Null or empty input comes back unchanged; a 700-character message comes back as its
        /// first 500 characters.
        /// </summary>
        private static string Limitar(string valor, int maximo)
        {
            if (string.IsNullOrEmpty(valor))
            {
                return valor;
            }
            return valor.Substring(0, Math.Min(valor.Length, maximo));
        }

        /// <summary>
        /// The context is released only on managed disposal, before the base controller cleanup.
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
