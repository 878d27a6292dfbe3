/*
 * Describes a campaign that belongs to a company and a product and groups leads. The name and
 * state are required, while the dates and notes are optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class Campana
    {
        /// <summary>
        /// Starts Leads as an empty HashSet so code can add leads to a new campaign without a null
        /// check.
        /// </summary>
        public Campana()
        {
            Leads = new HashSet<Lead>();
        }

        public int CampanaId { get; set; }

        public int EmpresaId { get; set; }

        /// <summary>
        /// A value of 0 means no product was chosen, and it fails validation with the Spanish
        /// prompt to select one.
        /// </summary>
        [Display(Name = "Producto")]
        [Range(1, int.MaxValue, ErrorMessage = "Seleccione un producto.")]
        public int ProductoId { get; set; }

        [Required(ErrorMessage = "El nombre es obligatorio.")]
        [StringLength(200)]
        public string Nombre { get; set; }

        [StringLength(500)]
        public string Descripcion { get; set; }

        /// <summary>
        /// Both dates are nullable, and nothing here checks that FechaFin comes after FechaInicio.
        /// </summary>
        [Display(Name = "Fecha de inicio")]
        public DateTime? FechaInicio { get; set; }

        [Display(Name = "Fecha de fin")]
        public DateTime? FechaFin { get; set; }

        [Required]
        [StringLength(50)]
        public string Estado { get; set; }

        [StringLength(500)]
        public string Observaciones { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }

        public int? UsuarioCreacionId { get; set; }
        public int? UsuarioModificacionId { get; set; }

        public virtual Producto Producto { get; set; }
        public virtual ICollection<Lead> Leads { get; set; }
    }
}
