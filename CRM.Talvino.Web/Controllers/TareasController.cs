/*
 * Serves a daily task board for sales leads and the forms that record contact work on one lead.
 * Index loads the current company's active leads and narrows them by query-string filters and by
 * role. It maps each lead to a row view model and sorts the rows into buckets such as new,
 * overdue, due today or lacking a next step. The form actions come in GET/POST pairs: the GET
 * loads the lead through ObtenerLead and fills the form header. The POST validates, stages an
 * ActividadLead, updates state and dates where needed, audits, and saves through the shared _db
 * context in a single SaveChanges call.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Tareas.Ver")]
    public class TareasController : TenantControllerBase
    {
        /// <summary>
        /// One context per controller instance, released in Dispose. Helpers such as
        /// AgregarActividad, CambiarEstado and ActualizarModificacion only stage changes on it, so
        /// nothing is written until the calling action reaches its SaveChanges.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        /// <summary>
        /// Serves as the option list for the response form and as the whitelist the POST checks
        /// against, so entries must match the posted text exactly. "No interesado" and "Contactar
        /// más adelante" also drive special branches in RegistrarRespuesta.
        /// </summary>
        private static readonly string[] TiposRespuesta = new[]
        {
            "Pidió información", "Pidió precio", "Quiere demo", "No es dueño / no es decisor", "No interesado", "Contactar más adelante", "Otro"
        };

        /// <summary>
        /// Plays the same double role for the no-interest form. Choosing "Otro" additionally
        /// requires a written observation.
        /// </summary>
        private static readonly string[] MotivosNoInteres = new[]
        {
            "No tiene interés", "Ya tiene sistema", "No es decisor", "No tiene presupuesto", "Contactar más adelante", "Precio alto", "Otro"
        };

        /// <summary>
        /// filtrosAplicados is false on a first visit, which triggers the default filters below.
        /// The view model always sends it back as true, so later submissions keep exactly what the
        /// user chose, including empty filters.
        /// </summary>
        public ActionResult Index(
            int? productoId,
            int? campanaId,
            int? estadoId,
            string prioridad,
            int? responsableId,
            string ciudad,
            DateTime? fechaSeguimiento,
            string seccion,
            bool filtrosAplicados = false)
        {
            // A user who is missing or inactive gets a 401 here rather than a redirect.
            var usuario = ObtenerUsuarioActual();
            if (usuario == null) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);

            var empresaId = EmpresaIdActual;
            // Only active role assignments in this company whose role is also active are
            // considered.
            var roles = _db.UsuariosEmpresasRoles
                .Where(ur => ur.EmpresaId == empresaId && ur.UsuarioId == usuario.UsuarioId && ur.Activo && ur.Rol.Activo)
                .Select(ur => ur.Rol.Nombre)
                .ToList();
            // Commercial means holding Comercial without Administrador or Supervisor. For example,
            // roles {Comercial, Supervisor} give false, so that user sees every lead in the
            // company.
            var esComercial = !roles.Any(r => r == "Administrador" || r == "Supervisor") && roles.Contains("Comercial");

            // First-visit defaults: the active product matched by a fixed name in this company,
            // the user's own leads for commercial users, and the Prioridad section. If no such
            // product exists, productoId stays null and the product filter is not applied.
            if (!filtrosAplicados)
            {
                productoId = _db.Productos
                    .Where(p => p.EmpresaId == empresaId && p.Activo && p.Nombre == "PetClinic")
                    .Select(p => (int?)p.ProductoId)
                    .FirstOrDefault();
                if (esComercial) responsableId = usuario.UsuarioId;
                seccion = "Prioridad";
            }
            // Covers submitted forms that send an empty or blank section.
            if (string.IsNullOrWhiteSpace(seccion)) seccion = "Prioridad";

            // Eager includes let CrearItem and TieneRespuestaRecibida read contacts, activities
            // and activity types in memory after the single ToList below.
            var leadsQuery = _db.Leads
                .Include(l => l.Producto)
                .Include(l => l.Campana)
                .Include(l => l.EstadoLead)
                .Include(l => l.Contactos)
                .Include(l => l.Actividades.Select(a => a.TipoActividad))
                .Where(l => l.EmpresaId == empresaId && l.Activo);

            // For commercial users the responsible filter is forced to themselves whatever the
            // query string sent. The model echoes that value back, so the board stays limited to
            // their own leads.
            if (esComercial)
            {
                responsableId = usuario.UsuarioId;
                leadsQuery = leadsQuery.Where(l => l.ResponsableUsuarioId == usuario.UsuarioId);
            }
            if (productoId.HasValue) leadsQuery = leadsQuery.Where(l => l.ProductoId == productoId.Value);
            if (campanaId.HasValue) leadsQuery = leadsQuery.Where(l => l.CampanaId == campanaId.Value);
            if (estadoId.HasValue) leadsQuery = leadsQuery.Where(l => l.EstadoLeadId == estadoId.Value);
            if (!string.IsNullOrWhiteSpace(prioridad)) leadsQuery = leadsQuery.Where(l => l.Prioridad == prioridad);
            if (responsableId.HasValue) leadsQuery = leadsQuery.Where(l => l.ResponsableUsuarioId == responsableId.Value);
            // Substring match on city, for example "Asun" matches "Asunción".
            if (!string.IsNullOrWhiteSpace(ciudad)) leadsQuery = leadsQuery.Where(l => l.Ciudad.Contains(ciudad));
            if (fechaSeguimiento.HasValue)
            {
                // The filter covers one whole calendar day: a value at 15:30 becomes the half-open
                // range from that day's midnight up to, but not including, the next midnight.
                var fechaDesde = fechaSeguimiento.Value.Date;
                var fechaHasta = fechaDesde.AddDays(1);
                leadsQuery = leadsQuery.Where(l => l.FechaProximoSeguimiento >= fechaDesde && l.FechaProximoSeguimiento < fechaHasta);
            }

            var leads = leadsQuery.ToList();
            // Maps user id to display name for active members of this company. Distinct collapses
            // a user reached through several membership rows; otherwise ToDictionary would throw
            // on a duplicate key.
            var responsables = _db.UsuariosEmpresas
                .Where(ue => ue.EmpresaId == empresaId && ue.Activo && ue.Usuario.Activo)
                .Select(ue => ue.Usuario)
                .Distinct()
                .ToList()
                .ToDictionary(u => u.UsuarioId, u => u.NombreCompleto);

            // Everything below works on the in-memory rows; no further lead queries are issued.
            var items = leads.Select(l => CrearItem(l, responsables)).ToList();
            // Bucket boundaries use the server's local date, the same clock as the DateTime.Now
            // values written by the POST actions.
            var hoy = DateTime.Today;
            var manana = hoy.AddDays(1);
            // Buckets overlap. A Nuevo lead whose follow-up date was yesterday counts in both
            // Nuevos and Vencidos.
            var nuevos = items.Where(item => EstadoEs(item, "Nuevo")).OrderByTareas().ToList();
            // Overdue means a follow-up date before today's midnight in a state that is not closed
            // (orden 9–11).
            var vencidos = items.Where(item => item.FechaProximoSeguimiento.HasValue
                && item.FechaProximoSeguimiento.Value < hoy
                && !EsEstadoCerrado(item.EstadoOrden)).OrderByTareas().ToList();
            // Due today means a follow-up date from today's midnight up to, but not including,
            // tomorrow's, in a non-closed state.
            var paraHoy = items.Where(item => item.FechaProximoSeguimiento.HasValue
                && item.FechaProximoSeguimiento.Value >= hoy
                && item.FechaProximoSeguimiento.Value < manana
                && !EsEstadoCerrado(item.EstadoOrden)).OrderByTareas().ToList();
            // Contactado leads with no active "Respuesta recibida" activity in their loaded
            // history. The lookup goes back to the Lead entities because the row view model
            // carries no activity list.
            var sinRespuesta = items.Where(item => EstadoEs(item, "Contactado")
                && !TieneRespuestaRecibida(leads, item.LeadId)).OrderByTareas().ToList();
            var respondieron = items.Where(item => EstadoEs(item, "Respondió")).OrderByTareas().ToList();
            var interesados = items.Where(item => EstadoEs(item, "Interesado")).OrderByTareas().ToList();
            // Leads with no follow-up date at all, excluding closed states.
            var sinProximaAccion = items.Where(item => !item.FechaProximoSeguimiento.HasValue && !EsEstadoCerrado(item.EstadoOrden)).OrderByTareas().ToList();

            var model = new TareasHoyViewModel
            {
                ProductoId = productoId,
                CampanaId = campanaId,
                EstadoId = estadoId,
                Prioridad = prioridad,
                ResponsableId = responsableId,
                Ciudad = ciudad,
                FechaSeguimiento = fechaSeguimiento,
                Seccion = seccion,
                FiltrosAplicados = true,
                EsComercial = esComercial,
                UsuarioActual = usuario.NombreCompleto,
                CantidadNuevos = nuevos.Count,
                CantidadVencidos = vencidos.Count,
                CantidadHoy = paraHoy.Count,
                CantidadSinRespuesta = sinRespuesta.Count,
                CantidadRespondieron = respondieron.Count,
                CantidadInteresados = interesados.Count,
                CantidadSinProximaAccion = sinProximaAccion.Count,
                Nuevos = nuevos,
                Vencidos = vencidos,
                Hoy = paraHoy,
                SinRespuesta = sinRespuesta,
                Respondieron = respondieron,
                Interesados = interesados,
                SinProximaAccion = sinProximaAccion
            };
            // Dropdowns are built with the current filter values selected, so the page redisplays
            // the filters that produced it.
            PrepararFiltros(model);
            return View(model);
        }

        /// <summary>
        /// Checks the company's WhatsApp allowance before anything else, then sends the browser to
        /// a WhatsApp link for the lead's number. The link carries pre-filled text when a template
        /// applies. No activity is recorded here; that is done through RegistrarWhatsApp.
        /// </summary>
        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.Contactar")]
        public ActionResult AbrirWhatsApp(int id)
        {
            var empresaId = EmpresaIdActual;
            // The user may not resolve here, in which case a null id is handed to the allowance
            // check.
            var usuarioId = ObtenerUsuarioActual()?.UsuarioId;
            var whatsAppValidacion = new SaaSLimiteService(_db).PuedeUsarWhatsApp(empresaId, usuarioId);
            if (!whatsAppValidacion.Permitido)
            {
                TempData["Error"] = whatsAppValidacion.Mensaje;
                return RedirectToAction("Index");
            }

            // Contacts are loaded with the lead for the number lookup that follows.
            var lead = ObtenerLead(id, true);
            if (lead == null) return HttpNotFound();
            string numero;
            // The number must normalize as a Paraguayan number. Otherwise the user returns to the
            // board with an error in TempData.
            if (!TryNormalizarNumeroParaguay(WhatsAppLinkService.ObtenerNumeroContacto(lead), out numero))
            {
                TempData["Error"] = "El lead no tiene un número de WhatsApp o teléfono válido para Paraguay.";
                return RedirectToAction("Index");
            }

            // Takes the active WhatsApp template for the lead's product with the lowest id. With
            // none, mensaje stays null and the link is built without text.
            var plantilla = _db.PlantillasMensaje
                .Where(p => p.EmpresaId == empresaId && p.ProductoId == lead.ProductoId && p.Canal == "WhatsApp" && p.Activo)
                .OrderBy(p => p.PlantillaMensajeId)
                .FirstOrDefault();
            var usuario = ObtenerUsuarioActual();
            var mensaje = plantilla == null ? null : new PlantillaRenderService().Renderizar(plantilla, lead, usuario);
            var url = WhatsAppLinkService.CrearUrl(numero, mensaje);
            return Redirect(url);
        }

        /// <summary>
        /// Shows the confirmation form after the same allowance check as AbrirWhatsApp. The
        /// recipient shown is the raw contact number, not the normalized one.
        /// </summary>
        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.Contactar")]
        public ActionResult RegistrarWhatsApp(int id)
        {
            var empresaId = EmpresaIdActual;
            var usuarioId = ObtenerUsuarioActual()?.UsuarioId;
            var whatsAppValidacion = new SaaSLimiteService(_db).PuedeUsarWhatsApp(empresaId, usuarioId);
            if (!whatsAppValidacion.Permitido)
            {
                TempData["Error"] = whatsAppValidacion.Mensaje;
                return RedirectToAction("Index");
            }

            var lead = ObtenerLead(id, true);
            if (lead == null) return HttpNotFound();
            var model = new RegistrarWhatsAppViewModel { LeadId = id, Destinatario = WhatsAppLinkService.ObtenerNumeroContacto(lead) };
            CompletarEncabezado(model, lead);
            return View(model);
        }

        /// <summary>
        /// Here a failed allowance check becomes a model error, so the form is redisplayed with the
        /// message instead of redirecting.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.Contactar")]
        public ActionResult RegistrarWhatsApp(RegistrarWhatsAppViewModel model)
        {
            // ObtenerLead applies the company, active and ownership filters, so an id outside the
            // user's scope ends in 404.
            var lead = ObtenerLead(model.LeadId);
            var usuario = ObtenerUsuarioActual();
            if (lead == null) return HttpNotFound();
            if (usuario == null) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            var whatsAppValidacion = new SaaSLimiteService(_db).PuedeUsarWhatsApp(lead.EmpresaId, usuario.UsuarioId);
            if (!whatsAppValidacion.Permitido) ModelState.AddModelError(string.Empty, whatsAppValidacion.Mensaje);
            // The header is filled before validation so a redisplayed form still shows the lead
            // name and current state.
            CompletarEncabezado(model, lead);
            if (!ModelState.IsValid) return View(model);

            // The follow-up is fixed at exactly one day after now, for example sent at 10:00 gives
            // a follow-up at 10:00 tomorrow.
            var ahora = DateTime.Now;
            var proximo = ahora.AddDays(1);
            // A blank comment is replaced by a fixed confirmation text. When AgregarActividad
            // fails it has already added a model error, so the view shows it and nothing is saved.
            if (!AgregarActividad(lead, usuario, "WhatsApp enviado", "Mensaje enviado",
                string.IsNullOrWhiteSpace(model.Comentario) ? "WhatsApp enviado y confirmado por el usuario." : model.Comentario.Trim(),
                "Realizar seguimiento", proximo))
            {
                return View(model);
            }

            // Only a lead still in the first state (orden 1) moves to Contactado; leads further
            // along keep their state.
            if (lead.EstadoLead.Orden == 1) CambiarEstado(lead, "Contactado");
            ActualizarContacto(lead, usuario, ahora, proximo);
            Auditar(usuario, "WhatsAppEnviado", "WhatsApp enviado registrado para el lead " + lead.NombreEmpresa + ".");
            // Persists the staged activity together with the lead's state and date changes.
            _db.SaveChanges();
            TempData["Mensaje"] = "WhatsApp registrado y seguimiento programado para mañana.";
            return RedirectToAction("Index");
        }

        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.Contactar")]
        public ActionResult RegistrarLlamada(int id)
        {
            var lead = ObtenerLead(id);
            if (lead == null) return HttpNotFound();
            // Suggests a follow-up one day from now, which the user may change or clear.
            var model = new RegistrarLlamadaViewModel { LeadId = id, FechaProximoSeguimiento = DateTime.Now.AddDays(1) };
            CompletarEncabezado(model, lead);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.Contactar")]
        public ActionResult RegistrarLlamada(RegistrarLlamadaViewModel model)
        {
            var lead = ObtenerLead(model.LeadId);
            var usuario = ObtenerUsuarioActual();
            if (lead == null) return HttpNotFound();
            if (usuario == null) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            CompletarEncabezado(model, lead);
            // For a call the date is optional, but a given date must not already be past.
            ValidarFechaSeguimiento(model.FechaProximoSeguimiento, "FechaProximoSeguimiento", false);
            if (!ModelState.IsValid) return View(model);

            var ahora = DateTime.Now;
            if (!AgregarActividad(lead, usuario, "Llamada", model.Resultado.Trim(), model.Comentario.Trim(),
                Limpiar(model.ProximaAccion), model.FechaProximoSeguimiento))
            {
                return View(model);
            }

            // Same rule as WhatsApp: only a lead in orden 1 becomes Contactado.
            if (lead.EstadoLead.Orden == 1) CambiarEstado(lead, "Contactado");
            ActualizarContacto(lead, usuario, ahora, model.FechaProximoSeguimiento);
            Auditar(usuario, "LlamadaRegistrada", "Llamada registrada para el lead " + lead.NombreEmpresa + ".");
            _db.SaveChanges();
            TempData["Mensaje"] = "Llamada registrada correctamente.";
            return RedirectToAction("Index");
        }

        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.Contactar")]
        [Permiso("Leads.CambiarEstado")]
        public ActionResult RegistrarRespuesta(int id)
        {
            var lead = ObtenerLead(id);
            if (lead == null) return HttpNotFound();
            var model = new RegistrarRespuestaViewModel { LeadId = id, FechaProximoSeguimiento = DateTime.Now.AddDays(1) };
            CompletarEncabezado(model, lead);
            // Passing null leaves no response type preselected.
            PrepararTiposRespuesta(null);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.Contactar")]
        [Permiso("Leads.CambiarEstado")]
        public ActionResult RegistrarRespuesta(RegistrarRespuestaViewModel model)
        {
            var lead = ObtenerLead(model.LeadId);
            var usuario = ObtenerUsuarioActual();
            if (lead == null) return HttpNotFound();
            if (usuario == null) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            CompletarEncabezado(model, lead);
            // Rejects any response type not in TiposRespuesta exactly as written.
            if (!TiposRespuesta.Contains(model.TipoRespuesta)) ModelState.AddModelError("TipoRespuesta", "Seleccione un tipo de respuesta válido.");
            // "Contactar más adelante" makes the follow-up date mandatory. For every other type
            // the date may be left empty but still cannot be past.
            if (model.TipoRespuesta == "Contactar más adelante") ValidarFechaSeguimiento(model.FechaProximoSeguimiento, "FechaProximoSeguimiento", true);
            else ValidarFechaSeguimiento(model.FechaProximoSeguimiento, "FechaProximoSeguimiento", false);
            if (!ModelState.IsValid)
            {
                // Redisplay rebuilds the dropdown with the posted choice selected, since ViewBag
                // does not survive the round trip.
                PrepararTiposRespuesta(model.TipoRespuesta);
                return View(model);
            }

            var ahora = DateTime.Now;
            if (!AgregarActividad(lead, usuario, "Respuesta recibida", model.TipoRespuesta,
                model.TextoRespuesta.Trim(), Limpiar(model.ProximaAccion), model.FechaProximoSeguimiento))
            {
                PrepararTiposRespuesta(model.TipoRespuesta);
                return View(model);
            }

            // Only "No interesado" closes the lead. Every other response, including "Contactar más
            // adelante", moves it to Respondió whatever its previous state.
            CambiarEstado(lead, model.TipoRespuesta == "No interesado" ? "No interesado" : "Respondió");
            ActualizarContacto(lead, usuario, ahora, model.FechaProximoSeguimiento);
            Auditar(usuario, "RespuestaRegistrada", "Respuesta registrada para el lead " + lead.NombreEmpresa + ": " + model.TipoRespuesta + ".");
            _db.SaveChanges();
            TempData["Mensaje"] = "Respuesta registrada y estado actualizado.";
            return RedirectToAction("Index");
        }

        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.CambiarEstado")]
        public ActionResult MarcarInteresado(int id)
        {
            var lead = ObtenerLead(id);
            if (lead == null) return HttpNotFound();
            // Pre-fills a demo-coordination next action and a follow-up one day from now.
            var model = new MarcarInteresadoViewModel { LeadId = id, ProximaAccion = "Coordinar demostración", FechaProximoSeguimiento = DateTime.Now.AddDays(1) };
            CompletarEncabezado(model, lead);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.CambiarEstado")]
        public ActionResult MarcarInteresado(MarcarInteresadoViewModel model)
        {
            var lead = ObtenerLead(model.LeadId);
            var usuario = ObtenerUsuarioActual();
            if (lead == null) return HttpNotFound();
            if (usuario == null) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            CompletarEncabezado(model, lead);
            // An interested lead must have a future follow-up date.
            ValidarFechaSeguimiento(model.FechaProximoSeguimiento, "FechaProximoSeguimiento", true);
            if (!ModelState.IsValid) return View(model);

            var ahora = DateTime.Now;
            if (!AgregarActividad(lead, usuario, "Cambio de estado", "Interesado",
                string.IsNullOrWhiteSpace(model.Observacion) ? "Lead marcado como interesado." : model.Observacion.Trim(),
                model.ProximaAccion.Trim(), model.FechaProximoSeguimiento))
            {
                return View(model);
            }

            // The result matches ActualizarContacto with ahora: the state changes, the follow-up
            // is replaced, and the last contact becomes now.
            CambiarEstado(lead, "Interesado");
            ActualizarModificacion(lead, usuario, model.FechaProximoSeguimiento);
            lead.FechaUltimoContacto = ahora;
            Auditar(usuario, "LeadInteresado", "Lead marcado como interesado: " + lead.NombreEmpresa + ".");
            _db.SaveChanges();
            TempData["Mensaje"] = "Lead marcado como interesado.";
            return RedirectToAction("Index");
        }

        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.CambiarEstado")]
        public ActionResult MarcarNoInteresado(int id)
        {
            var lead = ObtenerLead(id);
            if (lead == null) return HttpNotFound();
            var model = new MarcarNoInteresadoViewModel { LeadId = id };
            CompletarEncabezado(model, lead);
            // Passing null leaves no reason preselected.
            PrepararMotivos(null);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.CambiarEstado")]
        public ActionResult MarcarNoInteresado(MarcarNoInteresadoViewModel model)
        {
            var lead = ObtenerLead(model.LeadId);
            var usuario = ObtenerUsuarioActual();
            if (lead == null) return HttpNotFound();
            if (usuario == null) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            CompletarEncabezado(model, lead);
            if (!MotivosNoInteres.Contains(model.Motivo)) ModelState.AddModelError("Motivo", "Seleccione un motivo válido.");
            // "Otro" needs a written observation; every other reason accepts an empty one.
            if (model.Motivo == "Otro" && string.IsNullOrWhiteSpace(model.Observacion)) ModelState.AddModelError("Observacion", "Describa el motivo.");
            if (!ModelState.IsValid)
            {
                PrepararMotivos(model.Motivo);
                return View(model);
            }

            // Example: reason "Precio alto" with observation " caro " gives "Motivo: Precio alto.
            // caro". Without an observation it gives "Motivo: Precio alto.".
            var comentario = "Motivo: " + model.Motivo + (string.IsNullOrWhiteSpace(model.Observacion) ? "." : ". " + model.Observacion.Trim());
            // No next action or date is stored. ActualizarModificacion with null then clears the
            // lead's follow-up, so the lead leaves every date-based bucket.
            if (!AgregarActividad(lead, usuario, "Cambio de estado", "No interesado", comentario, null, null))
            {
                PrepararMotivos(model.Motivo);
                return View(model);
            }

            CambiarEstado(lead, "No interesado");
            ActualizarModificacion(lead, usuario, null);
            lead.FechaUltimoContacto = DateTime.Now;
            Auditar(usuario, "LeadNoInteresado", "Lead marcado como no interesado: " + lead.NombreEmpresa + ". " + comentario);
            _db.SaveChanges();
            TempData["Mensaje"] = "Lead marcado como no interesado.";
            return RedirectToAction("Index");
        }

        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.ProgramarSeguimiento")]
        public ActionResult ProgramarSeguimiento(int id)
        {
            var lead = ObtenerLead(id);
            if (lead == null) return HttpNotFound();
            // Starts from the lead's existing follow-up date when there is one, otherwise one day
            // from now. An existing date already past fails validation if posted unchanged.
            var model = new ProgramarSeguimientoViewModel
            {
                LeadId = id,
                FechaProximoSeguimiento = lead.FechaProximoSeguimiento ?? DateTime.Now.AddDays(1),
                ProximaAccion = "Realizar seguimiento"
            };
            CompletarEncabezado(model, lead);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        [Permiso("Tareas.Acciones")]
        [Permiso("Leads.ProgramarSeguimiento")]
        public ActionResult ProgramarSeguimiento(ProgramarSeguimientoViewModel model)
        {
            var lead = ObtenerLead(model.LeadId);
            var usuario = ObtenerUsuarioActual();
            if (lead == null) return HttpNotFound();
            if (usuario == null) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            CompletarEncabezado(model, lead);
            // Here the date is mandatory as well as not past.
            ValidarFechaSeguimiento(model.FechaProximoSeguimiento, "FechaProximoSeguimiento", true);
            if (!ModelState.IsValid) return View(model);

            // A blank comment is replaced by a fixed note naming the task board as the source.
            var comentario = string.IsNullOrWhiteSpace(model.Comentario)
                ? "Seguimiento programado desde Tareas de hoy." : model.Comentario.Trim();
            if (!AgregarActividad(lead, usuario, "Seguimiento programado", "Programado", comentario, model.ProximaAccion.Trim(), model.FechaProximoSeguimiento))
            {
                return View(model);
            }

            // The state is left as it is; only the follow-up date and modification fields change.
            // FechaUltimoContacto is not touched either.
            ActualizarModificacion(lead, usuario, model.FechaProximoSeguimiento);
            Auditar(usuario, "SeguimientoProgramado", "Seguimiento programado para el lead " + lead.NombreEmpresa + ".");
            _db.SaveChanges();
            TempData["Mensaje"] = "Seguimiento programado correctamente.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Public static entry point that delegates to WhatsAppLinkService. CrearItem also uses it
        /// to flag rows whose number is usable.
        /// </summary>
        public static bool TryNormalizarNumeroParaguay(string numero, out string normalizado)
        {
            return WhatsAppLinkService.TryNormalizarNumeroParaguay(numero, out normalizado);
        }

        /// <summary>
        /// Contact details prefer the newest active principal contact of the lead's company and
        /// fall back to the lead's own fields. Example: a contact with a phone but no WhatsApp, on
        /// a lead with WhatsApp set, gives Telefono from the contact. WhatsApp and NumeroContacto
        /// then both come from the lead's WhatsApp.
        /// </summary>
        private TareaLeadItemViewModel CrearItem(Lead lead, IDictionary<int, string> responsables)
        {
            var contacto = lead.Contactos
                .Where(c => c.EmpresaId == lead.EmpresaId && c.Activo && c.EsPrincipal)
                .OrderByDescending(c => c.FechaModificacion ?? c.FechaCreacion)
                .FirstOrDefault();
            var telefono = PrimerValor(contacto == null ? null : contacto.Telefono, lead.Telefono);
            var whatsAppContacto = PrimerValor(contacto == null ? null : contacto.WhatsApp, lead.WhatsApp);
            // WhatsApp wins over the phone for the number used in links; with neither, the value
            // is null and is flagged invalid.
            var numeroContacto = PrimerValor(whatsAppContacto, telefono);
            string numeroWhatsAppNormalizado;
            // Most recent active activity by FechaActividad; its TipoActividad was loaded by the
            // Index query.
            var ultimaActividad = lead.Actividades
                .Where(a => a.EmpresaId == lead.EmpresaId && a.Activo)
                .OrderByDescending(a => a.FechaActividad)
                .FirstOrDefault();
            string responsable;
            // "Sin asignar" covers both a lead with no responsible and one whose responsible is
            // not an active member of this company.
            if (!lead.ResponsableUsuarioId.HasValue || !responsables.TryGetValue(lead.ResponsableUsuarioId.Value, out responsable)) responsable = "Sin asignar";
            // SeguimientoVencido here ignores the lead's state, while the Vencidos bucket also
            // excludes closed states.
            return new TareaLeadItemViewModel
            {
                LeadId = lead.LeadId,
                NombreEmpresa = lead.NombreEmpresa,
                Producto = lead.Producto.Nombre,
                Campana = lead.Campana == null ? "—" : lead.Campana.Nombre,
                Ciudad = string.IsNullOrWhiteSpace(lead.Ciudad) ? "—" : lead.Ciudad,
                Prioridad = lead.Prioridad,
                Estado = lead.EstadoLead.Nombre,
                EstadoOrden = lead.EstadoLead.Orden,
                Telefono = telefono,
                WhatsApp = whatsAppContacto,
                NumeroContacto = numeroContacto,
                NumeroWhatsAppValido = TryNormalizarNumeroParaguay(numeroContacto, out numeroWhatsAppNormalizado),
                FechaUltimoContacto = lead.FechaUltimoContacto,
                FechaProximoSeguimiento = lead.FechaProximoSeguimiento,
                FechaUltimaActividad = ultimaActividad == null ? (DateTime?)null : ultimaActividad.FechaActividad,
                Responsable = responsable,
                UltimaActividad = ultimaActividad == null ? "Sin actividad" : (ultimaActividad.TipoActividad.Nombre + (string.IsNullOrWhiteSpace(ultimaActividad.Resultado) ? "" : " · " + ultimaActividad.Resultado)),
                SeguimientoVencido = lead.FechaProximoSeguimiento.HasValue && lead.FechaProximoSeguimiento.Value < DateTime.Today,
                SinProximaAccion = !lead.FechaProximoSeguimiento.HasValue,
                EsInteresado = lead.EstadoLead.Nombre == "Interesado"
            };
        }

        /// <summary>
        /// Fills the four filter dropdowns in ViewBag for the Index view, each with the current
        /// filter value preselected.
        /// </summary>
        private void PrepararFiltros(TareasHoyViewModel model)
        {
            var empresaId = EmpresaIdActual;
            // Products and campaigns are limited to the current company and sorted by name.
            ViewBag.Productos = new SelectList(_db.Productos.Where(p => p.EmpresaId == empresaId && p.Activo).OrderBy(p => p.Nombre).ToList(), "ProductoId", "Nombre", model.ProductoId);
            ViewBag.Campanas = new SelectList(_db.Campanas.Where(c => c.EmpresaId == empresaId && c.Activo).OrderBy(c => c.Nombre).ToList(), "CampanaId", "Nombre", model.CampanaId);
            // Lead states are listed by their Orden, the same order ObtenerOrdenEstado assumes.
            ViewBag.Estados = new SelectList(_db.EstadosLead.Where(e => e.Activo).OrderBy(e => e.Orden).ToList(), "EstadoLeadId", "Nombre", model.EstadoId);
            // Priorities are the fixed letters A, B and C, matched literally by the Index filter.
            ViewBag.Prioridades = new SelectList(new List<string> { "A", "B", "C" }, model.Prioridad);
            // Users are sorted by first name then surname in the query. NombreCompleto is read
            // only after ToList, in memory.
            var responsables = _db.UsuariosEmpresas
                .Where(ue => ue.EmpresaId == empresaId && ue.Activo && ue.Usuario.Activo)
                .Select(ue => ue.Usuario)
                .Distinct()
                .OrderBy(u => u.Nombre)
                .ThenBy(u => u.Apellido)
                .ToList()
                .Select(u => new { u.UsuarioId, Nombre = u.NombreCompleto })
                .ToList();
            ViewBag.Responsables = new SelectList(responsables, "UsuarioId", "Nombre", model.ResponsableId);
        }

        /// <summary>
        /// Returns null when the lead belongs to another company or is inactive. It also returns
        /// null when a commercial user without supervision asks for a lead assigned to someone
        /// else; callers turn null into 404.
        /// </summary>
        private Lead ObtenerLead(int id, bool incluirContactos = false)
        {
            var empresaId = EmpresaIdActual;
            var usuario = ObtenerUsuarioActual();
            IQueryable<Lead> query = _db.Leads
                .Include(l => l.EstadoLead)
                .Include(l => l.Producto)
                .Include(l => l.Campana)
                .Where(l => l.EmpresaId == empresaId && l.LeadId == id && l.Activo);

            // Ownership narrowing applies only when the user resolves and
            // EsComercialSinSupervision holds for this company.
            if (usuario != null && EsComercialSinSupervision(usuario.UsuarioId, empresaId))
                query = query.Where(l => l.ResponsableUsuarioId == usuario.UsuarioId);

            if (incluirContactos) query = query.Include(l => l.Contactos);
            return query.SingleOrDefault();
        }

        /// <summary>
        /// Same role rule as Index: Comercial without Administrador or Supervisor, counting only
        /// active assignments of active roles in this company.
        /// </summary>
        private bool EsComercialSinSupervision(int usuarioId, int empresaId)
        {
            var roles = _db.UsuariosEmpresasRoles
                .Where(ur => ur.EmpresaId == empresaId && ur.UsuarioId == usuarioId && ur.Activo && ur.Rol.Activo)
                .Select(ur => ur.Rol.Nombre).ToList();
            return roles.Contains("Comercial") && !roles.Any(r => r == "Administrador" || r == "Supervisor");
        }

        /// <summary>
        /// Matches the authenticated login name against an active user, giving null when none
        /// exists or the user is inactive.
        /// </summary>
        private Usuario ObtenerUsuarioActual()
        {
            return _db.Usuarios.SingleOrDefault(u => u.UserName == User.Identity.Name && u.Activo);
        }

        /// <summary>
        /// Stages a new activity without saving, looking up its type by exact name among active
        /// types. Resultado and ProximaAccion are cut to 250 characters and Comentario to 1000. A
        /// blank comment becomes the type name plus a period, for example "Llamada.".
        /// </summary>
        private bool AgregarActividad(Lead lead, Usuario usuario, string tipo, string resultado, string comentario, string proximaAccion, DateTime? fechaProxima)
        {
            var tipoActividadId = _db.TiposActividad.Where(t => t.Activo && t.Nombre == tipo).Select(t => (int?)t.TipoActividadId).FirstOrDefault();
            if (!tipoActividadId.HasValue)
            {
                // Adds a form-wide error and returns false so the caller redisplays the form
                // instead of saving.
                ModelState.AddModelError(string.Empty, "No existe el tipo de actividad '" + tipo + "'. Ejecute la migración de la Fase 1.");
                return false;
            }
            _db.ActividadesLead.Add(new ActividadLead
            {
                EmpresaId = lead.EmpresaId,
                LeadId = lead.LeadId,
                UsuarioId = usuario.UsuarioId,
                TipoActividadId = tipoActividadId.Value,
                FechaActividad = DateTime.Now,
                Resultado = Limitar(resultado, 250),
                Comentario = Limitar(string.IsNullOrWhiteSpace(comentario) ? tipo + "." : comentario, 1000),
                ProximaAccion = Limitar(proximaAccion, 250),
                FechaProximaAccion = fechaProxima,
                FechaCreacion = DateTime.Now,
                Activo = true
            });
            return true;
        }

        private void CambiarEstado(Lead lead, string nombre)
        {
            // The expected position is also used for matching, so a state whose name differs can
            // still be found by its Orden.
            var orden = ObtenerOrdenEstado(nombre);
            // Takes the first active state matching either the name or that position. An unknown
            // name maps to orden 0, so only the name can match then.
            var estado = _db.EstadosLead.FirstOrDefault(e => e.Activo && (e.Nombre == nombre || e.Orden == orden));
            // A missing state throws rather than adding a model error, so the action ends without
            // saving.
            if (estado == null) throw new InvalidOperationException("No existe el estado requerido: " + nombre);
            lead.EstadoLeadId = estado.EstadoLeadId;
            // Setting the navigation too lets later reads of lead.EstadoLead in this request see
            // the new state.
            lead.EstadoLead = estado;
        }

        /// <summary>
        /// Contact actions record when contact happened and then the usual modification fields.
        /// </summary>
        private static void ActualizarContacto(Lead lead, Usuario usuario, DateTime fechaContacto, DateTime? proximo)
        {
            lead.FechaUltimoContacto = fechaContacto;
            ActualizarModificacion(lead, usuario, proximo);
        }

        /// <summary>
        /// Overwrites the follow-up unconditionally, so passing null clears it.
        /// </summary>
        private static void ActualizarModificacion(Lead lead, Usuario usuario, DateTime? proximo)
        {
            lead.FechaProximoSeguimiento = proximo;
            lead.UsuarioModificacionId = usuario.UsuarioId;
            lead.FechaModificacion = DateTime.Now;
        }

        private void Auditar(Usuario usuario, string evento, string descripcion)
        {
            // Hands the shared context and the current request to the audit service.
            AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, evento, descripcion, Request);
        }

        /// <summary>
        /// Requires EstadoLead to be loaded; ObtenerLead always includes it.
        /// </summary>
        private static void CompletarEncabezado(AccionLeadViewModel model, Lead lead)
        {
            model.LeadNombre = lead.NombreEmpresa;
            model.EstadoActual = lead.EstadoLead.Nombre;
        }

        private void PrepararTiposRespuesta(string seleccionado)
        {
            // Rebuilt on every render because ViewBag values last for one request only.
            ViewBag.TiposRespuesta = new SelectList(TiposRespuesta, seleccionado);
        }

        private void PrepararMotivos(string seleccionado)
        {
            ViewBag.Motivos = new SelectList(MotivosNoInteres, seleccionado);
        }

        /// <summary>
        /// Allows one minute of grace for a date picked just before submitting. At 10:00:30,
        /// 09:59:45 is accepted and 09:59:00 is rejected. A missing mandatory date adds only the
        /// first error.
        /// </summary>
        private void ValidarFechaSeguimiento(DateTime? fecha, string campo, bool obligatoria)
        {
            if (obligatoria && !fecha.HasValue) ModelState.AddModelError(campo, "Seleccione la fecha del próximo seguimiento.");
            if (fecha.HasValue && fecha.Value < DateTime.Now.AddMinutes(-1)) ModelState.AddModelError(campo, "La fecha del seguimiento no puede estar vencida.");
        }

        private static bool TieneRespuestaRecibida(IEnumerable<Lead> leads, int leadId)
        {
            // First throws if leadId is not in leads. Index passes the same list it built the rows
            // from, so every id is present.
            return leads.First(l => l.LeadId == leadId).Actividades.Any(a => a.Activo && a.TipoActividad.Nombre == "Respuesta recibida");
        }

        private static bool EstadoEs(TareaLeadItemViewModel item, string estado)
        {
            // Matches either the position or a case-insensitive name. Unknown names give 0, which
            // matches by position only a row whose orden is also 0.
            var orden = ObtenerOrdenEstado(estado);
            return item.EstadoOrden == orden || string.Equals(item.Estado, estado, StringComparison.OrdinalIgnoreCase);
        }

        private static bool EsEstadoCerrado(int orden)
        {
            // Orders 9, 10 and 11 are Ganado, Perdido and No interesado in ObtenerOrdenEstado.
            return orden == 9 || orden == 10 || orden == 11;
        }

        /// <summary>
        /// Fixed name-to-position table that must agree with the Orden values stored in
        /// EstadosLead. Any other name returns 0.
        /// </summary>
        private static int ObtenerOrdenEstado(string estado)
        {
            if (estado == "Nuevo") return 1;
            if (estado == "Contactado") return 2;
            if (estado == "Respondió") return 3;
            if (estado == "Interesado") return 4;
            if (estado == "Demo agendada") return 5;
            if (estado == "Demo realizada") return 6;
            if (estado == "Propuesta enviada") return 7;
            if (estado == "Negociación") return 8;
            if (estado == "Ganado") return 9;
            if (estado == "Perdido") return 10;
            if (estado == "No interesado") return 11;
            if (estado == "Pendiente seguimiento") return 12;
            return 0;
        }

        private static string PrimerValor(params string[] valores)
        {
            // Returns the first non-blank value untrimmed, or null when all are null or blank.
            return valores.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        private static string Limpiar(string valor)
        {
            // Blank input becomes null, so optional fields are stored empty rather than as
            // whitespace.
            return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
        }

        private static string Limitar(string valor, int maximo)
        {
            // Null or empty values pass through unchanged; otherwise a 300-character text is cut
            // to its first 250 when maximo is 250.
            return string.IsNullOrEmpty(valor) ? valor : valor.Substring(0, Math.Min(valor.Length, maximo));
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the context only on an explicit dispose, before the base class cleans up.
            if (disposing) _db.Dispose();
            base.Dispose(disposing);
        }
    }
}
