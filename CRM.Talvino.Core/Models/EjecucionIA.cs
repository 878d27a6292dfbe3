/*
 * Describes one stored record per AI call. Each record carries the tenant, the operation name, an
 * optional target entity, the provider and model, the outcome, timing and token counts, the error
 * text and the user. Data annotations mark the required fields and cap the string lengths.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Registro de cada llamada a la IA: sirve para auditar consumo, costo y errores.
    /// </summary>
    public class EjecucionIA
    {
        public long EjecucionIAId { get; set; }

        public int EmpresaId { get; set; }

        /// <summary>ResumirLead, SugerirAccion, SugerirRespuesta, GenerarMensajePlantilla.</summary>
        [Required, StringLength(80)]
        public string TipoOperacion { get; set; }

        /// <summary>
        /// EntidadTipo and EntidadId together identify the record the call acted on. Both are
        /// nullable, so a call need not target any entity.
        /// </summary>
        [StringLength(50)]
        public string EntidadTipo { get; set; }
        public int? EntidadId { get; set; }

        [StringLength(50)]
        public string Proveedor { get; set; }
        [StringLength(100)]
        public string Modelo { get; set; }

        [Required, StringLength(30)]
        public string Estado { get; set; }          // Exitosa / Error

        public int DuracionMs { get; set; }
        /// <summary>
        /// The token counts are nullable, so a call with no reported usage can store null instead
        /// of zero.
        /// </summary>
        public int? TokensEntrada { get; set; }
        public int? TokensSalida { get; set; }

        /// <summary>
        /// Validation rejects error text longer than 500 characters.
        /// </summary>
        [StringLength(500)]
        public string Error { get; set; }

        public DateTime FechaCreacion { get; set; }
        public int? UsuarioId { get; set; }
    }
}
