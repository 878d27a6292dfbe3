/*
 * Stores one contact person for a lead, with phone, WhatsApp and email details and a flag that
 * marks the main contact.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class ContactoLead
    {
        public int ContactoId { get; set; }

        public int EmpresaId { get; set; }

        [Range(1, int.MaxValue)]
        public int LeadId { get; set; }

        [Required(ErrorMessage = "El nombre es obligatorio.")]
        [StringLength(150)]
        public string Nombre { get; set; }

        [StringLength(150)]
        public string Cargo { get; set; }

        [StringLength(50)]
        public string Telefono { get; set; }

        [Display(Name = "WhatsApp")]
        [StringLength(50)]
        public string WhatsApp { get; set; }

        /// <summary>
        /// Email is optional: the EmailAddress check passes null, and only a non-null value must
        /// look like an address.
        /// </summary>
        [EmailAddress(ErrorMessage = "Ingrese un email válido.")]
        [StringLength(250)]
        public string Email { get; set; }

        /// <summary>
        /// Nothing in this class keeps EsPrincipal true for just one contact per lead.
        /// </summary>
        [Display(Name = "Contacto principal")]
        public bool EsPrincipal { get; set; }

        [StringLength(500)]
        public string Observaciones { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }

        public virtual Lead Lead { get; set; }
    }
}
