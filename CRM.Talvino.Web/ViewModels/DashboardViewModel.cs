/*
 * Carries the dashboard's lead counts and a list of Lead entities, ProximosSeguimientos, for
 * display; it holds no logic.
 */
using System.Collections.Generic;
using CRM.Talvino.Core.Models;

namespace CRM.Talvino.Web.ViewModels
{
    public class DashboardViewModel
    {
        public int TotalLeads { get; set; }
        public int LeadsNuevos { get; set; }
        public int LeadsInteresados { get; set; }
        public int SeguimientosVencidos { get; set; }
        public IList<Lead> ProximosSeguimientos { get; set; }
    }
}
