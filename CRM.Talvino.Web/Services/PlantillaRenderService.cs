/*
 * Fills {{Name}} placeholders in message text with values from a lead, its main contact, product,
 * campaign and status, the salesperson, and company-level settings. Names match case-insensitively
 * and values are trimmed. Unknown names and missing values both become empty text. Company values
 * come from a fresh database context on every render.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Services
{
    public class PlantillaRenderService
    {
        /// <summary>
        /// Captures a brace-free name between double braces, ignoring surrounding spaces, so "{{
        /// Ciudad }}" and "{{Ciudad}}" both yield Ciudad.
        /// </summary>
        private static readonly Regex VariableRegex = new Regex(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);
        /// <summary>
        /// Company values collected by CargarEmpresa, already trimmed, for the Empresa* and URL
        /// placeholders.
        /// </summary>
        private sealed class ValoresEmpresaPlantilla
        {
            public string Nombre { get; set; }
            public string UrlBase { get; set; }
            public string WhatsApp { get; set; }
            public string Email { get; set; }
            public string UrlPoliticaPrivacidad { get; set; }
            public string UrlTerminos { get; set; }
            public string UrlLandingPetClinic { get; set; }
            public string UrlLandingSigmun { get; set; }
            public string UrlLandingSigpro { get; set; }
        }
        public string Renderizar(PlantillaMensaje plantilla, Lead lead, Usuario vendedor)
        {
            if (plantilla == null) throw new ArgumentNullException(nameof(plantilla));
            return Renderizar(plantilla.Texto, lead, vendedor);
        }

        /// <summary>
        /// A null texto renders as empty; lead is required, but a missing salesperson, contact,
        /// product, campaign or status just gives empty values.
        /// </summary>
        public string Renderizar(string texto, Lead lead, Usuario vendedor)
        {
            if (lead == null) throw new ArgumentNullException(nameof(lead));
            var contacto = WhatsAppLinkService.ObtenerContactoPrincipal(lead);
            var empresa = CargarEmpresa(lead.EmpresaId);
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "NombreEmpresa", Seguro(lead.NombreEmpresa) },
                { "NombreContacto", contacto == null ? string.Empty : Seguro(contacto.Nombre) },
                { "Ciudad", Seguro(lead.Ciudad) },
                { "Producto", lead.Producto == null ? string.Empty : Seguro(lead.Producto.NombreComercial ?? lead.Producto.Nombre) },
                { "UrlLanding", lead.Producto == null ? string.Empty : Seguro(lead.Producto.UrlLanding) },
                { "NombreVendedor", vendedor == null ? string.Empty : Seguro(vendedor.NombreCompleto) },
                { "Telefono", PrimerValor(contacto == null ? null : contacto.Telefono, lead.Telefono) },
                { "WhatsApp", PrimerValor(contacto == null ? null : contacto.WhatsApp, lead.WhatsApp) },
                { "Campaña", lead.Campana == null ? string.Empty : Seguro(lead.Campana.Nombre) },
                { "Campana", lead.Campana == null ? string.Empty : Seguro(lead.Campana.Nombre) },
                { "EstadoLead", lead.EstadoLead == null ? string.Empty : Seguro(lead.EstadoLead.Nombre) },
                { "EmpresaNombre", empresa.Nombre },
                { "EmpresaUrlBase", empresa.UrlBase },
                { "EmpresaWhatsApp", empresa.WhatsApp },
                { "EmpresaEmail", empresa.Email },
                { "UrlPoliticaPrivacidad", empresa.UrlPoliticaPrivacidad },
                { "UrlTerminos", empresa.UrlTerminos },
                { "UrlLandingPetClinic", empresa.UrlLandingPetClinic },
                { "UrlLandingSigmun", empresa.UrlLandingSigmun },
                { "UrlLandingSigpro", empresa.UrlLandingSigpro }
            };

            // Every match is replaced, known or not, so an unknown name silently disappears from
            // the output.
            return VariableRegex.Replace(texto ?? string.Empty, match =>
            {
                string valor;
                return valores.TryGetValue(match.Groups[1].Value.Trim(), out valor) ? valor ?? string.Empty : string.Empty;
            });
        }

        /// <summary>
        /// True when any {{...}} pattern is present, whether or not its name is known.
        /// </summary>
        public bool TieneVariablesSinResolver(string texto)
        {
            return !string.IsNullOrEmpty(texto) && VariableRegex.IsMatch(texto);
        }

        /// <summary>
        /// Unlike Seguro, it chooses among candidates: the first non-blank one is trimmed, else
        /// empty string.
        /// </summary>
        private static string PrimerValor(params string[] valores)
        {
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
            }
            return string.Empty;
        }

        private static string Seguro(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? string.Empty : valor.Trim();
        }

        /// <summary>
        /// Opens and disposes its own CrmDbContext per call. Parameter values win over Empresa
        /// columns, but ?? falls back only on null, so a blank non-null parameter yields empty
        /// text. The privacy, terms and landing URLs have no column fallback.
        /// </summary>
        private static ValoresEmpresaPlantilla CargarEmpresa(int empresaId)
        {
            using (var db = new CrmDbContext())
            {
                var empresa = db.Empresas
                    .FirstOrDefault(e => e.EmpresaId == empresaId);
                var parametros = new EmpresaParametroService(db, null);

                return new ValoresEmpresaPlantilla
                {
                    Nombre = Seguro(parametros.ObtenerValor(empresaId, "General", "NombreComercialPublico") ?? (empresa == null ? null : empresa.NombreComercial)),
                    UrlBase = Seguro(parametros.ObtenerValor(empresaId, "General", "UrlBase") ?? (empresa == null ? null : empresa.UrlBase)),
                    WhatsApp = Seguro(parametros.ObtenerValor(empresaId, "General", "WhatsAppSoporte") ?? (empresa == null ? null : empresa.WhatsApp)),
                    Email = Seguro(parametros.ObtenerValor(empresaId, "General", "EmailSoporte") ?? (empresa == null ? null : empresa.Email)),
                    UrlPoliticaPrivacidad = Seguro(parametros.ObtenerValor(empresaId, "General", "UrlPoliticaPrivacidad")),
                    UrlTerminos = Seguro(parametros.ObtenerValor(empresaId, "General", "UrlTerminos")),
                    UrlLandingPetClinic = Seguro(parametros.ObtenerValor(empresaId, "Landing", "UrlLandingPetClinic")),
                    UrlLandingSigmun = Seguro(parametros.ObtenerValor(empresaId, "Landing", "UrlLandingSigmun")),
                    UrlLandingSigpro = Seguro(parametros.ObtenerValor(empresaId, "Landing", "UrlLandingSigpro"))
                };
            }
        }
    }
}
