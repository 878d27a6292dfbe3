using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace CRM.Talvino.Web.ViewModels
{
    /// <summary>
    /// Configuración WhatsApp Cloud API (oficial) por empresa.
    /// AccessToken y AppSecret no se muestran completos: la UI recibe
    /// *Configurado + *Enmascarado y, para reemplazarlos, se escribe el
    /// valor nuevo en un campo propio aparte (*Nuevo).
    /// </summary>
    public class WhatsAppIntegracionViewModel
    {
        /// <summary>
        /// Null when the company has no integration record of its own yet.
        /// </summary>
        public int? EmpresaIntegracionId { get; set; }
        public string EmpresaNombre { get; set; }
        public bool PlanIncluido { get; set; }
        /// <summary>
        /// When false, the view should not offer the secret fields.
        /// </summary>
        public bool PuedeEditarSecretos { get; set; }

        [Display(Name = "Integración activa")]
        public bool Activa { get; set; }

        /// <summary>
        /// Required on every save, even when only a secret is changed.
        /// </summary>
        [Required]
        [StringLength(30)]
        [Display(Name = "Versión API")]
        public string ApiVersion { get; set; }

        [Required]
        [StringLength(100)]
        public string PhoneNumberId { get; set; }

        [StringLength(100)]
        [Display(Name = "WABA ID")]
        public string WhatsAppBusinessAccountId { get; set; }

        [StringLength(250)]
        [Display(Name = "Token de verificación webhook")]
        public string WebhookVerifyToken { get; set; }

        [StringLength(500)]
        [Url]
        [Display(Name = "URL pública webhook")]
        public string WebhookPublicUrl { get; set; }

        /// <summary>
        /// When set, sending is meant to be restricted to NumeroPrueba.
        /// </summary>
        [Display(Name = "Modo de prueba")]
        public bool ModoPrueba { get; set; }

        [StringLength(50)]
        [Display(Name = "Número autorizado de prueba")]
        public string NumeroPrueba { get; set; }

        [StringLength(150)]
        [Display(Name = "Nombre del número")]
        public string NombreNumero { get; set; }

        // AccessToken — ingreso nuevo (opcional, reemplaza al actual al guardar)
        [DataType(DataType.Password)]
        [StringLength(2000)]
        [Display(Name = "Nuevo AccessToken")]
        public string AccessTokenNuevo { get; set; }

        // AppSecret — ingreso nuevo (opcional, reemplaza al actual al guardar)
        [DataType(DataType.Password)]
        [StringLength(500)]
        [Display(Name = "Nuevo AppSecret")]
        public string AppSecretNuevo { get; set; }

        // Estado actual (sólo lectura, enmascarado)
        public bool AccessTokenConfigurado { get; set; }
        public bool AppSecretConfigurado { get; set; }
        /// <summary>
        /// Display-only values. Never bind them back into the stored secret.
        /// </summary>
        public string AccessTokenEnmascarado { get; set; }
        public string AppSecretEnmascarado { get; set; }

        /// <summary>
        /// Deleting a secret requires this flag together with ConfirmarEliminarSecretos.
        /// </summary>
        public bool EliminarAccessToken { get; set; }
        public bool EliminarAppSecret { get; set; }
        /// <summary>
        /// A second confirmation guards against accidental deletion.
        /// </summary>
        public bool ConfirmarEliminarSecretos { get; set; }

        /// <summary>True cuando la empresa no tiene integración propia y
        /// se está mostrando información del sistema anterior.</summary>
        public bool UsaFallbackLegacy { get; set; }

        public DateTime? FechaUltimaPrueba { get; set; }
        public bool? UltimaPruebaExitosa { get; set; }
        public string MensajeUltimaPrueba { get; set; }
    }
}
