using System;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Vínculo global entre usuario y rol, independiente de la empresa. Las filas se desactivan,
    /// no se borran.
    /// </summary>
    public class UsuarioRol
    {
        public int UsuarioRolId { get; set; }
        public int UsuarioId { get; set; }
        public int RolId { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }

        public virtual Usuario Usuario { get; set; }
        public virtual Rol Rol { get; set; }
    }
}
