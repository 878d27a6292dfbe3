/*
 * Turns WhatsApp Cloud API webhook payloads into stored events and applies them to leads and their
 * activities. Procesar parses the JSON into message and status items and resolves each item's
 * company from its phone number id or WABA id. It drops duplicates, both within the payload and
 * against stored events, and adds one WhatsAppWebhookEvento per remaining item. A status moves the
 * matching activity's WhatsApp state forward, and an incoming message becomes a new activity on
 * the lead whose phone number matches the sender. All changes go to the shared context and are
 * written by a single SaveChanges at the end, while RegistrarPayloadInvalido stores bodies that
 * could not be parsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Works on one injected context and never creates its own, so everything a Procesar call adds
    /// or changes stays pending until that call's final save.
    /// </summary>
    public sealed class WhatsAppWebhookService
    {
        /// <summary>
        /// The user name looked for first when choosing which user authors an activity created from
        /// an incoming message.
        /// </summary>
        private const string UsuarioSistema = "sistema.whatsapp";
        private readonly CrmDbContext _db;

        public WhatsAppWebhookService(CrmDbContext db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        /// <summary>
        /// Returns counts, not entities. For example, a payload with two messages where one id is
        /// already stored gives Recibidos 2, Duplicados 1 and Procesados 1. Invalid JSON throws
        /// ArgumentException from Parsear before anything is added, so the caller can record it
        /// with RegistrarPayloadInvalido.
        /// </summary>
        public WhatsAppWebhookProcessResult Procesar(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                throw new ArgumentException("El payload del webhook está vacío.", "payload");

            var items = Parsear(payload);
            // Valid JSON with no messages or statuses still becomes one "otro" item keyed by the
            // payload hash, so it is recorded rather than dropped.
            if (!items.Any()) items.Add(CrearEventoGenerico(payload));

            var result = new WhatsAppWebhookProcessResult { Recibidos = items.Count };
            // Catches repeats inside the same payload, which Existe cannot see because those
            // events are not saved yet.
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                var empresaId = ResolverEmpresaId(item);
                // The key is scoped by company, so the same event id under two companies is not a
                // duplicate; e.g. company 7 gives "7|message:abc" and an unresolved one
                // "sin-empresa|message:abc".
                var clave = (empresaId.HasValue ? empresaId.Value.ToString(CultureInfo.InvariantCulture) : "sin-empresa") + "|" + item.Clave;
                // vistos.Add runs first, so a repeat within the payload is counted without
                // querying the database.
                if (!vistos.Add(clave) || Existe(item, empresaId)) { result.Duplicados++; continue; }

                // The event is added before the company check, so unresolved items are stored too,
                // just flagged with an error.
                var evento = CrearEntidad(item, payload, empresaId);
                _db.WhatsAppWebhookEventos.Add(evento);

                // An item without a company is stored unprocessed with no audit entry and no
                // changes to leads or activities.
                if (!empresaId.HasValue)
                {
                    evento.Procesado = false;
                    evento.ErrorProcesamiento = "No se pudo identificar la empresa por PhoneNumberId o WABA ID.";
                    result.ConError++;
                    continue;
                }

                try
                {
                    // Any other event type, such as "otro", is only marked processed.
                    if (string.Equals(item.TipoEvento, "status", StringComparison.OrdinalIgnoreCase)) ProcesarStatus(item, evento, empresaId.Value);
                    else if (string.Equals(item.TipoEvento, "mensaje", StringComparison.OrdinalIgnoreCase)) ProcesarMensaje(item, evento, empresaId.Value);
                    else evento.Procesado = true;
                    // The audit entry goes into the same context, so it is saved together with the
                    // batch.
                    AuditoriaSeguridadService.Registrar(_db, empresaId.Value, null, "WhatsAppWebhookRecibido", "Webhook " + (item.TipoEvento ?? "otro") + " recibido y asociado a la empresa.");
                    result.Procesados++;
                }
                catch (Exception ex)
                {
                    evento.Procesado = false;
                    evento.ErrorProcesamiento = Limitar(ex.GetType().Name + ": " + ex.Message, 4000);
                    result.ConError++;
                }
            }
            // Nothing from this call is persisted until here, so a failing save stores none of the
            // batch's events or lead changes.
            _db.SaveChanges();
            return result;
        }

        /// <summary>
        /// A null payload is stored as empty text. The key is "invalid:" plus the payload's SHA-256
        /// hex, so resending the same bad body leaves a single row. Unlike Procesar, this saves at
        /// once.
        /// </summary>
        public void RegistrarPayloadInvalido(string payload, string error)
        {
            var texto = payload ?? string.Empty;
            var eventId = "invalid:" + CrearHash(texto);
            if (_db.WhatsAppWebhookEventos.Any(e => e.EmpresaId == null && e.EventId == eventId)) return;
            _db.WhatsAppWebhookEventos.Add(new WhatsAppWebhookEvento
            {
                EmpresaId = null,
                EventId = eventId,
                TipoEvento = "invalido",
                PayloadOriginal = texto,
                Procesado = false,
                ErrorProcesamiento = Limitar(error, 4000),
                FechaRecepcionUtc = DateTime.UtcNow
            });
            _db.SaveChanges();
        }

        /// <summary>
        /// Checks stored events in two ways. First it looks for the same event id within the
        /// company. If none is found, a stored event with the same message id, type and status also
        /// counts. For example, a second "delivered" for message X matches on "status:X:delivered".
        /// </summary>
        private bool Existe(WhatsAppWebhookItem item, int? empresaId)
        {
            if (!string.IsNullOrWhiteSpace(item.EventId) && _db.WhatsAppWebhookEventos.Any(e => e.EmpresaId == empresaId && e.EventId == item.EventId)) return true;
            if (!string.IsNullOrWhiteSpace(item.MetaMessageId))
                return _db.WhatsAppWebhookEventos.Any(e => e.EmpresaId == empresaId && e.MetaMessageId == item.MetaMessageId && e.TipoEvento == item.TipoEvento && e.Status == item.Status);
            return false;
        }

        /// <summary>
        /// A null result means no company matched, and Procesar then stores the event unassigned.
        /// </summary>
        private int? ResolverEmpresaId(WhatsAppWebhookItem item)
        {
            return new EmpresaIntegracionService(_db, new SecretEncryptionService()).ResolverEmpresaWhatsApp(item.PhoneNumberId, item.WabaId);
        }

        private void ProcesarStatus(WhatsAppWebhookItem item, WhatsAppWebhookEvento evento, int empresaId)
        {
            // Status events carry the id of a message sent earlier, so the matching activity is
            // found by MetaMessageId within the company. With no match the event is still marked
            // processed, and so is an event with no message id.
            var actividad = item.MetaMessageId == null ? null : _db.ActividadesLead.Include(a => a.Lead).FirstOrDefault(a => a.EmpresaId == empresaId && a.MetaMessageId == item.MetaMessageId);
            if (actividad != null)
            {
                evento.AsociadoLeadId = actividad.LeadId;
                evento.AsociadoActividadId = actividad.ActividadId;
                // Statuses only move forward. With an activity at "read" (3), a late "delivered"
                // (2) is ignored, while "failed" (4) replaces any known state. An unknown status
                // ranks 0.
                int actual = RangoEstado(actividad.WhatsAppEstado), nuevo = RangoEstado(item.Status);
                if (string.IsNullOrWhiteSpace(actividad.WhatsAppEstado) || nuevo >= actual)
                {
                    actividad.WhatsAppEstado = Limitar(item.Status, 50);
                    // With no timestamp in the event, the time of processing is used.
                    actividad.WhatsAppEstadoFechaUtc = item.FechaEventoUtc ?? DateTime.UtcNow;
                    // Error code and detail are written only for a failed status and are left
                    // untouched otherwise.
                    if (string.Equals(item.Status, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        actividad.WhatsAppErrorCodigo = Limitar(item.ErrorCodigo, 50);
                        actividad.WhatsAppErrorDetalle = item.ErrorDetalle;
                    }
                }
            }
            evento.Procesado = true;
        }

        private void ProcesarMensaje(WhatsAppWebhookItem item, WhatsAppWebhookEvento evento, int empresaId)
        {
            // A message whose id is already on an activity is linked to it and not logged again,
            // so a replayed message creates no second activity. A message with no id matches none.
            var existente = item.MetaMessageId == null ? null : _db.ActividadesLead.FirstOrDefault(a => a.EmpresaId == empresaId && a.MetaMessageId == item.MetaMessageId);
            if (existente != null)
            {
                evento.AsociadoLeadId = existente.LeadId;
                evento.AsociadoActividadId = existente.ActividadId;
                evento.Procesado = true;
                return;
            }

            // When no lead matches the sender, the event still counts as processed but creates no
            // activity.
            var lead = BuscarLead(empresaId, item.FromNumber);
            if (lead == null) { evento.Procesado = true; return; }

            // Prefers the company's active system user. Otherwise it takes any active member,
            // principal members first. With no user at all, the throw below makes the event an
            // error in Procesar.
            var usuario = _db.UsuariosEmpresas.Where(ue => ue.EmpresaId == empresaId && ue.Activo && ue.Usuario.Activo && ue.Usuario.UserName == UsuarioSistema).Select(ue => ue.Usuario).FirstOrDefault()
                ?? _db.UsuariosEmpresas.Where(ue => ue.EmpresaId == empresaId && ue.Activo && ue.Usuario.Activo).OrderByDescending(ue => ue.EsPrincipal).Select(ue => ue.Usuario).FirstOrDefault();
            if (usuario == null) throw new InvalidOperationException("No existe el usuario técnico para registrar el webhook.");

            // Falls back to the "Respuesta recibida" type when "WhatsApp recibido" is not active
            // or missing.
            int? tipoId = _db.TiposActividad.Where(t => t.Activo && t.Nombre == "WhatsApp recibido").Select(t => (int?)t.TipoActividadId).FirstOrDefault();
            if (!tipoId.HasValue) tipoId = _db.TiposActividad.Where(t => t.Activo && t.Nombre == "Respuesta recibida").Select(t => (int?)t.TipoActividadId).FirstOrDefault();
            if (!tipoId.HasValue) throw new InvalidOperationException("No existe el tipo de actividad WhatsApp recibido.");

            // Activity and lead dates use local server time, and the event timestamp is converted
            // to match.
            var ahora = DateTime.Now;
            var fecha = ConvertirFechaLocal(item.FechaEventoUtc, ahora);
            // Covers a text message with an empty body, which Parsear leaves without text; it
            // shows as "[Mensaje no textual: text]".
            var texto = string.IsNullOrWhiteSpace(item.TextoMensaje) ? "[Mensaje no textual: " + (item.TipoMensaje ?? "desconocido") + "]" : item.TextoMensaje;
            var actividad = new ActividadLead
            {
                EmpresaId = empresaId,
                LeadId = lead.LeadId,
                UsuarioId = usuario.UsuarioId,
                TipoActividadId = tipoId.Value,
                FechaActividad = fecha,
                Resultado = "Mensaje recibido por WhatsApp Cloud API",
                Comentario = Limitar(texto, 1000),
                ProximaAccion = "Revisar respuesta recibida",
                FechaProximaAccion = ahora,
                FechaCreacion = ahora,
                Activo = true,
                Canal = "WhatsApp",
                MetaMessageId = Limitar(item.MetaMessageId, 250)
            };
            _db.ActividadesLead.Add(actividad);
            // The lead moves to the "Respondió" state, or the state with Orden 3, only when its
            // current state is not closed. If no such state exists, the current state stays.
            if (!EsEstadoCerrado(lead.EstadoLead))
            {
                var estado = _db.EstadosLead.FirstOrDefault(e => e.Activo && (e.Nombre == "Respondió" || e.Orden == 3));
                if (estado != null) { lead.EstadoLeadId = estado.EstadoLeadId; lead.EstadoLead = estado; }
            }
            lead.FechaUltimoContacto = fecha;
            lead.FechaProximoSeguimiento = ahora;
            lead.FechaModificacion = ahora;
            lead.UsuarioModificacionId = usuario.UsuarioId;
            evento.AsociadoLeadId = lead.LeadId;
            // Set through the navigation property, because the new activity has no id until
            // SaveChanges.
            evento.ActividadAsociada = actividad;
            evento.Procesado = true;
        }

        /// <summary>
        /// A sender number that cannot be normalized matches no lead. Otherwise all active leads of
        /// the company are loaded with their contacts and scored in memory. The highest score wins,
        /// and ties go to the most recently modified (or created) lead, then to the highest LeadId.
        /// </summary>
        private Lead BuscarLead(int empresaId, string numero)
        {
            string normalizado;
            if (!WhatsAppLinkService.TryNormalizarNumeroParaguay(numero, out normalizado)) return null;
            return _db.Leads.Include(l => l.Contactos).Include(l => l.EstadoLead)
                .Where(l => l.EmpresaId == empresaId && l.Activo).ToList()
                .Select(l => new { Lead = l, Puntaje = PuntajeCoincidencia(l, normalizado) })
                .Where(x => x.Puntaje > 0).OrderByDescending(x => x.Puntaje).ThenByDescending(x => x.Lead.FechaModificacion ?? x.Lead.FechaCreacion).ThenByDescending(x => x.Lead.LeadId).FirstOrDefault()?.Lead;
        }

        /// <summary>
        /// Scores where the number was found, highest first. A match on the principal contact's
        /// WhatsApp scores 600, while a match only on the lead's own Telefono scores 350, so the
        /// first lead outranks the second. Zero means no match.
        /// </summary>
        private static int PuntajeCoincidencia(Lead lead, string normalizado)
        {
            // The principal contact is the newest active principal contact that belongs to the
            // lead's own company.
            var principal = lead.Contactos.Where(c => c.EmpresaId == lead.EmpresaId && c.Activo && c.EsPrincipal).OrderByDescending(c => c.FechaModificacion ?? c.FechaCreacion).FirstOrDefault();
            if (principal != null && Coincide(principal.WhatsApp, normalizado)) return 600;
            if (principal != null && Coincide(principal.Telefono, normalizado)) return 550;
            if (lead.Contactos.Any(c => c.EmpresaId == lead.EmpresaId && c.Activo && Coincide(c.WhatsApp, normalizado))) return 500;
            if (lead.Contactos.Any(c => c.EmpresaId == lead.EmpresaId && c.Activo && Coincide(c.Telefono, normalizado))) return 450;
            if (Coincide(lead.WhatsApp, normalizado)) return 400;
            if (Coincide(lead.Telefono, normalizado)) return 350;
            return 0;
        }

        /// <summary>
        /// Both numbers must normalize, so a stored number that cannot be parsed never matches.
        /// </summary>
        private static bool Coincide(string numero, string normalizado) { string actual; return WhatsAppLinkService.TryNormalizarNumeroParaguay(numero, out actual) && actual == normalizado; }
        /// <summary>
        /// A lead with no state counts as open.
        /// </summary>
        private static bool EsEstadoCerrado(EstadoLead estado) { return estado != null && (estado.Orden == 9 || estado.Orden == 10 || estado.Orden == 11 || string.Equals(estado.Nombre, "Ganado", StringComparison.OrdinalIgnoreCase) || string.Equals(estado.Nombre, "Perdido", StringComparison.OrdinalIgnoreCase) || string.Equals(estado.Nombre, "No interesado", StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Ranks delivery states for ProcesarStatus: sent 1, delivered 2, read 3, failed 4,
        /// anything else, including null, 0.
        /// </summary>
        private static int RangoEstado(string estado) { if (string.Equals(estado, "sent", StringComparison.OrdinalIgnoreCase)) return 1; if (string.Equals(estado, "delivered", StringComparison.OrdinalIgnoreCase)) return 2; if (string.Equals(estado, "read", StringComparison.OrdinalIgnoreCase)) return 3; if (string.Equals(estado, "failed", StringComparison.OrdinalIgnoreCase)) return 4; return 0; }
        /// <summary>
        /// Falls back to respaldo when there is no value, when the year is before 2000, or when it
        /// is more than a day past the current UTC time. Otherwise it converts to local time.
        /// </summary>
        private static DateTime ConvertirFechaLocal(DateTime? utc, DateTime respaldo) { if (!utc.HasValue) return respaldo; var valor = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc); return valor.Year < 2000 || valor > DateTime.UtcNow.AddDays(1) ? respaldo : valor.ToLocalTime(); }
        /// <summary>
        /// Identifier fields are cut with Limitar to fixed lengths, while the message text and the
        /// whole payload are stored uncut.
        /// </summary>
        private static WhatsAppWebhookEvento CrearEntidad(WhatsAppWebhookItem item, string payload, int? empresaId) { return new WhatsAppWebhookEvento { EmpresaId = empresaId, EventId = Limitar(item.EventId, 250), TipoEvento = Limitar(item.TipoEvento, 50), WaId = Limitar(item.WaId, 50), PhoneNumberId = Limitar(item.PhoneNumberId, 100), WabaId = Limitar(item.WabaId, 100), MetaMessageId = Limitar(item.MetaMessageId, 250), Status = Limitar(item.Status, 50), FromNumber = Limitar(item.FromNumber, 50), ToNumber = Limitar(item.ToNumber, 50), TextoMensaje = item.TextoMensaje, PayloadOriginal = payload, Procesado = false, FechaEventoUtc = item.FechaEventoUtc, FechaRecepcionUtc = DateTime.UtcNow }; }

        /// <summary>
        /// Walks entry[].changes[].value and turns every messages[] and statuses[] element into an
        /// item. Missing keys or wrong shapes yield no items rather than errors, thanks to the
        /// Valor, Diccionario and Lista helpers.
        /// </summary>
        private static IList<WhatsAppWebhookItem> Parsear(string payload)
        {
            IDictionary<string, object> root;
            // DeserializeObject returns dictionaries and object arrays, which the helpers below
            // expect. MaxJsonLength is set to 4194304 characters.
            try { var serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 }; root = serializer.DeserializeObject(payload) as IDictionary<string, object>; }
            catch (InvalidOperationException ex) { throw new ArgumentException("El payload no contiene JSON válido.", "payload", ex); }
            catch (ArgumentException ex) { throw new ArgumentException("El payload no contiene JSON válido.", "payload", ex); }
            // A JSON array or scalar at the root is rejected the same way as invalid JSON.
            if (root == null) throw new ArgumentException("El payload no contiene un objeto JSON válido.", "payload");
            var result = new List<WhatsAppWebhookItem>();
            foreach (var entryObj in Lista(Valor(root, "entry")))
            {
                // The entry's "id" is taken as the WABA id used to resolve the company.
                var entry = Diccionario(entryObj); var wabaId = Texto(entry, "id");
                foreach (var changeObj in Lista(Valor(entry, "changes")))
                {
                    var value = Diccionario(Valor(Diccionario(changeObj), "value"));
                    var metadata = Diccionario(Valor(value, "metadata"));
                    var phoneNumberId = Texto(metadata, "phone_number_id");
                    var displayPhoneNumber = Texto(metadata, "display_phone_number");
                    // Taken from the first contact only. Messages fall back to their "from" field
                    // when it is missing.
                    var waId = ObtenerWaId(value);
                    foreach (var msgObj in Lista(Valor(value, "messages")))
                    {
                        var msg = Diccionario(msgObj); var id = Texto(msg, "id"); var tipo = Texto(msg, "type");
                        var textoMensaje = string.Equals(tipo, "text", StringComparison.OrdinalIgnoreCase) ? Texto(Diccionario(Valor(msg, "text")), "body") : "[Mensaje no textual: " + (string.IsNullOrWhiteSpace(tipo) ? "desconocido" : tipo) + "]";
                        // A message with no id gets a hash of its JSON as its key.
                        result.Add(new WhatsAppWebhookItem { EventId = "message:" + (id ?? CrearHash(msgObj == null ? string.Empty : new JavaScriptSerializer().Serialize(msgObj))), TipoEvento = "mensaje", WaId = string.IsNullOrWhiteSpace(waId) ? Texto(msg, "from") : waId, PhoneNumberId = phoneNumberId, WabaId = wabaId, MetaMessageId = id, FromNumber = Texto(msg, "from"), ToNumber = displayPhoneNumber, TextoMensaje = textoMensaje, TipoMensaje = tipo, FechaEventoUtc = ParsearTimestamp(Texto(msg, "timestamp")) });
                    }
                    foreach (var statusObj in Lista(Valor(value, "statuses")))
                    {
                        // The status is lowercased, so the event id and the stored Status compare
                        // consistently; e.g. id X with "DELIVERED" gives "status:X:delivered". A
                        // missing status becomes the empty string.
                        var status = Diccionario(statusObj); var id = Texto(status, "id"); var estado = (Texto(status, "status") ?? string.Empty).ToLowerInvariant(); string codigo, detalle; ObtenerError(status, out codigo, out detalle); string recipient = Texto(status, "recipient_id");
                        // Direction is the reverse of messages: From is the business display
                        // number and To is the recipient.
                        result.Add(new WhatsAppWebhookItem { EventId = "status:" + (id ?? string.Empty) + ":" + estado, TipoEvento = "status", WaId = recipient, PhoneNumberId = phoneNumberId, WabaId = wabaId, MetaMessageId = id, Status = estado, FromNumber = displayPhoneNumber, ToNumber = recipient, ErrorCodigo = codigo, ErrorDetalle = detalle, FechaEventoUtc = ParsearTimestamp(Texto(status, "timestamp")) });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the current UTC time, because such a payload has no usable timestamp.
        /// </summary>
        private static WhatsAppWebhookItem CrearEventoGenerico(string payload) { return new WhatsAppWebhookItem { EventId = "payload:" + CrearHash(payload), TipoEvento = "otro", FechaEventoUtc = DateTime.UtcNow }; }
        /// <summary>
        /// Only the first error is read. The detail joins title, message and error_data.details
        /// with " | ", skipping blank parts.
        /// </summary>
        private static void ObtenerError(IDictionary<string, object> status, out string codigo, out string detalle) { codigo = null; detalle = null; var error = Lista(Valor(status, "errors")).Select(Diccionario).FirstOrDefault(); if (error == null) return; codigo = Texto(error, "code"); var data = Diccionario(Valor(error, "error_data")); detalle = Unir(Texto(error, "title"), Texto(error, "message"), Texto(data, "details")); }
        private static string ObtenerWaId(IDictionary<string, object> value) { var contact = Lista(Valor(value, "contacts")).Select(Diccionario).FirstOrDefault(); return contact != null ? Texto(contact, "wa_id") : null; }
        private static object Valor(IDictionary<string, object> diccionario, string clave) { object valor; return diccionario != null && diccionario.TryGetValue(clave, out valor) ? valor : null; }
        private static IDictionary<string, object> Diccionario(object valor) { return valor as IDictionary<string, object>; }
        /// <summary>
        /// Accepts object arrays or any IList and treats every other value as empty.
        /// </summary>
        private static IEnumerable<object> Lista(object valor) { if (valor == null) return Enumerable.Empty<object>(); var array = valor as object[]; if (array != null) return array; var list = valor as IList; return list != null ? list.Cast<object>() : Enumerable.Empty<object>(); }
        /// <summary>
        /// Non-string values are converted with the invariant culture, so a numeric JSON id becomes
        /// its plain digits.
        /// </summary>
        private static string Texto(IDictionary<string, object> diccionario, string clave) { var valor = Valor(diccionario, clave); return valor == null ? null : Convert.ToString(valor, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads Unix seconds. Non-numeric text or a value outside DateTime's range gives null.
        /// </summary>
        private static DateTime? ParsearTimestamp(string valor) { long segundos; if (!long.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out segundos)) return null; try { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(segundos); } catch (ArgumentOutOfRangeException) { return null; } }
        /// <summary>
        /// For example, ("A ", null, "B") gives "A | B".
        /// </summary>
        private static string Unir(params string[] partes) { return string.Join(" | ", partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim())); }
        /// <summary>
        /// Gives 64 lowercase hex characters; null is hashed the same as an empty string.
        /// </summary>
        private static string CrearHash(string valor) { using (var sha = SHA256.Create()) { var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(valor ?? string.Empty)); return string.Concat(bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture))); } }
        /// <summary>
        /// Null and empty come back unchanged. A 60-character value with maximo 50 keeps its first
        /// 50 characters.
        /// </summary>
        private static string Limitar(string valor, int maximo) { return string.IsNullOrEmpty(valor) ? valor : valor.Substring(0, Math.Min(valor.Length, maximo)); }
    }
}
