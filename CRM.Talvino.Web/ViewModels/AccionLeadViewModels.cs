/*
 * Form models for the actions a user records against one lead: a call, a reply, marking the lead
 * interested or not interested, scheduling a follow-up, and confirming a WhatsApp message. Each
 * one derives from AccionLeadViewModel, so every form carries the lead's id, name and current
 * state next to its own fields. Validation comes only from the DataAnnotations attributes, which
 * MVC checks when the form is posted.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Web.ViewModels
{
    /// <summary>Datos comunes a todos los formularios de acción sobre un lead.</summary>
    public abstract class AccionLeadViewModel
    {
        /// <summary>
        /// Has no validation attribute here, so nothing in these classes rejects a LeadId of 0.
        /// </summary>
        public int LeadId { get; set; }

        public string LeadNombre { get; set; }

        public string EstadoActual { get; set; }
    }

    public class RegistrarLlamadaViewModel : AccionLeadViewModel
    {
        [Required(ErrorMessage = "Ingrese el resultado de la llamada.")]
        [StringLength(250)]
        public string Resultado { get; set; }

        [Required(ErrorMessage = "Ingrese un comentario.")]
        [StringLength(1000)]
        public string Comentario { get; set; }

        [StringLength(250)]
        [Display(Name = "Próxima acción")]
        public string ProximaAccion { get; set; }

        /// <summary>
        /// Optional in this form, where null means no follow-up date was entered. In
        /// MarcarInteresadoViewModel and ProgramarSeguimientoViewModel the same property is
        /// required.
        /// </summary>
        [Display(Name = "Próximo seguimiento")]
        public DateTime? FechaProximoSeguimiento { get; set; }
    }

    public class RegistrarRespuestaViewModel : AccionLeadViewModel
    {
        [Required(ErrorMessage = "Ingrese la respuesta recibida.")]
        [StringLength(1000)]
        [Display(Name = "Texto de la respuesta")]
        public string TextoRespuesta { get; set; }

        [Required(ErrorMessage = "Seleccione el tipo de respuesta.")]
        [StringLength(100)]
        [Display(Name = "Tipo de respuesta")]
        public string TipoRespuesta { get; set; }

        [StringLength(250)]
        [Display(Name = "Próxima acción")]
        public string ProximaAccion { get; set; }

        [Display(Name = "Próximo seguimiento")]
        public DateTime? FechaProximoSeguimiento { get; set; }
    }

    public class MarcarInteresadoViewModel : AccionLeadViewModel
    {
        [StringLength(1000)]
        [Display(Name = "Observación")]
        public string Observacion { get; set; }

        [Required(ErrorMessage = "Ingrese la próxima acción.")]
        [StringLength(250)]
        [Display(Name = "Próxima acción")]
        public string ProximaAccion { get; set; }

        /// <summary>
        /// Declared nullable so that Required can fire. A non-nullable DateTime would always hold a
        /// value, even its default, and so would never count as missing.
        /// </summary>
        [Required(ErrorMessage = "Programe el próximo seguimiento.")]
        [Display(Name = "Próximo seguimiento")]
        public DateTime? FechaProximoSeguimiento { get; set; }
    }

    public class MarcarNoInteresadoViewModel : AccionLeadViewModel
    {
        /// <summary>
        /// Required and limited to 100 characters. With no Display attribute, the label falls back
        /// to the property name.
        /// </summary>
        [Required(ErrorMessage = "Seleccione un motivo.")]
        [StringLength(100)]
        public string Motivo { get; set; }

        [StringLength(1000)]
        [Display(Name = "Detalle u observación")]
        public string Observacion { get; set; }
    }

    public class ProgramarSeguimientoViewModel : AccionLeadViewModel
    {
        [Required(ErrorMessage = "Seleccione la fecha del seguimiento.")]
        [Display(Name = "Fecha del próximo seguimiento")]
        public DateTime? FechaProximoSeguimiento { get; set; }

        [Required(ErrorMessage = "Ingrese la próxima acción.")]
        [StringLength(250)]
        [Display(Name = "Próxima acción")]
        public string ProximaAccion { get; set; }

        [StringLength(1000)]
        public string Comentario { get; set; }
    }

    /// <summary>
    /// Confirms a WhatsApp message sent outside the system; Destinatario is shown only.
    /// </summary>
    public class RegistrarWhatsAppViewModel : AccionLeadViewModel
    {
        public string Destinatario { get; set; }

        /// <summary>
        /// Optional and capped at 1000 characters like the other comment fields. No property in
        /// this class or its base is required, so an empty post passes validation.
        /// </summary>
        [StringLength(1000)]
        public string Comentario { get; set; }
    }
}
