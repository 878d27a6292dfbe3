/*
 * Records one security event per row with its company, an optional user, the time, the client IP
 * and the user agent. Evento must be non-blank and at most 100 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class AuditoriaSeguridad
    {
        public long AuditoriaSeguridadId { get; set; }
        public int EmpresaId { get; set; }
        /// <summary>
        /// Nullable, so an event with no known user can still be stored.
        /// </summary>
        public int? UsuarioId { get; set; }

        [Required]
        [StringLength(100)]
        public string Evento { get; set; }

        [StringLength(1000)]
        public string Descripcion { get; set; }

        public DateTime Fecha { get; set; }

        [StringLength(64)]
        public string Ip { get; set; }

        [StringLength(500)]
        public string UserAgent { get; set; }

        public virtual Usuario Usuario { get; set; }
    }
}
