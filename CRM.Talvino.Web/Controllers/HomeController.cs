/*
 * Builds the dashboard for the current company. Every count and the list of upcoming follow-ups
 * start from one filter on that company's active leads, and each query runs against the
 * controller's own context. Dispose releases that context.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.ViewModels;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Dashboard.Ver")]
    public class HomeController : TenantControllerBase
    {
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index()
        {
            int empresaId = EmpresaIdActual;
            DateTime hoy = DateTime.Today;
            // The window is half-open: if today is a Monday, hasta is the next Monday, so
            // follow-ups due from Monday through Sunday are listed.
            DateTime hasta = hoy.AddDays(7);

            // This is still an unexecuted query, so each Count below and the final ToList send
            // their own database query built on this filter.
            var leadsBase = _db.Leads.Where(l =>
                l.EmpresaId == empresaId &&
                l.Activo);

            var viewModel = new DashboardViewModel
            {
                TotalLeads = leadsBase.Count(),
                LeadsNuevos = leadsBase.Count(l => l.EstadoLead.Nombre == "Nuevo"),
                LeadsInteresados = leadsBase.Count(l => l.EstadoLead.Nombre == "Interesado"),
                SeguimientosVencidos = leadsBase.Count(l => l.FechaProximoSeguimiento < hoy),
                ProximosSeguimientos = leadsBase
                    .Include(l => l.Producto)
                    .Include(l => l.EstadoLead)
                    .Where(l => l.FechaProximoSeguimiento >= hoy && l.FechaProximoSeguimiento < hasta)
                    .OrderBy(l => l.FechaProximoSeguimiento)
                    .Take(10)
                    .ToList()
            };

            return View(viewModel);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _db.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
