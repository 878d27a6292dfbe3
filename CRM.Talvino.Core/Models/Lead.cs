/*
 * Represents a prospective customer company for a tenant, tied to a product, an optional campaign
 * and a lead state. It records location, contact channels, social links, source, priority and
 * follow-up dates. Contacts and activities sit in the Contactos and Actividades collections, both
 * created empty in the constructor so they can be filled without null checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class Lead
    {
        public Lead()
        {
            Contactos = new HashSet<ContactoLead>();
            Actividades = new HashSet<ActividadLead>();
        }

        public int LeadId { get; set; }

        /// <summary>
        /// Identificador de la empresa a la que pertenece el registro.
        /// Sirve para filtrar los datos por empresa y evitar
        /// que se mezclen leads de otras empresas.
        /// </summary>
        public int EmpresaId { get; set; }

        /// <summary>
        /// ProductoId and EstadoLeadId must be 1 or more, and the default 0 fails with the Spanish
        /// prompt to select one. CampanaId is nullable and has no range, so a lead may have no
        /// campaign.
        /// </summary>
        [Display(Name = "Producto")]
        [Range(1, int.MaxValue, ErrorMessage = "Seleccione un producto.")]
        public int ProductoId { get; set; }

        [Display(Name = "Campaña")]
        public int? CampanaId { get; set; }

        [Display(Name = "Estado")]
        [Range(1, int.MaxValue, ErrorMessage = "Seleccione un estado.")]
        public int EstadoLeadId { get; set; }

        /// <summary>
        /// Nullable, and this class has no navigation property for it, so only the id of the
        /// responsible user is held.
        /// </summary>
        public int? ResponsableUsuarioId { get; set; }

        [Required(ErrorMessage = "El nombre de la empresa es obligatorio.")]
        [Display(Name = "Empresa")]
        [StringLength(200)]
        public string NombreEmpresa { get; set; }

        [StringLength(150)]
        public string Rubro { get; set; }

        [StringLength(100)]
        public string Ciudad { get; set; }

        [StringLength(100)]
        public string Departamento { get; set; }

        [StringLength(100)]
        public string Pais { get; set; }

        [StringLength(250)]
        public string Direccion { get; set; }

        [StringLength(50)]
        public string Telefono { get; set; }

        [Display(Name = "WhatsApp")]
        [StringLength(50)]
        public string WhatsApp { get; set; }

        [EmailAddress(ErrorMessage = "Ingrese un email válido.")]
        [StringLength(250)]
        public string Email { get; set; }

        [Display(Name = "Sitio web")]
        [StringLength(250)]
        public string SitioWeb { get; set; }

        [StringLength(250)]
        public string Facebook { get; set; }

        [StringLength(250)]
        public string Instagram { get; set; }

        [StringLength(250)]
        public string LinkedIn { get; set; }

        [StringLength(100)]
        public string Fuente { get; set; }

        /// <summary>
        /// The pattern must match the whole value and is case-sensitive, so "A" passes while "a" or
        /// "AB" fail. A null or empty value skips the check, which leaves priority optional.
        /// </summary>
        [RegularExpression("A|B|C", ErrorMessage = "La prioridad debe ser A, B o C.")]
        [StringLength(10)]
        public string Prioridad { get; set; }

        [StringLength(1000)]
        public string Observaciones { get; set; }

        [Display(Name = "Fecha de alta")]
        public DateTime FechaAlta { get; set; }

        /// <summary>
        /// These dates are nullable, and null means no contact or follow-up is recorded. FechaAlta
        /// is not nullable and defaults to DateTime.MinValue if never set.
        /// </summary>
        [Display(Name = "Último contacto")]
        public DateTime? FechaUltimoContacto { get; set; }

        [Display(Name = "Próximo seguimiento")]
        public DateTime? FechaProximoSeguimiento { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }

        public int? UsuarioCreacionId { get; set; }
        public int? UsuarioModificacionId { get; set; }

        public virtual Producto Producto { get; set; }
        public virtual Campana Campana { get; set; }
        public virtual EstadoLead EstadoLead { get; set; }

        public virtual ICollection<ContactoLead> Contactos { get; set; }
        public virtual ICollection<ActividadLead> Actividades { get; set; }
    }
}
