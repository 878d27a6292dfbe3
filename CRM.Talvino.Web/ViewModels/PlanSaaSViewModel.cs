/*
 * Defines the plan models: a list row with a count of active companies, the editable plan form,
 * and a detail page that wraps that form with company counts and timestamps. The edit form keeps
 * the loaded code in CodigoOriginal so that a changed Codigo can be compared against it.
 * ConfirmarCambioCodigo carries the user's explicit acknowledgement of that change. The attributes
 * themselves do not enforce any link between the two fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace CRM.Talvino.Web.ViewModels
{
    // Resúmenes y ViewModels de planes SaaS (SuperAdmin).

    public class PlanSaaSListaViewModel
    {
        public int PlanSaaSId { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public int? LimiteUsuarios { get; set; }
        public int? LimiteLeads { get; set; }
        public string WhatsAppModo { get; set; }
        public bool IAEnabled { get; set; }
        public bool WhatsAppEnabled { get; set; }
        public bool EsEnterprise { get; set; }
        public decimal? PrecioMensual { get; set; }
        public string Moneda { get; set; }
        public int Orden { get; set; }
        public bool VisibleEnRegistro { get; set; }
        public bool Activo { get; set; }
        public int EmpresasActivas { get; set; }
    }

    public class PlanSaaSEditarViewModel
    {
        public int PlanSaaSId { get; set; }

        [Required(ErrorMessage = "Ingrese el código.")]
        [StringLength(50)]
        public string Codigo { get; set; }

        [Required(ErrorMessage = "Ingrese el nombre.")]
        [StringLength(150)]
        public string Nombre { get; set; }

        [StringLength(500)]
        public string Descripcion { get; set; }

        /// <summary>
        /// Because the range starts at 1, a value of 0 is rejected with this message, while null
        /// skips the check and passes.
        /// </summary>
        [Range(1, int.MaxValue, ErrorMessage = "El límite debe ser mayor a cero.")]
        [Display(Name = "Límite de usuarios")]
        public int? LimiteUsuarios { get; set; }

        [Range(1, int.MaxValue, ErrorMessage = "El límite debe ser mayor a cero.")]
        [Display(Name = "Límite de leads")]
        public int? LimiteLeads { get; set; }

        /// <summary>
        /// Required, but with no length cap or list of allowed values, so any non-blank text
        /// passes.
        /// </summary>
        [Required]
        [Display(Name = "Modo de WhatsApp")]
        public string WhatsAppModo { get; set; }

        [Display(Name = "IA habilitada")]
        public bool IAEnabled { get; set; }

        [Display(Name = "WhatsApp habilitado")]
        public bool WhatsAppEnabled { get; set; }

        [Display(Name = "Es Enterprise")]
        public bool EsEnterprise { get; set; }

        [Display(Name = "Permite límites personalizados")]
        public bool PermiteLimitesPersonalizados { get; set; }

        /// <summary>
        /// The bounds are parsed as decimals: null and 0 pass, and -1 fails with the "cannot be
        /// negative" message.
        /// </summary>
        [Range(typeof(decimal), "0", "9999999999999999", ErrorMessage = "El precio no puede ser negativo.")]
        [Display(Name = "Precio mensual")]
        public decimal? PrecioMensual { get; set; }

        /// <summary>
        /// Free text of up to 10 characters; no list of currency codes is checked here.
        /// </summary>
        [StringLength(10)]
        public string Moneda { get; set; }

        /// <summary>
        /// A non-negative ordering value; 0 is allowed and negatives fail.
        /// </summary>
        [Range(0, int.MaxValue)]
        public int Orden { get; set; }

        [Display(Name = "Visible en registro futuro")]
        public bool VisibleEnRegistro { get; set; }

        public bool Activo { get; set; }

        /// <summary>Código original (para detectar cambios).</summary>
        public string CodigoOriginal { get; set; }

        /// <summary>Se requiere confirmar explícitamente el cambio de Código.</summary>
        [Display(Name = "Confirmo el cambio de código en empresas asignadas")]
        public bool ConfirmarCambioCodigo { get; set; }
    }

    public class PlanSaaSDetalleViewModel
    {
        /// <summary>
        /// The detail page reuses the edit form model, so it shows the same plan fields that the
        /// form edits.
        /// </summary>
        public PlanSaaSEditarViewModel Plan { get; set; }
        public int EmpresasAsignadas { get; set; }
        public int EmpresasActivas { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
    }
}
