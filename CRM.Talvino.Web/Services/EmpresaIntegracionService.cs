/*
 * Reads and writes per-company integration settings for WhatsApp Cloud API and the Gemini/OpenAI
 * providers, and turns them into ready-to-use configuration objects. Each setting is stored as a
 * key/value parameter on an integration row. Secret parameters are stored only in encrypted form
 * through the optional encryption service, while plain ones stay as text. ObtenerWhatsApp and
 * ObtenerIA layer parameter defaults, an app-settings fallback and the company's own feature
 * flags. No method here calls SaveChanges, so created integrations and edited parameters persist
 * only when the caller saves the shared context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Services
{
    public sealed class EmpresaIntegracionService
    {
        /// <summary>
        /// Integration type names as stored in TipoIntegracion; Gemini and OpenAI double as the
        /// provider name written into ConfiguracionIA.
        /// </summary>
        public const string WhatsAppCloudApi = "WhatsAppCloudApi";
        public const string Gemini = "Gemini";
        public const string OpenAI = "OpenAI";

        private readonly CrmDbContext _db;
        private readonly SecretEncryptionService _encryption;

        /// <summary>
        /// encryption may be null; only operations that read or write secret values then fail,
        /// through RequerirCifrado.
        /// </summary>
        public EmpresaIntegracionService(CrmDbContext db, SecretEncryptionService encryption)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
            _encryption = encryption;
        }

        /// <summary>
        /// Returns the active integration of this type, preferring EsPrincipal and then the lowest
        /// id, with parameters eager-loaded; null when none is active.
        /// </summary>
        public EmpresaIntegracion ObtenerActiva(int empresaId, string tipoIntegracion)
        {
            return _db.EmpresaIntegraciones
                .Include(i => i.Parametros)
                .Where(i => i.EmpresaId == empresaId && i.TipoIntegracion == tipoIntegracion && i.Activa)
                .OrderByDescending(i => i.EsPrincipal)
                .ThenBy(i => i.EmpresaIntegracionId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Finds the principal integration of the type whether active or not; otherwise it adds a
        /// new inactive principal one in "Produccion" to the context so the caller can attach
        /// parameters before saving.
        /// </summary>
        public EmpresaIntegracion ObtenerOCrear(int empresaId, string tipoIntegracion, string nombre, int? usuarioId)
        {
            var integracion = _db.EmpresaIntegraciones
                .Include(i => i.Parametros)
                .FirstOrDefault(i => i.EmpresaId == empresaId
                    && i.TipoIntegracion == tipoIntegracion
                    && i.EsPrincipal);
            if (integracion != null) return integracion;

            integracion = new EmpresaIntegracion
            {
                EmpresaId = empresaId,
                TipoIntegracion = tipoIntegracion,
                Nombre = nombre,
                Entorno = "Produccion",
                Activa = false,
                EsPrincipal = true,
                FechaCreacion = DateTime.Now,
                UsuarioModificacionId = usuarioId
            };
            _db.EmpresaIntegraciones.Add(integracion);
            return integracion;
        }

        /// <summary>
        /// Upserts a parameter by key. For secrets the text column is always cleared:
        /// eliminarSecreto wipes the ciphertext, a non-blank valor replaces it, and a blank valor
        /// keeps the stored ciphertext, so an empty form field leaves the secret intact. For plain
        /// values any ciphertext is dropped, so turning a secret key into a plain one discards the
        /// old secret.
        /// </summary>
        public void GuardarParametro(
            EmpresaIntegracion integracion,
            string clave,
            string tipoDato,
            string valor,
            bool esSecreto,
            string descripcion,
            int? usuarioId,
            bool eliminarSecreto)
        {
            if (integracion == null) throw new ArgumentNullException("integracion");

            // Key lookup is an in-memory, case-sensitive comparison over the already loaded
            // Parametros.
            var parametro = integracion.Parametros.FirstOrDefault(p => p.Clave == clave);
            if (parametro == null)
            {
                parametro = new EmpresaIntegracionParametro { Clave = clave, FechaCreacion = DateTime.Now };
                integracion.Parametros.Add(parametro);
            }

            parametro.TipoDato = tipoDato;
            parametro.EsSecreto = esSecreto;
            parametro.Descripcion = descripcion;
            parametro.FechaModificacion = DateTime.Now;
            parametro.UsuarioModificacionId = usuarioId;

            if (esSecreto)
            {
                parametro.ValorTexto = null;
                if (eliminarSecreto)
                {
                    parametro.ValorCifrado = null;
                }
                else if (!string.IsNullOrWhiteSpace(valor))
                {
                    parametro.ValorCifrado = RequerirCifrado().Cifrar(valor);
                }
            }
            else
            {
                parametro.ValorTexto = valor;
                parametro.ValorCifrado = null;
            }
        }

        /// <summary>
        /// Null for a null integration or unknown key; a secret key is decrypted on every call and
        /// so needs the encryption service even if nothing is stored.
        /// </summary>
        public string ObtenerValor(EmpresaIntegracion integracion, string clave)
        {
            if (integracion == null) return null;
            var parametro = integracion.Parametros.FirstOrDefault(p => p.Clave == clave);
            if (parametro == null) return null;
            return parametro.EsSecreto
                ? RequerirCifrado().Descifrar(parametro.ValorCifrado)
                : parametro.ValorTexto;
        }

        /// <summary>
        /// Checks for stored ciphertext without decrypting, so it works without the encryption
        /// service; a key stored as plain text counts as false.
        /// </summary>
        public bool TieneSecreto(EmpresaIntegracion integracion, string clave)
        {
            var parametro = integracion == null
                ? null
                : integracion.Parametros.FirstOrDefault(p => p.Clave == clave && p.EsSecreto);
            return parametro != null && !string.IsNullOrWhiteSpace(parametro.ValorCifrado);
        }

        /// <summary>
        /// Null only when the company does not exist. With no active integration every value starts
        /// null and Enabled false. The Enabled parameter defaults to Activa, which is true whenever
        /// ObtenerActiva found a row.
        /// </summary>
        public WhatsAppEmpresaConfiguration ObtenerWhatsApp(int empresaId)
        {
            var empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == empresaId);
            if (empresa == null) return null;

            var integracion = ObtenerActiva(empresaId, WhatsAppCloudApi);
            var configuracion = new WhatsAppEmpresaConfiguration
            {
                EmpresaId = empresaId,
                EmpresaIntegracionId = integracion == null ? (int?)null : integracion.EmpresaIntegracionId,
                Enabled = integracion != null && Booleano(ObtenerValor(integracion, "Enabled"), integracion.Activa),
                ModoPrueba = integracion != null && Booleano(ObtenerValor(integracion, "ModoPrueba"), false),
                ApiVersion = ObtenerValor(integracion, "ApiVersion"),
                PhoneNumberId = ObtenerValor(integracion, "PhoneNumberId"),
                WhatsAppBusinessAccountId = ObtenerValor(integracion, "WhatsAppBusinessAccountId"),
                WebhookVerifyToken = ObtenerValor(integracion, "WebhookVerifyToken"),
                WebhookPublicUrl = ObtenerValor(integracion, "WebhookPublicUrl"),
                NumeroPrueba = ObtenerValor(integracion, "NumeroPrueba"),
                NombreNumero = ObtenerValor(integracion, "NombreNumero"),
                AccessToken = ObtenerValor(integracion, "AccessToken"),
                AppSecret = ObtenerValor(integracion, "AppSecret")
            };

            // Only for company id 1, and only when App:AllowLegacyIntegrationFallback parses as
            // true: blank values are filled from the WhatsAppCloudApi:* app settings while
            // database values win. UsaFallbackLegacy is true when either secret is absent from the
            // database.
            if (empresaId == 1 && PermitirFallbackLegacy())
            {
                configuracion.ApiVersion = PrimerValor(configuracion.ApiVersion, System.Configuration.ConfigurationManager.AppSettings["WhatsAppCloudApi:ApiVersion"]);
                configuracion.PhoneNumberId = PrimerValor(configuracion.PhoneNumberId, System.Configuration.ConfigurationManager.AppSettings["WhatsAppCloudApi:PhoneNumberId"]);
                configuracion.WebhookVerifyToken = PrimerValor(configuracion.WebhookVerifyToken, System.Configuration.ConfigurationManager.AppSettings["WhatsAppCloudApi:WebhookVerifyToken"]);
                configuracion.AccessToken = PrimerValor(configuracion.AccessToken, System.Configuration.ConfigurationManager.AppSettings["WhatsAppCloudApi:AccessToken"]);
                configuracion.AppSecret = PrimerValor(configuracion.AppSecret, System.Configuration.ConfigurationManager.AppSettings["WhatsAppCloudApi:AppSecret"]);
                bool enabledLegacy;
                // The app setting can only turn Enabled on: a database true stays, while false or
                // missing lets a parseable setting decide.
                if (!configuracion.Enabled && bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["WhatsAppCloudApi:Enabled"], out enabledLegacy))
                    configuracion.Enabled = enabledLegacy;
                configuracion.UsaFallbackLegacy = integracion == null || !TieneSecreto(integracion, "AccessToken") || !TieneSecreto(integracion, "AppSecret");
            }

            var planOverride = integracion != null && Booleano(ObtenerValor(integracion, "PlanOverride"), false);
            // Final gate: the integration stays disabled unless the company has WhatsAppEnabled or
            // the PlanOverride parameter parses as true.
            configuracion.Enabled = configuracion.Enabled && (empresa.WhatsAppEnabled || planOverride);
            return configuracion;
        }

        /// <summary>
        /// Maps a phone number id and business account id to a company. Each is matched first
        /// against integration parameters, then against active companies' own columns. Conflicting
        /// matches give null; otherwise whichever matched wins, e.g. phone→3 and no account match
        /// gives 3, phone→3 and account→5 gives null.
        /// </summary>
        public int? ResolverEmpresaWhatsApp(string phoneNumberId, string wabaId)
        {
            var porPhone = ResolverPorParametro("PhoneNumberId", phoneNumberId);
            var porWaba = ResolverPorParametro("WhatsAppBusinessAccountId", wabaId);
            if (!porPhone.HasValue && !string.IsNullOrWhiteSpace(phoneNumberId))
                porPhone = _db.Empresas.Where(e => e.Activo && e.WhatsAppPhoneNumberId == phoneNumberId)
                    .Select(e => (int?)e.EmpresaId).FirstOrDefault();
            if (!porWaba.HasValue && !string.IsNullOrWhiteSpace(wabaId))
                porWaba = _db.Empresas.Where(e => e.Activo && e.WhatsAppWabaId == wabaId)
                    .Select(e => (int?)e.EmpresaId).FirstOrDefault();
            if (porPhone.HasValue && porWaba.HasValue && porPhone.Value != porWaba.Value) return null;
            return porPhone ?? porWaba;
        }

        public IList<WhatsAppEmpresaConfiguration> ObtenerWhatsAppActivas()
        {
            // Ids are materialized first so ObtenerWhatsApp runs as ordinary code per company,
            // each with its own queries; missing or disabled results are dropped.
            return _db.Empresas.Where(e => e.Activo).Select(e => e.EmpresaId).ToList()
                .Select(ObtenerWhatsApp).Where(c => c != null && c.Enabled).ToList();
        }

        /// <summary>
        /// An active Gemini or OpenAI integration (principal first, then lowest id) is used when
        /// its Enabled parameter is not false. It returns null, with no fallback, if the company
        /// lacks IAEnabled and PlanOverride is not true. Otherwise the first ConfiguracionesIA row
        /// is used, only when IAEnabled is set.
        /// </summary>
        public ConfiguracionIAEmpresa ObtenerIA(int empresaId)
        {
            var empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == empresaId);
            if (empresa == null) return null;
            var integracion = _db.EmpresaIntegraciones
                .Include(i => i.Parametros)
                .Where(i => i.EmpresaId == empresaId && i.Activa && (i.TipoIntegracion == Gemini || i.TipoIntegracion == OpenAI))
                .OrderByDescending(i => i.EsPrincipal)
                .ThenBy(i => i.EmpresaIntegracionId)
                .FirstOrDefault();
            if (integracion != null && Booleano(ObtenerValor(integracion, "Enabled"), integracion.Activa))
            {
                if (!empresa.IAEnabled && !Booleano(ObtenerValor(integracion, "PlanOverride"), false))
                    return null;
                var proveedor = integracion.TipoIntegracion == Gemini ? Gemini : OpenAI;
                int cuota, timeout;
                // Failed parses leave 0, so missing or invalid values reach the defaults: quota ≤
                // 0 becomes 100, and a timeout under 5 becomes 30 (e.g. "3" → 30, "60" → 60).
                int.TryParse(ObtenerValor(integracion, "MaxSolicitudesDiarias"), out cuota);
                int.TryParse(ObtenerValor(integracion, "Timeout"), out timeout);
                return new ConfiguracionIAEmpresa
                {
                    Integracion = integracion,
                    ApiKey = ObtenerValor(integracion, "ApiKey"),
                    Configuracion = new ConfiguracionIA
                    {
                        EmpresaId = empresaId,
                        Habilitado = true,
                        Modo = "Asistido",
                        Proveedor = proveedor,
                        Modelo = PrimerValor(ObtenerValor(integracion, "Modelo"), CatalogoProveedoresIA.ModeloPredeterminado(proveedor)),
                        EndpointApi = ObtenerValor(integracion, "BaseUrl"),
                        TipoAutenticacion = CatalogoProveedoresIA.AutenticacionPredeterminada(proveedor),
                        MaxSolicitudesDiarias = cuota > 0 ? cuota : 100,
                        TimeoutSegundos = timeout >= 5 ? timeout : 30
                    }
                };
            }

            if (!empresa.IAEnabled) return null;
            var configuracion = _db.ConfiguracionesIA.Where(c => c.EmpresaId == empresaId)
                .OrderBy(c => c.ConfiguracionIAId).FirstOrDefault();
            return configuracion == null ? null : new ConfiguracionIAEmpresa
            {
                Configuracion = configuracion,
                ApiKey = ProtectorClaveIA.Resolver(configuracion)
            };
        }

        /// <summary>
        /// Matches only non-secret, exactly equal parameter text on active WhatsApp integrations of
        /// active companies; blank input gives null, and with several matches the unordered first
        /// row wins.
        /// </summary>
        private int? ResolverPorParametro(string clave, string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return null;
            return _db.EmpresaIntegracionParametros
                .Where(p => p.EmpresaIntegracion.Activa && p.EmpresaIntegracion.TipoIntegracion == WhatsAppCloudApi
                    && p.Clave == clave && !p.EsSecreto && p.ValorTexto == valor
                    && p.EmpresaIntegracion.Empresa.Activo)
                .Select(p => (int?)p.EmpresaIntegracion.EmpresaId)
                .FirstOrDefault();
        }

        private SecretEncryptionService RequerirCifrado()
        {
            if (_encryption == null)
                throw new InvalidOperationException("No está configurada la clave maestra de cifrado.");
            return _encryption;
        }

        /// <summary>
        /// bool.TryParse accepts "true"/"false" in any case; null, blank or other text yields the
        /// default.
        /// </summary>
        private static bool Booleano(string valor, bool predeterminado)
        {
            bool resultado;
            return bool.TryParse(valor, out resultado) ? resultado : predeterminado;
        }

        private static bool PermitirFallbackLegacy()
        {
            bool permitir;
            return bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["App:AllowLegacyIntegrationFallback"], out permitir) && permitir;
        }

        /// <summary>
        /// First non-blank value, untrimmed, or null when all are blank.
        /// </summary>
        private static string PrimerValor(params string[] valores)
        {
            return valores.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }
    }
}
