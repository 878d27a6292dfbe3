/*
 * Links a user to a company with flags for active and main membership, plus creation and change
 * dates. Nothing here limits EsPrincipal to one company per user.
 */
using System;

namespace CRM.Talvino.Core.Models
{
    public class UsuarioEmpresa
    {
        public int UsuarioEmpresaId { get; set; }
        public int UsuarioId { get; set; }
        public int EmpresaId { get; set; }

        public bool Activo { get; set; }
        public bool EsPrincipal { get; set; }

        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }

        public virtual Usuario Usuario { get; set; }
        public virtual Empresa Empresa { get; set; }
    }
}
