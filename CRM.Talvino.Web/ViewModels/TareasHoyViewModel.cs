/*
 * Backs the today's-tasks page. The first properties hold the filters (product, campaign, state,
 * priority, responsible user, city, follow-up date) and the selected section. After them come a
 * count and a list of TareaLeadItemViewModel for each of seven sections: new, overdue, today, no
 * response, replied, interested and no next action. TareaLeadItemViewModel is one lead row with
 * its contact numbers, dates, last activity, and flags for overdue, no next action and interested.
 */
using System.Collections.Generic;
using CRM.Talvino.Core.Models;

namespace CRM.Talvino.Web.ViewModels
{
    public class TareasHoyViewModel
    {
        public int? ProductoId { get; set; }

        public int? CampanaId { get; set; }

        public int? EstadoId { get; set; }

        public string Prioridad { get; set; }

        public int? ResponsableId { get; set; }

        public string Ciudad { get; set; }

        public System.DateTime? FechaSeguimiento { get; set; }

        public string Seccion { get; set; }

        public bool FiltrosAplicados { get; set; }

        public bool EsComercial { get; set; }

        public string UsuarioActual { get; set; }

        /// <summary>
        /// Each count is its own property, separate from the matching list. Nothing here keeps a
        /// count equal to its list's Count, so the two can differ.
        /// </summary>
        public int CantidadNuevos { get; set; }

        public int CantidadVencidos { get; set; }

        public int CantidadHoy { get; set; }

        public int CantidadSinRespuesta { get; set; }

        public int CantidadRespondieron { get; set; }

        public int CantidadInteresados { get; set; }

        public int CantidadSinProximaAccion { get; set; }

        public IList<TareaLeadItemViewModel> Nuevos { get; set; }

        public IList<TareaLeadItemViewModel> Vencidos { get; set; }

        public IList<TareaLeadItemViewModel> Hoy { get; set; }

        public IList<TareaLeadItemViewModel> SinRespuesta { get; set; }

        public IList<TareaLeadItemViewModel> Respondieron { get; set; }

        public IList<TareaLeadItemViewModel> Interesados { get; set; }

        public IList<TareaLeadItemViewModel> SinProximaAccion { get; set; }
    }

    public class TareaLeadItemViewModel
    {
        public int LeadId { get; set; }

        public string NombreEmpresa { get; set; }

        public string Producto { get; set; }

        public string Campana { get; set; }

        public string Ciudad { get; set; }

        public string Prioridad { get; set; }

        public string Estado { get; set; }

        public int EstadoOrden { get; set; }

        public string Telefono { get; set; }

        public string WhatsApp { get; set; }

        public string NumeroContacto { get; set; }

        public bool NumeroWhatsAppValido { get; set; }

        public System.DateTime? FechaUltimoContacto { get; set; }

        public System.DateTime? FechaProximoSeguimiento { get; set; }

        public string Responsable { get; set; }

        public string UltimaActividad { get; set; }

        public System.DateTime? FechaUltimaActividad { get; set; }

        /// <summary>
        /// The three flags are independent booleans, so one item can be overdue, lack a next action
        /// and be interested all at once.
        /// </summary>
        public bool SeguimientoVencido { get; set; }

        public bool SinProximaAccion { get; set; }

        public bool EsInteresado { get; set; }
    }
}
