/*
 * Holds one activity recorded against a lead within a company, with the follow-up it schedules
 * and, for WhatsApp sends, the template, message text and delivery status fields. Validation
 * attributes only take effect when the model is validated, and nothing enforces them when a
 * property is assigned.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CRM.Talvino.Core.Models
{
    public class ActividadLead
    {
        public int ActividadId { get; set; }
        public int EmpresaId { get; set; }

        /// <summary>
        /// A LeadId of 0, the default for an unset int, fails the 1 to int.MaxValue range check, so
        /// a lead must be chosen.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int LeadId { get; set; }

        public int UsuarioId { get; set; }

        /// <summary>
        /// As with LeadId, a value of 0 fails the range and shows the Spanish message asking the
        /// user to pick an activity type.
        /// </summary>
        [Display(Name = "Tipo de actividad")]
        [Range(1, int.MaxValue, ErrorMessage = "Seleccione un tipo de actividad.")]
        public int TipoActividadId { get; set; }

        [Display(Name = "Fecha de actividad")]
        public DateTime FechaActividad { get; set; }

        [StringLength(250)]
        public string Resultado { get; set; }

        [Required(ErrorMessage = "Ingrese un comentario sobre la actividad.")]
        [StringLength(1000)]
        public string Comentario { get; set; }

        [Display(Name = "Próxima acción")]
        [StringLength(250)]
        public string ProximaAccion { get; set; }

        /// <summary>
        /// Optional, and null means no follow-up date. FechaActividad is not nullable and defaults
        /// to DateTime.MinValue if never set.
        /// </summary>
        [Display(Name = "Fecha de próxima acción")]
        public DateTime? FechaProximaAccion { get; set; }

        public DateTime FechaCreacion { get; set; }

        public bool Activo { get; set; }

        public int? PlantillaMensajeId { get; set; }

        [StringLength(50)]
        public string Canal { get; set; }

        public string MensajeEnviado { get; set; }

        public Guid? TokenOperacion { get; set; }

        [StringLength(250)]
        public string MetaMessageId { get; set; }

        [StringLength(50)]
        public string WhatsAppEstado { get; set; }

        public DateTime? WhatsAppEstadoFechaUtc { get; set; }

        [StringLength(50)]
        public string WhatsAppErrorCodigo { get; set; }

        public string WhatsAppErrorDetalle { get; set; }

        public virtual Lead Lead { get; set; }
        public virtual Usuario Usuario { get; set; }
        public virtual TipoActividad TipoActividad { get; set; }
        public virtual PlantillaMensaje PlantillaMensaje { get; set; }
    }
}
