using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CRM.Talvino.Core.Models
{
    /// <summary>
    /// Prompt versionable para que el LLM redacte mensajes. Opcionalmente
    /// asociada a un producto para perfilar la propuesta comercial.
    /// Para generar mensajes de compra/renovación por licencia y WhatsApp, usa
    /// texto con placeholders:
    ///   {cliente} {nombre_producto} {tipo_licencia} {cantidad_licencias}
    ///   {fecha_inicio} {fecha_fin} {dias_restantes} {nombre_vendedor} {empresa}
    ///   {link_pago}            (texto fijo o variable de la pasarela)
    /// </summary>
    public class PlantillaMensaje
    {
        public int PlantillaMensajeId { get; set; }
        public int EmpresaId { get; set; }

        [Display(Name = "Producto")]
        public int? ProductoId { get; set; }

        [Required, StringLength(100)]
        public string Nombre { get; set; }

        [Required, StringLength(50)]
        public string Canal { get; set; }                 // Email, WhatsApp, General

        /// <summary>
        /// Required but with no length limit, so the prompt can be as long as the column type
        /// allows. Placeholders are written in braces, such as {cliente}.
        /// </summary>
        [Required]
        public string Texto { get; set; }

        /// <summary>
        /// Inactive templates stay stored; whether they are filtered out is not decided in this
        /// class.
        /// </summary>
        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        /// <summary>
        /// Audit user ids are nullable so rows can be kept without a user.
        /// </summary>
        public int? UsuarioCreacionId { get; set; }
        public int? UsuarioModificacionId { get; set; }

        public virtual Producto Producto { get; set; }
    }
}
