/*
 * Models for sending a message template to a lead. MensajePlantillaViewModel fills the selection
 * page with the lead, its normalized number, whether that number is valid, and the list of
 * templates. RegistrarMensajePlantillaViewModel is the small post with the chosen ids.
 * ConfirmarCloudPlantillaViewModel carries the confirmation data plus the response fields of a
 * send. All three carry a TokenOperacion Guid next to the lead and template ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace CRM.Talvino.Web.ViewModels
{
    public class MensajePlantillaViewModel
    {
        public int LeadId { get; set; }

        public string LeadNombre { get; set; }

        public string Producto { get; set; }

        public string Destinatario { get; set; }

        public string NumeroNormalizado { get; set; }

        public bool NumeroValido { get; set; }

        public bool CloudApiHabilitada { get; set; }

        public string Origen { get; set; }

        public Guid TokenOperacion { get; set; }

        /// <summary>
        /// This Required does not reject 0, because a non-nullable int is never null. The classes
        /// below use Range(1, int.MaxValue) on the same id instead.
        /// </summary>
        [Required]
        public int PlantillaMensajeId { get; set; }

        public string PlantillaNombre { get; set; }

        public string PlantillaProducto { get; set; }

        public string Canal { get; set; }

        public string Mensaje { get; set; }

        public IList<SelectListItem> Plantillas { get; set; }
    }

    public class RegistrarMensajePlantillaViewModel
    {
        /// <summary>
        /// Range(1, int.MaxValue) rejects 0 and negative values, so an id left at its default fails
        /// validation.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int LeadId { get; set; }

        [Range(1, int.MaxValue)]
        public int PlantillaMensajeId { get; set; }

        /// <summary>
        /// Guid.Empty when no token is posted; no attribute in this class validates it.
        /// </summary>
        public Guid TokenOperacion { get; set; }

        public string Origen { get; set; }
    }

    public class ConfirmarCloudPlantillaViewModel
    {
        [Range(1, int.MaxValue)]
        public int LeadId { get; set; }

        [Range(1, int.MaxValue)]
        public int PlantillaMensajeId { get; set; }

        public string LeadNombre { get; set; }

        public string Producto { get; set; }

        public string Campana { get; set; }

        public string NumeroOriginal { get; set; }

        public string NumeroNormalizado { get; set; }

        public bool NumeroValido { get; set; }

        public string PlantillaNombre { get; set; }

        public string Mensaje { get; set; }

        public string Origen { get; set; }

        public Guid TokenOperacion { get; set; }

        public string MetaResponse { get; set; }

        public string MetaMessageId { get; set; }

        public bool EnvioExitoso { get; set; }
    }
}
