/*
 * Stores one company-level setting identified by Grupo and Clave, with its data type, a value in
 * ValorTexto or ValorCifrado, a secret flag and an active flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class EmpresaParametro
    {
        public int EmpresaParametroId { get; set; }
        public int EmpresaId { get; set; }

        [Required]
        [StringLength(100)]
        public string Grupo { get; set; }

        /// <summary>
        /// Nothing in this class prevents two rows for the same company with the same Grupo and
        /// Clave.
        /// </summary>
        [Required]
        [StringLength(150)]
        public string Clave { get; set; }

        [Required]
        [StringLength(50)]
        public string TipoDato { get; set; }

        /// <summary>
        /// Neither value field has a length limit, and this class does not decide which one
        /// applies.
        /// </summary>
        public string ValorTexto { get; set; }

        public string ValorCifrado { get; set; }

        public bool EsSecreto { get; set; }

        [StringLength(500)]
        public string Descripcion { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }

        public DateTime? FechaModificacion { get; set; }

        public int? UsuarioModificacionId { get; set; }

        public virtual Empresa Empresa { get; set; }
    }
}
