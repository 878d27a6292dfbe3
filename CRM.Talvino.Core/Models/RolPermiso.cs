using System;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Concesión de un permiso a un rol. Hay a lo sumo una fila por rol y permiso; una concesión
    /// revocada queda como fila inactiva.
    /// </summary>
    public class RolPermiso
    {
        public int RolPermisoId { get; set; }
        public int RolId { get; set; }
        public int PermisoId { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }

        public virtual Rol Rol { get; set; }
        public virtual Permiso Permiso { get; set; }
    }
}
