using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Rol de seguridad. Se asigna por empresa en UsuarioEmpresaRol y, por compatibilidad, de
    /// forma global en UsuarioRol; sus permisos están en RolPermiso.
    /// </summary>
    public class Rol
    {
        public Rol()
        {
            Usuarios = new HashSet<UsuarioRol>();
            UsuariosEmpresas = new HashSet<UsuarioEmpresaRol>();
            Permisos = new HashSet<RolPermiso>();
        }

        public int RolId { get; set; }

        [Required]
        [StringLength(100)]
        public string Nombre { get; set; }

        [StringLength(250)]
        public string Descripcion { get; set; }

        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }

        public virtual ICollection<UsuarioRol> Usuarios { get; set; }
        public virtual ICollection<UsuarioEmpresaRol> UsuariosEmpresas { get; set; }
        public virtual ICollection<RolPermiso> Permisos { get; set; }
    }
}
