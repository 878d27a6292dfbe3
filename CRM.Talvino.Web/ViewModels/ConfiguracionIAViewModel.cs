/*
 * Holds the settings form for the AI assistant: provider, model, endpoint, how the API key is sent
 * and where it comes from, plus a daily request limit and a timeout. The editable fields are
 * validated with DataAnnotations. The last group of properties carries status values: whether a
 * key is configured, a masked form of it, the effective mode and the outcome of the last test.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Web.ViewModels
{
    public class ConfiguracionIAViewModel
    {
        public int ConfiguracionIAId { get; set; }

        [Display(Name = "Habilitar asistencia de IA")]
        public bool Habilitado { get; set; }

        [Required]
        public string Modo { get; set; }

        [Required]
        [Display(Name = "Proveedor")]
        [StringLength(50)]
        public string Proveedor { get; set; }

        [Required]
        [Display(Name = "Modelo")]
        [StringLength(100)]
        public string Modelo { get; set; }

        [Display(Name = "Endpoint de la API")]
        [StringLength(500)]
        public string EndpointApi { get; set; }

        [Required]
        [Display(Name = "Autenticación")]
        public string TipoAutenticacion { get; set; }

        [Display(Name = "Encabezado de la clave")]
        [StringLength(100)]
        public string NombreHeaderApiKey { get; set; }

        [Required]
        [Display(Name = "Origen de la clave")]
        public string OrigenClave { get; set; }

        [Display(Name = "Nombre de la variable de entorno")]
        [StringLength(100)]
        public string NombreVariableEntorno { get; set; }

        /// <summary>
        /// Not marked Required, so the form validates with this field blank. Removing the stored
        /// encrypted key is asked for through the separate EliminarClaveGuardada flag.
        /// </summary>
        [DataType(DataType.Password)]
        [Display(Name = "Nueva clave API")]
        [StringLength(500)]
        public string ApiKeyNueva { get; set; }

        [Display(Name = "Eliminar la clave cifrada guardada")]
        public bool EliminarClaveGuardada { get; set; }

        [Display(Name = "Límite diario de solicitudes")]
        [Range(1, 100000)]
        public int MaxSolicitudesDiarias { get; set; }

        [Display(Name = "Tiempo de espera (segundos)")]
        [Range(5, 120)]
        public int TimeoutSegundos { get; set; }

        public bool ClaveConfigurada { get; set; }

        public string ClaveEnmascarada { get; set; }

        public string ModoEfectivo { get; set; }

        public DateTime? FechaUltimaPrueba { get; set; }

        public bool? UltimaPruebaExitosa { get; set; }

        public string MensajeUltimaPrueba { get; set; }
    }
}
