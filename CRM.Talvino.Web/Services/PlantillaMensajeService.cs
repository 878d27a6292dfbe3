/*
 * Builds the data for a WhatsApp message drawn from a template for one lead. ObtenerDisponibles
 * sets which templates a lead may use. ObtenerValida and CrearModelo both go through
 * ObtenerDisponibles, so a template id from another company, from another product or that is
 * inactive is never picked. CrearModelo loads that list once, chooses a template and renders its
 * text through PlantillaRenderService. It pairs the text with the lead's contact number,
 * normalised by WhatsAppLinkService.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using System.Data.Entity;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.ViewModels;

namespace CRM.Talvino.Web.Services
{
    public class PlantillaMensajeService
    {
        private readonly CrmDbContext _db;
        private readonly PlantillaRenderService _render;

        public PlantillaMensajeService(CrmDbContext db, PlantillaRenderService render)
        {
            _db     = db;
            _render = render;
        }

        /// <summary>
        /// Keeps active WhatsApp templates of the lead's company that are general (no product) or
        /// match the lead's product. Templates for the product sort first because true sorts above
        /// false in descending order, then by name. The query runs only when it is enumerated.
        /// </summary>
        public IQueryable<PlantillaMensaje> ObtenerDisponibles(Lead lead)
        {
            return _db.PlantillasMensaje
                .Include(p => p.Producto)
                .Where(p =>
                    p.EmpresaId == lead.EmpresaId &&
                    p.Activo &&
                    p.Canal == "WhatsApp" &&
                    (!p.ProductoId.HasValue || p.ProductoId == lead.ProductoId))
                .OrderByDescending(p => p.ProductoId.HasValue)
                .ThenBy(p => p.Nombre);
        }

        /// <summary>
        /// Returns null when the id is not among the lead's available templates, so an id from
        /// another scope gives null.
        /// </summary>
        public PlantillaMensaje ObtenerValida(Lead lead, int plantillaId)
        {
            return ObtenerDisponibles(lead).FirstOrDefault(p => p.PlantillaMensajeId == plantillaId);
        }

        public MensajePlantillaViewModel CrearModelo(Lead lead, Usuario usuario, int? plantillaId, string origen)
        {
            var plantillas = ObtenerDisponibles(lead).ToList();
            // No available template gives null rather than an empty model.
            if (!plantillas.Any()) return null;

            // A null or unknown plantillaId falls back to the first template in list order, which
            // is the first product-specific one by name when any exists.
            var seleccionada = plantillas.FirstOrDefault(p => p.PlantillaMensajeId == plantillaId) ?? plantillas.First();
            var destinatario = WhatsAppLinkService.ObtenerNumeroContacto(lead);
            var numeroValido = WhatsAppLinkService.TryNormalizarNumeroParaguay(destinatario, out var numeroNormalizado);

            return new MensajePlantillaViewModel
            {
                LeadId = lead.LeadId,
                LeadNombre = lead.NombreEmpresa,
                Producto = lead.Producto.Nombre,
                Destinatario = string.IsNullOrWhiteSpace(destinatario) ? "Sin número registrado" : destinatario,
                NumeroValido = numeroValido,
                NumeroNormalizado = numeroNormalizado,
                Origen = string.Equals(origen, "Tareas", StringComparison.OrdinalIgnoreCase) ? "Tareas" : "Lead",
                TokenOperacion = Guid.NewGuid(),
                PlantillaMensajeId = seleccionada.PlantillaMensajeId,
                PlantillaNombre = seleccionada.Nombre,
                PlantillaProducto = seleccionada.Producto == null ? "General" : seleccionada.Producto.Nombre,
                Canal = seleccionada.Canal,
                Mensaje = _render.Renderizar(seleccionada, lead, usuario),
                Plantillas = plantillas.Select(p => new SelectListItem
                {
                    Value = p.PlantillaMensajeId.ToString(),
                    Text = p.Nombre + (p.ProductoId.HasValue ? string.Empty : " · General"),
                    Selected = p.PlantillaMensajeId == seleccionada.PlantillaMensajeId
                }).ToList()
            };
        }
    }
}
