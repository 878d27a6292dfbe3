using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Etapa del embudo comercial. Catálogo global: no depende de la empresa y se ordena por
    /// Orden (1 Nuevo ... 9 Ganado, 10 Perdido, 11 No interesado, 12 Pendiente seguimiento).
    /// </summary>
    public class EstadoLead
    {
        public EstadoLead()
        {
            Leads = new HashSet<Lead>();
        }

        public int EstadoLeadId { get; set; }

        [Required]
        [StringLength(100)]
        public string Nombre { get; set; }

        public int Orden { get; set; }

        public bool Activo { get; set; }

        public virtual ICollection<Lead> Leads { get; set; }
    }
}
