/*
 * Grants a role to a user within one specific company, so the same user can hold different roles
 * in different companies. Activo switches the grant on or off.
 */
using System;

namespace CRM.Talvino.Core.Models
{
    public class UsuarioEmpresaRol
    {
        public int UsuarioEmpresaRolId { get; set; }
        public int UsuarioId { get; set; }
        public int EmpresaId { get; set; }
        public int RolId { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }

        public virtual Usuario Usuario { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Rol Rol { get; set; }
    }
}
