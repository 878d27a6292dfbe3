using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Tipo de actividad comercial. Catálogo global que el código busca por Nombre, por ejemplo
    /// "WhatsApp enviado" o "Llamada".
    /// </summary>
    public class TipoActividad
    {
        public TipoActividad()
        {
            Actividades = new HashSet<ActividadLead>();
        }

        public int TipoActividadId { get; set; }

        [Required]
        [StringLength(100)]
        public string Nombre { get; set; }

        public bool Activo { get; set; }

        public virtual ICollection<ActividadLead> Actividades { get; set; }
    }
}
