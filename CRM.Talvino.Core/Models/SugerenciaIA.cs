using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Propuesta que el CRM genera; queda a la espera de aprobación humana.
    /// Ciclo de estado: Pendiente -> Aprobada/Rechazada/Editada -> Aplicada.
    /// </summary>
    public class SugerenciaIA
    {
        public long SugerenciaIAId { get; set; }
        public int EmpresaId { get; set; }
        public int LeadId { get; set; }
        /// <summary>
        /// Null when the suggestion has no AI call log linked to it.
        /// </summary>
        public long? EjecucionIAId { get; set; }

        /// <summary>Resumen operativo del lead actualizado.</summary>
        [Required, StringLength(2000)]
        public string Resumen { get; set; }

        [StringLength(10)]
        public string PrioridadSugerida { get; set; }      // Alta / Media / Baja

        [StringLength(500)]
        public string ProximaAccion { get; set; }
        public DateTime? FechaProximaAccion { get; set; }

        /// <summary>Borrador del mensaje WhatsApp (cliente-facing).</summary>
        public string MensajeSugerido { get; set; }

        [StringLength(1000)]
        public string Explicacion { get; set; }            // por qué la IA sugiere esto

        /// <summary>
        /// Expected range 0 to 100, but no Range attribute enforces it; null means no score was
        /// given.
        /// </summary>
        public int? Confianza { get; set; }                // 0-100
        [Required, StringLength(30)]
        public string Estado { get; set; }                 // Pendiente, Aprobada, Rechazada, Editada, Aplicada

        public DateTime FechaCreacion { get; set; }
        public int? UsuarioCreacionId { get; set; }

        /// <summary>
        /// FechaDecision and UsuarioDecisionId stay null while the suggestion is Pendiente.
        /// </summary>
        public DateTime? FechaDecision { get; set; }
        public int? UsuarioDecisionId { get; set; }

        /// <summary>
        /// Kept apart from Estado, so Aplicada and Estado "Aplicada" can get out of step unless
        /// both are updated together.
        /// </summary>
        public bool Aplicada { get; set; }                 // se tradujo a acción concreta en el lead

        // ---------- Envío configurable del borrador ----------
        /// <summary>True si el sistema ya envió este mensaje por el canal configurado
        /// (Cloud API enviado, o wa.me abierto). Previene re-envíos accidentales.</summary>
        public bool EnviadaPorCloudApi { get; set; }
        /// <summary>Cuándo se envió el mensaje del borrador de IA.</summary>
        public DateTime? FechaEnvio { get; set; }
        /// <summary>Id del mensaje tal como lo confirma Meta (Cloud API), para
        /// trazabilidad de entrega cruzada con los webhooks de Cache_Mensajes.</summary>
        [StringLength(250)]
        public string MetaMessageId { get; set; }
        /// <summary>Usuario que ejecutó el envío.</summary>
        public int? UsuarioEnvioId { get; set; }

        public virtual Lead Lead { get; set; }
        public virtual EjecucionIA EjecucionIA { get; set; }
    }
}
