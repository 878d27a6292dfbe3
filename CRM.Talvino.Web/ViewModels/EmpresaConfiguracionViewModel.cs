/*
 * Shapes a company's configuration screen. The index model pairs the Empresa entity with its
 * EmpresaParametro rows and one summary row per integration. A separate form model carries the
 * general parameters and relies only on data annotations for validation. Nothing in these classes
 * reads or writes storage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using CRM.Talvino.Core.Models;

namespace CRM.Talvino.Web.ViewModels
{
    public class EmpresaConfiguracionIndexViewModel
    {
        public Empresa Empresa { get; set; }
        public IList<EmpresaParametro> Parametros { get; set; }
        public IList<EmpresaIntegracionResumenViewModel> Integraciones { get; set; }
    }

    public class EmpresaIntegracionResumenViewModel
    {
        public string Tipo { get; set; }
        public string Nombre { get; set; }
        public string Entorno { get; set; }
        public bool Activa { get; set; }
        public bool EsPrincipal { get; set; }

        /// <summary>Configurada / Incompleta / No configurada.</summary>
        public string EstadoConfiguracion { get; set; }

        public DateTime? FechaUltimaPrueba { get; set; }
        /// <summary>
        /// Nullable, so three states exist: no recorded result (null), last test passed (true) and
        /// last test failed (false).
        /// </summary>
        public bool? UltimaPruebaExitosa { get; set; }

        /// <summary>Acción sugerida (ej.: "Configurar", "Editar").</summary>
        public string Accion { get; set; }
    }

    /// <summary>
    /// Parámetros generales por empresa (configuración no sensible).
    /// </summary>
    public class EmpresaParametrosGeneralesViewModel
    {
        public bool MostrarLandingProductosTalvino { get; set; }

        /// <summary>
        /// Url, EmailAddress and StringLength all accept null, so every field in this form can be
        /// left empty. They reject only a value that is present and malformed or too long, such as
        /// a 301-character UrlBase.
        /// </summary>
        [Display(Name = "URL base")]
        [StringLength(300)]
        [Url]
        public string UrlBase { get; set; }

        [Display(Name = "Política de privacidad")]
        [StringLength(500)]
        [Url]
        public string UrlPoliticaPrivacidad { get; set; }

        [Display(Name = "Términos y condiciones")]
        [StringLength(500)]
        [Url]
        public string UrlTerminos { get; set; }

        [Display(Name = "Email de atención al cliente")]
        [StringLength(150)]
        [EmailAddress]
        public string EmailSoporte { get; set; }

        /// <summary>
        /// Unlike EmailSoporte, this field has only a length cap, so any text of up to 50
        /// characters is accepted.
        /// </summary>
        [Display(Name = "WhatsApp de atención al cliente")]
        [StringLength(50)]
        public string WhatsAppSoporte { get; set; }

        [Display(Name = "Nombre comercial público")]
        [StringLength(200)]
        public string NombreComercialPublico { get; set; }

        [Display(Name = "Landing PetClinic")]
        [StringLength(500)]
        [Url]
        public string UrlLandingPetClinic { get; set; }

        [Display(Name = "Landing Sigmun")]
        [StringLength(500)]
        [Url]
        public string UrlLandingSigmun { get; set; }

        [Display(Name = "Landing Sigpro")]
        [StringLength(500)]
        [Url]
        public string UrlLandingSigpro { get; set; }

        [Display(Name = "Horario de atención")]
        [StringLength(250)]
        public string HorarioAtencion { get; set; }

        [Display(Name = "Firma comercial")]
        [StringLength(500)]
        public string MensajeFirma { get; set; }

        [Display(Name = "Vendedor predeterminado")]
        [StringLength(150)]
        public string NombreVendedorDefault { get; set; }
    }
}
