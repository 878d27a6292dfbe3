/*
 * Holds one named setting of an integration, with its data type, a value in ValorTexto or
 * ValorCifrado, a secret flag and a description.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class EmpresaIntegracionParametro
    {
        public int EmpresaIntegracionParametroId { get; set; }
        public int EmpresaIntegracionId { get; set; }

        [Required]
        [StringLength(150)]
        public string Clave { get; set; }

        [Required]
        [StringLength(50)]
        public string TipoDato { get; set; }

        /// <summary>
        /// Neither value field has a length limit, and both may be set. Nothing in this class
        /// chooses which one is read.
        /// </summary>
        public string ValorTexto { get; set; }
        public string ValorCifrado { get; set; }

        public bool EsSecreto { get; set; }

        [StringLength(500)]
        public string Descripcion { get; set; }

        public DateTime FechaCreacion { get; set; }

        public DateTime? FechaModificacion { get; set; }
        public int? UsuarioModificacionId { get; set; }

        public virtual EmpresaIntegracion EmpresaIntegracion { get; set; }
    }
}
