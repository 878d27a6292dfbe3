/*
 * Describes one external integration set up for a company: its type, name, environment, active and
 * main flags, the outcome of its last connection test and a set of key/value parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class EmpresaIntegracion
    {
        /// <summary>
        /// Parametros starts empty so parameters can be added to a new integration without a null
        /// check.
        /// </summary>
        public EmpresaIntegracion()
        {
            Parametros = new HashSet<EmpresaIntegracionParametro>();
        }

        public int EmpresaIntegracionId { get; set; }
        public int EmpresaId { get; set; }

        [Required]
        [StringLength(100)]
        public string TipoIntegracion { get; set; }

        [Required]
        [StringLength(150)]
        public string Nombre { get; set; }

        [StringLength(50)]
        public string Entorno { get; set; }

        public bool Activa { get; set; }
        /// <summary>
        /// Nothing here limits EsPrincipal to one integration per company or type.
        /// </summary>
        public bool EsPrincipal { get; set; }

        public DateTime FechaCreacion { get; set; }

        public DateTime? FechaModificacion { get; set; }

        public int? UsuarioModificacionId { get; set; }
        public DateTime? FechaUltimaPrueba { get; set; }
        public bool? UltimaPruebaExitosa { get; set; }

        [StringLength(500)]
        public string MensajeUltimaPrueba { get; set; }

        public virtual Empresa Empresa { get; set; }
        public virtual ICollection<EmpresaIntegracionParametro> Parametros { get; set; }
    }
}
