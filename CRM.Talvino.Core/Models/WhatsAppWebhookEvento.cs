/*
 * Stores one received WhatsApp webhook event with its identifiers, status, phone numbers, message
 * text and the full raw payload. It also has fields for processing state, an error text and
 * optional links to a lead and an activity.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class WhatsAppWebhookEvento
    {
        public int WhatsAppWebhookEventoId { get; set; }
        /// <summary>
        /// Nullable, so an event can be saved with no company set.
        /// </summary>
        public int? EmpresaId { get; set; }

        [StringLength(250)]
        public string EventId { get; set; }

        [StringLength(50)]
        public string TipoEvento { get; set; }

        [StringLength(50)]
        public string WaId { get; set; }

        [StringLength(100)]
        public string PhoneNumberId { get; set; }

        [StringLength(100)]
        public string WabaId { get; set; }

        [StringLength(250)]
        public string MetaMessageId { get; set; }

        [StringLength(50)]
        public string Status { get; set; }

        [StringLength(50)]
        public string FromNumber { get; set; }

        [StringLength(50)]
        public string ToNumber { get; set; }

        public string TextoMensaje { get; set; }

        /// <summary>
        /// Required, so null, empty or whitespace fails, and there is no length limit.
        /// </summary>
        [Required]
        public string PayloadOriginal { get; set; }

        public bool Procesado { get; set; }
        public int? AsociadoLeadId { get; set; }
        public int? AsociadoActividadId { get; set; }
        public string ErrorProcesamiento { get; set; }
        /// <summary>
        /// FechaEventoUtc is optional, while FechaRecepcionUtc is not nullable and defaults to
        /// DateTime.MinValue if left unset.
        /// </summary>
        public DateTime? FechaEventoUtc { get; set; }
        public DateTime FechaRecepcionUtc { get; set; }

        public virtual Lead LeadAsociado { get; set; }
        public virtual ActividadLead ActividadAsociada { get; set; }
    }
}
