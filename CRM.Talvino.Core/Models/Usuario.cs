/*
 * Models an internal user with identity and contact fields, a stored password hash, login
 * bookkeeping, a lockout deadline, and links to roles, companies and per-company roles. Two
 * unmapped properties are computed from stored fields: a display name and whether the user is
 * currently locked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Usuario interno del sistema.
    /// </summary>
    public class Usuario
    {
        /// <summary>
        /// Seeds all three navigation collections with empty sets, so links can be added to a new
        /// user without null checks.
        /// </summary>
        public Usuario()
        {
            Roles = new HashSet<UsuarioRol>();
            Empresas = new HashSet<UsuarioEmpresa>();
            RolesPorEmpresa = new HashSet<UsuarioEmpresaRol>();
        }

        public int UsuarioId { get; set; }

        [Required]
        [StringLength(150)]
        public string Nombre { get; set; }

        [Required]
        [StringLength(150)]
        public string Apellido { get; set; }

        [Required]
        [EmailAddress]
        [StringLength(250)]
        public string Email { get; set; }

        [StringLength(50)]
        public string Telefono { get; set; }

        [Required]
        [StringLength(100)]
        public string UserName { get; set; }

        [Required]
        [StringLength(250)]
        public string PasswordHash { get; set; }

        public bool DebeCambiarPassword { get; set; }

        public DateTime? UltimoCambioPassword { get; set; }
        public DateTime? UltimoLogin { get; set; }

        public int IntentosFallidos { get; set; }
        /// <summary>
        /// Null means no lock is recorded. EstaBloqueado reads this value.
        /// </summary>
        public DateTime? BloqueadoHasta { get; set; }

        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }

        [NotMapped]
        public string NombreCompleto
        {
            // Trim drops the joining space when a part is empty or null. For example, Nombre "Ana"
            // with Apellido "" gives "Ana" instead of "Ana ".
            get { return (Nombre + " " + Apellido).Trim(); }
        }

        [NotMapped]
        public bool EstaBloqueado
        {
            // Compares against local DateTime.Now with a strict greater-than. A lock ending at
            // 10:00 reads true at 09:59 and false from 10:00 on. The stored value must therefore
            // be in local time for this to be meaningful.
            get { return BloqueadoHasta.HasValue && BloqueadoHasta.Value > DateTime.Now; }
        }

        public virtual ICollection<UsuarioRol> Roles { get; set; }
        public virtual ICollection<UsuarioEmpresa> Empresas { get; set; }
        public virtual ICollection<UsuarioEmpresaRol> RolesPorEmpresa { get; set; }
    }
}
