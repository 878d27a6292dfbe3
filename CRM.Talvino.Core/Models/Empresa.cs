/*
 * Represents a tenant company in the SaaS, with its identity and contact data, WhatsApp
 * identifiers, subscription state and trial dates, plan code and limits, and feature switches. It
 * also holds the users, roles, parameters and integrations attached to it. EstaOperativa combines
 * Activo with EstadoSaaS to say whether the company can operate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CRM.Talvino.Core.Models
{
    public class Empresa
    {
        /// <summary>
        /// All four collections start as empty HashSets so a new company can receive members
        /// without null checks.
        /// </summary>
        public Empresa()
        {
            Usuarios = new HashSet<UsuarioEmpresa>();
            RolesUsuarios = new HashSet<UsuarioEmpresaRol>();
            Parametros = new HashSet<EmpresaParametro>();
            Integraciones = new HashSet<EmpresaIntegracion>();
        }

        public int EmpresaId { get; set; }

        /// <summary>
        /// Nullable, so a company can exist with no plan. Nothing in this class keeps PlanCodigo or
        /// the limits below in step with the plan row.
        /// </summary>
        public int? PlanSaaSId { get; set; }

        [Required]
        [StringLength(200)]
        public string NombreComercial { get; set; }

        [StringLength(250)]
        public string RazonSocial { get; set; }

        [StringLength(50)]
        public string RUC { get; set; }

        [EmailAddress]
        [StringLength(150)]
        public string Email { get; set; }

        [StringLength(50)]
        public string Telefono { get; set; }

        [StringLength(50)]
        public string WhatsApp { get; set; }

        [StringLength(200)]
        public string Dominio { get; set; }

        [StringLength(100)]
        public string Subdominio { get; set; }

        [StringLength(300)]
        public string UrlBase { get; set; }

        [StringLength(500)]
        public string LogoUrl { get; set; }

        [StringLength(100)]
        public string WhatsAppPhoneNumberId { get; set; }

        [StringLength(100)]
        public string WhatsAppWabaId { get; set; }

        [StringLength(50)]
        public string EstadoSaaS { get; set; }

        [StringLength(50)]
        public string OrigenAlta { get; set; }

        public bool PermiteAutoservicio { get; set; }
        public bool RequiereVerificacion { get; set; }

        public DateTime? FechaInicioPrueba { get; set; }
        public DateTime? FechaFinPrueba { get; set; }
        public DateTime? FechaInicioSuscripcion { get; set; }
        public DateTime? FechaProximoVencimiento { get; set; }

        [StringLength(50)]
        public string PlanCodigo { get; set; }

        /// <summary>
        /// These limits are nullable, and null means no value is stored here for that limit.
        /// </summary>
        public int? LimiteUsuarios { get; set; }
        public int? LimiteLeads { get; set; }
        public int? LimiteMensajesWhatsAppMensual { get; set; }

        public bool IAEnabled { get; set; }
        public bool WhatsAppEnabled { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }

        public DateTime? FechaModificacion { get; set; }

        /// <summary>
        /// Computed and not stored as a column. It is true only when Activo is true and EstadoSaaS
        /// is none of Suspendida, Vencida or Cancelada, compared ignoring case, so a null or empty
        /// EstadoSaaS counts as operative. Example: Activo true with EstadoSaaS "vencida" gives
        /// false, and Activo true with "Activa" gives true.
        /// </summary>
        [NotMapped]
        public bool EstaOperativa =>
            Activo &&
            !string.Equals(EstadoSaaS, "Suspendida", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(EstadoSaaS, "Vencida", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(EstadoSaaS, "Cancelada", StringComparison.OrdinalIgnoreCase);

        public virtual ICollection<UsuarioEmpresa> Usuarios { get; set; }
        public virtual ICollection<UsuarioEmpresaRol> RolesUsuarios { get; set; }
        public virtual PlanSaaS PlanSaaS { get; set; }
        public virtual ICollection<EmpresaParametro> Parametros { get; set; }
        public virtual ICollection<EmpresaIntegracion> Integraciones { get; set; }
    }
}
