using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Permiso funcional asignado a un rol.
    /// </summary>
    public class Permiso
    {
        public Permiso()
        {
            // Roles starts as an empty set so code can add links or loop over them right away
            // without a null check; it is only null if a caller sets it to null.
            Roles = new HashSet<RolPermiso>();
        }

        /// <summary>
        /// Key of the permission; Codigo, Modulo and Accion are required and cannot be longer than
        /// 120, 80 and 80 characters.
        /// </summary>
        public int PermisoId { get; set; }

        /// <summary>
        /// Código técnico del permiso.
        /// Ejemplo: PIPELINE_MOVER_LEAD, COBRANZA_REGISTRAR_PAGO.
        /// </summary>
        [Required]
        [StringLength(120)]
        public string Codigo { get; set; }

        /// <summary>
        /// Módulo funcional.
        /// Ejemplo: Leads, Pipeline, Cobranza, Licencias.
        /// </summary>
        [Required]
        [StringLength(80)]
        public string Modulo { get; set; }

        /// <summary>
        /// Acción permitida sobre el módulo.
        /// Ejemplo: Ver, Crear, Editar, Eliminar, Aprobar.
        /// </summary>
        [Required]
        [StringLength(80)]
        public string Accion { get; set; }

        /// <summary>
        /// Descripción funcional del permiso.
        /// </summary>
        [StringLength(250)]
        public string Descripcion { get; set; }

        /// <summary>
        /// Indica si el permiso está activo.
        /// </summary>
        public bool Activo { get; set; }

        /// <summary>
        /// Virtual so Entity Framework can lazy-load the role links through a proxy; RolPermiso is
        /// the join between roles and permissions.
        /// </summary>
        public virtual ICollection<RolPermiso> Roles { get; set; }
    }
}
