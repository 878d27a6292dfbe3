/*
 * Carries a company's AI provider settings for the edit form, keeping the key write-only: a new
 * key arrives in ApiKeyNueva, while the current key comes back only as ApiKeyConfigurada and
 * ApiKeyEnmascarada.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace CRM.Talvino.Web.ViewModels
{
    /// <summary>
    /// Configuración IA Cloud por empresa. Mismo patrón que
    /// WhatsAppIntegracionViewModel: el secreto (API Key) nunca se muestra
    /// completo y se recibe en un campo propio.
    /// </summary>
    public class IAIntegracionViewModel
    {
        public string EmpresaNombre { get; set; }
        public bool PlanIncluido { get; set; }
        public bool PuedeEditarSecretos { get; set; }
        public bool Activa { get; set; }

        [Required]
        [Display(Name = "Proveedor")]
        public string Proveedor { get; set; }

        [Required]
        [StringLength(100)]
        [Display(Name = "Modelo")]
        public string Modelo { get; set; }

        [StringLength(500)]
        [Url]
        [Display(Name = "URL base")]
        public string BaseUrl { get; set; }

        /// <summary>
        /// Range bounds are inclusive: 1 and 100000 pass and 0 fails, so a daily cap of zero cannot
        /// be entered.
        /// </summary>
        [Range(1, 100000)]
        [Display(Name = "Solicitudes diarias")]
        public int MaxSolicitudesDiarias { get; set; }

        [Range(0, 2)]
        [Display(Name = "Temperatura")]
        public decimal Temperatura { get; set; }

        /// <summary>
        /// Accepts 5 through 120 seconds inclusive; 4 or 121 fails validation.
        /// </summary>
        [Range(5, 120)]
        [Display(Name = "Timeout (segundos)")]
        public int Timeout { get; set; }

        [DataType(DataType.Password)]
        [StringLength(2000)]
        [Display(Name = "Nueva API Key")]
        public string ApiKeyNueva { get; set; }

        public bool ApiKeyConfigurada { get; set; }
        public string ApiKeyEnmascarada { get; set; }

        public bool EliminarApiKey { get; set; }
        /// <summary>
        /// A separate confirmation flag for EliminarApiKey; both are plain bools, and no attribute
        /// ties one to the other.
        /// </summary>
        public bool ConfirmarEliminarSecreto { get; set; }

        /// <summary>
        /// The date and the nullable result together record the last connection test; a null result
        /// means none is stored.
        /// </summary>
        public DateTime? FechaUltimaPrueba { get; set; }
        public bool? UltimaPruebaExitosa { get; set; }
        public string MensajeUltimaPrueba { get; set; }
    }
}
