/*
 * Lists the current company's received WhatsApp webhook events, with each linked lead loaded, for
 * an admin page. Each filter argument is optional and narrows the same query only when supplied.
 * The chosen values are echoed back in the view model so the form keeps them. Results come newest
 * first, capped at 300 rows.
 */
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.ViewModels;
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("WhatsAppWebhook.Ver")]
    public class WhatsAppWebhookAdminController : TenantControllerBase
    {
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index(
            bool? procesado,
            string tipoEvento,
            string status,
            string fromNumber,
            string metaMessageId,
            DateTime? fechaDesde,
            DateTime? fechaHasta)
        {
            var empresaId = EmpresaIdActual;
            // The company filter is applied first and unconditionally, so every later filter only
            // narrows this company's events.
            var query = _db.WhatsAppWebhookEventos.Include(e => e.LeadAsociado).Where(e => e.EmpresaId == empresaId);

            if (procesado.HasValue)
                query = query.Where(e => e.Procesado == procesado.Value);

            if (!string.IsNullOrWhiteSpace(tipoEvento))
                query = query.Where(e => e.TipoEvento == tipoEvento);

            if (!string.IsNullOrWhiteSpace(status))
                query = query.Where(e => e.Status == status);

            // Phone number and message id match by substring, while event type and status must
            // match exactly.
            if (!string.IsNullOrWhiteSpace(fromNumber))
                query = query.Where(e => e.FromNumber.Contains(fromNumber));

            if (!string.IsNullOrWhiteSpace(metaMessageId))
                query = query.Where(e => e.MetaMessageId.Contains(metaMessageId));

            // The start bound is used as given, time part included.
            if (fechaDesde.HasValue)
                query = query.Where(e => e.FechaRecepcionUtc >= fechaDesde.Value);

            if (fechaHasta.HasValue)
            {
                // Makes the end date cover its whole day: any time on day D becomes midnight
                // starting D+1, compared with a strict less-than.
                var hastaExclusivo = fechaHasta.Value.Date.AddDays(1);
                query = query.Where(e => e.FechaRecepcionUtc < hastaExclusivo);
            }

            // Ordering by id after reception time keeps events with equal timestamps in a stable
            // order.
            var model = new WhatsAppWebhookAdminViewModel
            {
                Procesado = procesado,
                TipoEvento = tipoEvento,
                Status = status,
                FromNumber = fromNumber,
                MetaMessageId = metaMessageId,
                FechaDesde = fechaDesde,
                FechaHasta = fechaHasta,
                Eventos = query
                    .OrderByDescending(e => e.FechaRecepcionUtc)
                    .ThenByDescending(e => e.WhatsAppWebhookEventoId)
                    .Take(300)
                    .ToList()
            };

            return View(model);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _db.Dispose();
            base.Dispose(disposing);
        }
    }
}
