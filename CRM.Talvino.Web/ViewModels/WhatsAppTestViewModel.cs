/*
 * Models for WhatsApp pages: a free-text test send with the raw response, a send to one lead's
 * number with the result fields, and filters plus a list of stored webhook events for an admin
 * view.
 */
using System.ComponentModel.DataAnnotations;
using CRM.Talvino.Core.Models;

namespace CRM.Talvino.Web.ViewModels
{
    public class WhatsAppTestViewModel
    {
        /// <summary>
        /// The pattern allows an optional leading + followed by one or more digits, spaces, hyphens
        /// or parentheses. So "+1 (555) 123-4567" passes, while letters or a + in the middle fail.
        /// StringLength caps the raw input at 30 characters.
        /// </summary>
        [Required(ErrorMessage = "Ingrese el número destino.")]
        [Display(Name = "Número destino")]
        [StringLength(30)]
        [RegularExpression(@"^\+?[0-9\s\-\(\)]+$", ErrorMessage = "Ingrese un número válido con código de país.")]
        public string To { get; set; }

        [Required(ErrorMessage = "Ingrese el mensaje.")]
        [StringLength(4096)]
        [Display(Name = "Mensaje")]
        public string Message { get; set; }

        public string MetaResponse { get; set; }

        public bool ResponseReceived { get; set; }
    }

    public class WhatsAppLeadViewModel
    {
        [Range(1, int.MaxValue)]
        public int LeadId { get; set; }

        public string LeadNombre { get; set; }

        public string NumeroOriginal { get; set; }

        public string NumeroNormalizado { get; set; }

        public bool NumeroValido { get; set; }

        public string Mensaje { get; set; }

        public System.Guid TokenOperacion { get; set; }

        public string MetaResponse { get; set; }

        public string MetaMessageId { get; set; }

        public bool EnvioExitoso { get; set; }
    }

    public class WhatsAppWebhookAdminViewModel
    {
        /// <summary>
        /// Nullable, so the filter has three states: null for any event, true for processed events
        /// only, and false for unprocessed events only.
        /// </summary>
        public bool? Procesado { get; set; }

        public string TipoEvento { get; set; }

        public string Status { get; set; }

        public string FromNumber { get; set; }

        public string MetaMessageId { get; set; }

        public System.DateTime? FechaDesde { get; set; }

        public System.DateTime? FechaHasta { get; set; }

        public System.Collections.Generic.IList<WhatsAppWebhookEvento> Eventos { get; set; }
    }
}
