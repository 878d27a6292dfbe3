/*
 * Describes a product a company offers, with its names, description, landing URL, a required state
 * string and audit fields. Campaigns and leads point to it through two collections created empty
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class Producto
    {
        public Producto()
        {
            Campanas = new HashSet<Campana>();
            Leads = new HashSet<Lead>();
        }

        public int ProductoId { get; set; }

        public int EmpresaId { get; set; }

        [Required(ErrorMessage = "El nombre es obligatorio.")]
        [StringLength(150)]
        public string Nombre { get; set; }

        [Display(Name = "Nombre comercial")]
        [StringLength(150)]
        public string NombreComercial { get; set; }

        [StringLength(500)]
        public string Descripcion { get; set; }

        [Display(Name = "URL de la landing")]
        [StringLength(250)]
        public string UrlLanding { get; set; }

        /// <summary>
        /// Required means null, empty or whitespace-only text fails validation, and no set of
        /// allowed values is enforced here.
        /// </summary>
        [Required]
        [StringLength(50)]
        public string Estado { get; set; }

        public bool Activo { get; set; }

        [Display(Name = "Fecha de creación")]
        public DateTime FechaCreacion { get; set; }

        [Display(Name = "Fecha de modificación")]
        public DateTime? FechaModificacion { get; set; }

        /// <summary>
        /// Nullable audit ids that hold only user ids, since this class has no navigation property
        /// for them.
        /// </summary>
        public int? UsuarioCreacionId { get; set; }

        public int? UsuarioModificacionId { get; set; }

        public virtual ICollection<Campana> Campanas { get; set; }
        public virtual ICollection<Lead> Leads { get; set; }
    }
}
