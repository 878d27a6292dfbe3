/*
 * Holds the company models: a flat list row, the editable company form, a detail page, a form for
 * assigning a user to a company, a plan summary and a per-user row. The detail page wraps the edit
 * form together with consumption data, the company's users and permission flags. Only the edit and
 * assign forms carry validation attributes; the other classes just carry data for display.
 * EmpresaDetalleViewModel reuses EmpresaEditarViewModel as its Empresa property, so a field added
 * to the edit form is also available on the detail page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace CRM.Talvino.Web.ViewModels
{
    // Resúmenes y ViewModels de empresas (SuperAdmin).

    public class EmpresaListaViewModel
    {
        public int EmpresaId { get; set; }
        public string NombreComercial { get; set; }
        public string RazonSocial { get; set; }
        public string RUC { get; set; }
        public string EstadoSaaS { get; set; }
        public string PlanNombre { get; set; }
        public int? LimiteUsuarios { get; set; }
        public int? LimiteLeads { get; set; }
        public bool WhatsAppEnabled { get; set; }
        public bool IAEnabled { get; set; }
        public bool Activo { get; set; }
        public int UsuariosActivos { get; set; }
    }

    public class EmpresaEditarViewModel
    {
        public int EmpresaId { get; set; }

        /// <summary>
        /// This is the form's only required field. A missing name fails with this message, while
        /// every other string here is optional and checked only for length or format.
        /// </summary>
        [Required(ErrorMessage = "Ingrese el nombre comercial.")]
        [StringLength(200)]
        [Display(Name = "Nombre comercial")]
        public string NombreComercial { get; set; }

        [StringLength(250)]
        [Display(Name = "Razón social")]
        public string RazonSocial { get; set; }

        [StringLength(50)]
        public string RUC { get; set; }

        [EmailAddress(ErrorMessage = "Ingrese un email válido.")]
        [StringLength(150)]
        public string Email { get; set; }

        [StringLength(50)]
        [Display(Name = "Teléfono")]
        public string Telefono { get; set; }

        [StringLength(50)]
        public string WhatsApp { get; set; }

        [StringLength(200)]
        public string Dominio { get; set; }

        [StringLength(100)]
        public string Subdominio { get; set; }

        /// <summary>
        /// This field has no Url attribute, so only its length is checked: any text of up to 300
        /// characters passes.
        /// </summary>
        [StringLength(300)]
        [Display(Name = "URL base")]
        public string UrlBase { get; set; }

        [StringLength(500)]
        [Display(Name = "URL del logo")]
        public string LogoUrl { get; set; }

        [StringLength(50)]
        [Display(Name = "Estado SaaS")]
        public string EstadoSaaS { get; set; }

        [StringLength(50)]
        [Display(Name = "Origen del alta")]
        public string OrigenAlta { get; set; }

        /// <summary>
        /// Nullable with no Required, so validation passes when no plan is selected.
        /// </summary>
        [Display(Name = "Plan contratado")]
        public int? PlanSaaSId { get; set; }

        /// <summary>Nombre del plan (sólo lectura, informativo).</summary>
        public string PlanNombre { get; set; }

        /// <summary>
        /// The range starts at 0, so zero is accepted here, whereas the plan form's limits start at
        /// 1. Null skips the check entirely.
        /// </summary>
        [Range(0, int.MaxValue)]
        [Display(Name = "Límite de usuarios")]
        public int? LimiteUsuarios { get; set; }

        [Range(0, int.MaxValue)]
        [Display(Name = "Límite de leads")]
        public int? LimiteLeads { get; set; }

        [Range(0, int.MaxValue)]
        [Display(Name = "Límite mensual de WhatsApp")]
        public int? LimiteMensajesWhatsAppMensual { get; set; }

        [Display(Name = "IA habilitada")]
        public bool IAEnabled { get; set; }

        [Display(Name = "WhatsApp habilitado")]
        public bool WhatsAppEnabled { get; set; }

        [Display(Name = "Permite autoservicio")]
        public bool PermiteAutoservicio { get; set; }

        [Display(Name = "Requiere verificación")]
        public bool RequiereVerificacion { get; set; }

        public bool Activo { get; set; }
    }

    public class EmpresaDetalleViewModel
    {
        public EmpresaEditarViewModel Empresa { get; set; }
        /// <summary>
        /// The type is written with its full namespace because the Services namespace is not
        /// imported in this file.
        /// </summary>
        public CRM.Talvino.Web.Services.SaaSResumenConsumo ResumenConsumo { get; set; }
        public IList<EmpresaUsuarioViewModel> Usuarios { get; set; }
        public bool EsSuperAdministrador { get; set; }
        public bool PuedeEditarUsuarios { get; set; }
        public bool PuedeEditarRoles { get; set; }
    }

    public class EmpresaAsignarUsuarioViewModel
    {
        public int EmpresaId { get; set; }

        /// <summary>Asignar a un usuario existente por ID.</summary>
        [Display(Name = "Usuario existente")]
        public int? UsuarioId { get; set; }

        /// <summary>O localizar/asignar por nombre de usuario.</summary>
        [StringLength(100)]
        [Display(Name = "Nombre de usuario")]
        public string UserName { get; set; }

        /// <summary>
        /// Required on an int cannot reject a posted 0. Neither UsuarioId nor UserName is marked
        /// required, so a form with both left empty still passes validation.
        /// </summary>
        [Required(ErrorMessage = "Seleccione un rol.")]
        [Display(Name = "Rol en la empresa")]
        public int RolId { get; set; }

        [Display(Name = "Empresa principal")]
        public bool EsPrincipal { get; set; }
    }

    public class PlanSaaSResumenViewModel
    {
        public int PlanSaaSId { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public int? LimiteUsuarios { get; set; }
        public int? LimiteLeads { get; set; }
        public string WhatsAppModo { get; set; }
        public bool WhatsAppEnabled { get; set; }
        public bool IAEnabled { get; set; }
        public bool PermiteLimitesPersonalizados { get; set; }
        public bool Activo { get; set; }
    }

    /// <summary>
    /// Usuario de la empresa en su página de detalle; Roles son los nombres separados por coma.
    /// </summary>
    public class EmpresaUsuarioViewModel
    {
        public int UsuarioId { get; set; }

        public string UserName { get; set; }

        public string NombreCompleto { get; set; }

        public string Email { get; set; }

        public string Roles { get; set; }

        public bool Activo { get; set; }

        public bool EsPrincipal { get; set; }
    }
}
