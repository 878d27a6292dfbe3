/*
 * Stores a company's settings for calling an AI provider: mode, provider, model and endpoint, how
 * the API key is sent and where it comes from, a daily request cap, a timeout and the outcome of
 * the last connection test.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Core.Models
{
    public class ConfiguracionIA
    {
        public int ConfiguracionIAId { get; set; }

        public int EmpresaId { get; set; }

        [Display(Name = "Habilitar asistencia de IA")]
        public bool Habilitado { get; set; }

        [Required]
        [StringLength(30)]
        public string Modo { get; set; }

        [Required]
        [StringLength(50)]
        public string Proveedor { get; set; }

        [Required]
        [StringLength(100)]
        public string Modelo { get; set; }

        [Display(Name = "Endpoint de la API")]
        [StringLength(500)]
        public string EndpointApi { get; set; }

        [Required]
        [Display(Name = "Autenticación")]
        [StringLength(30)]
        public string TipoAutenticacion { get; set; }

        [Display(Name = "Encabezado de la clave")]
        [StringLength(100)]
        public string NombreHeaderApiKey { get; set; }

        [Required]
        [Display(Name = "Origen de la clave")]
        [StringLength(30)]
        public string OrigenClave { get; set; }

        [Display(Name = "Variable de entorno")]
        [StringLength(100)]
        public string NombreVariableEntorno { get; set; }

        /// <summary>
        /// Kept as raw bytes rather than text, and this class does no conversion on it.
        /// </summary>
        public byte[] ClaveProtegida { get; set; }

        /// <summary>
        /// Validation rejects 0 and anything above 100000, so a form that validates cannot save a
        /// cap of 0.
        /// </summary>
        [Display(Name = "Límite diario de solicitudes")]
        [Range(1, 100000)]
        public int MaxSolicitudesDiarias { get; set; }

        /// <summary>
        /// Accepted values run from 5 to 120 inclusive, and an unset int of 0 fails.
        /// </summary>
        [Display(Name = "Tiempo de espera (segundos)")]
        [Range(5, 120)]
        public int TimeoutSegundos { get; set; }

        /// <summary>
        /// Null until a date is set, just as UltimaPruebaExitosa can be null as well as true or
        /// false.
        /// </summary>
        public DateTime? FechaUltimaPrueba { get; set; }

        /// <summary>Resultado de la última prueba de conexión.</summary>
        public bool? UltimaPruebaExitosa { get; set; }

        [StringLength(500)]
        public string MensajeUltimaPrueba { get; set; }

        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public int? UsuarioModificacionId { get; set; }
    }
}
