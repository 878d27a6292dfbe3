/*
 * Defines a subscription plan with its code, name, user and lead limits, WhatsApp mode and feature
 * flags. It also holds an optional monthly price and currency, a display order and whether it is
 * shown at sign-up. Companies refer to it through Empresas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class PlanSaaS
    {
        public PlanSaaS()
        {
            Empresas = new HashSet<Empresa>();
        }

        public int PlanSaaSId { get; set; }

        [Required]
        [StringLength(50)]
        public string Codigo { get; set; }

        [Required]
        [StringLength(150)]
        public string Nombre { get; set; }

        [StringLength(500)]
        public string Descripcion { get; set; }

        /// <summary>
        /// Nullable limits. Nothing here ties them to the limits stored on each Empresa.
        /// </summary>
        public int? LimiteUsuarios { get; set; }
        public int? LimiteLeads { get; set; }

        [Required]
        [StringLength(50)]
        public string WhatsAppModo { get; set; }

        public bool IAEnabled { get; set; }
        public bool WhatsAppEnabled { get; set; }
        public bool EsEnterprise { get; set; }
        public bool PermiteLimitesPersonalizados { get; set; }

        /// <summary>
        /// Nullable, so a plan can have no listed price. Moneda is a separate free string of up to
        /// 10 characters.
        /// </summary>
        public decimal? PrecioMensual { get; set; }

        [StringLength(10)]
        public string Moneda { get; set; }

        public int Orden { get; set; }
        public bool VisibleEnRegistro { get; set; }

        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }

        public virtual ICollection<Empresa> Empresas { get; set; }
    }
}
