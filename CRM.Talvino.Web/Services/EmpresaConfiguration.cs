/*
 * Holds per-company settings, a WhatsApp settings shape and an AI settings bundle.
 * EmpresaParametroService reads and writes EmpresaParametro rows through the shared CrmDbContext,
 * keyed by company, group and key. Values flagged as secret go through SecretEncryptionService and
 * are kept only in ValorCifrado, while plain values live in ValorTexto. The encryption service may
 * be null, and that only fails when a secret is actually read or written.
 */
using System;
using System.Linq;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Services
{
    public sealed class EmpresaParametroService
    {
        private readonly CrmDbContext _db;
        private readonly SecretEncryptionService _encryption;

        /// <summary>
        /// The encryption service may be null on purpose, so non-secret parameters still work when
        /// no master key is configured; the null check is deferred to RequerirCifrado.
        /// </summary>
        public EmpresaParametroService(CrmDbContext db, SecretEncryptionService encryption)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
            _encryption = encryption;
        }

        /// <summary>
        /// Only active rows match, so a deactivated parameter reads as absent (null) even though
        /// Guardar can still find and reuse it.
        /// </summary>
        public EmpresaParametro Obtener(int empresaId, string grupo, string clave)
        {
            return _db.EmpresaParametros.FirstOrDefault(p =>
                p.EmpresaId == empresaId &&
                p.Activo &&
                p.Grupo == grupo &&
                p.Clave == clave);
        }

        /// <summary>
        /// Returns null when the parameter is missing or inactive. For secrets it decrypts
        /// ValorCifrado, which throws if the ciphertext is corrupt or no encryption service exists.
        /// </summary>
        public string ObtenerValor(int empresaId, string grupo, string clave)
        {
            var parametro = Obtener(empresaId, grupo, clave);
            if (parametro == null) return null;
            if (!parametro.EsSecreto) return parametro.ValorTexto;
            return RequerirCifrado().Descifrar(parametro.ValorCifrado);
        }

        /// <summary>
        /// Upserts the row and only tracks changes on the context; nothing is persisted until the
        /// caller saves the context.
        /// </summary>
        public EmpresaParametro Guardar(
            int empresaId,
            string grupo,
            string clave,
            string tipoDato,
            string valor,
            bool esSecreto,
            string descripcion,
            int? usuarioId,
            bool eliminarSecreto)
        {
            // Unlike Obtener, this lookup ignores Activo, so saving an inactive key reuses and
            // reactivates its row instead of adding a duplicate.
            var parametro = _db.EmpresaParametros.FirstOrDefault(p =>
                p.EmpresaId == empresaId && p.Grupo == grupo && p.Clave == clave);
            if (parametro == null)
            {
                parametro = new EmpresaParametro
                {
                    EmpresaId = empresaId,
                    Grupo = grupo,
                    Clave = clave,
                    FechaCreacion = DateTime.Now
                };
                _db.EmpresaParametros.Add(parametro);
            }

            parametro.TipoDato = tipoDato;
            parametro.EsSecreto = esSecreto;
            parametro.Descripcion = descripcion;
            parametro.Activo = true;
            parametro.FechaModificacion = DateTime.Now;
            parametro.UsuarioModificacionId = usuarioId;
            // For a secret, a blank valor with eliminarSecreto false leaves the stored ciphertext
            // untouched, so a form can resubmit without re-entering the secret. eliminarSecreto
            // true clears it.
            if (esSecreto)
            {
                parametro.ValorTexto = null;
                if (eliminarSecreto) parametro.ValorCifrado = null;
                else if (!string.IsNullOrWhiteSpace(valor)) parametro.ValorCifrado = RequerirCifrado().Cifrar(valor);
            }
            else
            {
                // Switching a parameter from secret to plain drops any stored ciphertext.
                parametro.ValorTexto = valor;
                parametro.ValorCifrado = null;
            }
            return parametro;
        }

        private SecretEncryptionService RequerirCifrado()
        {
            if (_encryption == null) throw new InvalidOperationException("No está configurada la clave maestra de cifrado.");
            return _encryption;
        }
    }

    public sealed class WhatsAppEmpresaConfiguration
    {
        public int EmpresaId { get; set; }
        public int? EmpresaIntegracionId { get; set; }
        public bool Enabled { get; set; }
        public bool ModoPrueba { get; set; }
        public string ApiVersion { get; set; }
        public string PhoneNumberId { get; set; }
        public string WhatsAppBusinessAccountId { get; set; }
        public string WebhookVerifyToken { get; set; }
        public string WebhookPublicUrl { get; set; }
        public string NumeroPrueba { get; set; }
        public string NombreNumero { get; set; }
        public string AccessToken { get; set; }
        public string AppSecret { get; set; }
        public bool UsaFallbackLegacy { get; set; }
        /// <summary>
        /// Only Enabled, ApiVersion, PhoneNumberId and AccessToken are required. The webhook fields
        /// and AppSecret do not affect this flag.
        /// </summary>
        public bool CompletaParaEnvio
        {
            get
            {
                return Enabled &&
                       !string.IsNullOrWhiteSpace(ApiVersion) &&
                       !string.IsNullOrWhiteSpace(PhoneNumberId) &&
                       !string.IsNullOrWhiteSpace(AccessToken);
            }
        }
    }

    public sealed class ConfiguracionIAEmpresa
    {
        public ConfiguracionIA Configuracion { get; set; }
        public string ApiKey { get; set; }
        public EmpresaIntegracion Integracion { get; set; }
    }
}
