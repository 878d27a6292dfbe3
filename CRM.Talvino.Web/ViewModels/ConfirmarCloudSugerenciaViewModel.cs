using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Web.ViewModels
{
    /// <summary>
    /// Formulario para confirmar el envío a WhatsApp Cloud.
    /// </summary>
    public class ConfirmarCloudSugerenciaViewModel
    {
        /// <summary>
        /// A long, not an int like LeadId.
        /// </summary>
        public long SugerenciaIAId { get; set; }
        public int LeadId { get; set; }
        public string LeadNombre { get; set; }
        public string EmpresaNombre { get; set; }
        /// <summary>
        /// Kept next to the normalized form, so the user sees what will actually be dialled.
        /// </summary>
        public string NumeroOriginal { get; set; }
        public string NumeroNormalizado { get; set; }
        /// <summary>
        /// When false, the view should block the send.
        /// </summary>
        public bool NumeroValido { get; set; }

        /// <summary>
        /// Whitespace-only text also fails Required. The limit is 3000 characters.
        /// </summary>
        [Required(ErrorMessage = "No hay mensaje para enviar. Genere una sugerencia o escriba un mensaje antes de continuar.")]
        [StringLength(3000)]
        public string Mensaje { get; set; }

        /// <summary>Token único por operación (anti-doble-envío).</summary>
        public Guid TokenOperacion { get; set; }

        // Resultado (sólo después de confirmar)
        public string MetaMessageId { get; set; }
        public bool EnvioExitoso { get; set; }
    }
}
