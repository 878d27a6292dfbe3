/*
 * Tests the WhatsApp Cloud API webhook in two ways: the outer tests post Meta-shaped JSON to the
 * running site's WhatsAppWebhook endpoint and read results back with SQL, while the nested
 * Servicios class calls WhatsAppWebhookService, WhatsAppWebhookConfiguration and
 * EmpresaIntegracionService directly on BaseLocal. Both seed companies, integrations, leads and
 * sent activities with the same static builders, which take an Insertar delegate so one builder
 * writes through either database. Payload, Entrada, Mensaje and Estado build the JSON by string
 * concatenation, and Firmar signs the UTF-8 body with HMAC-SHA256 for the X-Hub-Signature-256
 * header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Services;
using Xunit;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// The WhatsApp webhook as Meta calls it (subscription check, signed deliveries of messages and
    /// statuses) and the events page, through the running site; the integration rows are written
    /// with SQL.
    /// </summary>
    [Collection("Sitio")]
    public class WebhookTests
    {
        /// <summary>
        /// Shared by every class in the "Sitio" collection and injected by xUnit.
        /// </summary>
        private readonly SitioFixture _sitio;

        public WebhookTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void Suscripcion_DevuelveElRetoConElTokenDeLaEmpresa_YOtroTokenRecibe403()
        {
            var canal = EmpresaConWhatsApp("secreto-suscripcion");
            // Uses the raw HttpClient because the subscription check is a plain GET whose status,
            // content type and body are checked.
            var cliente = _sitio.NuevoNavegador().Cliente;

            // The site must echo the hub.challenge value back as text/plain when hub.verify_token
            // equals the company's WebhookVerifyToken.
            var ok = cliente.GetAsync("WhatsAppWebhook?hub.mode=subscribe&hub.verify_token=" + canal.Token + "&hub.challenge=reto-4821").Result;
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Equal("text/plain", ok.Content.Headers.ContentType.MediaType);
            Assert.Equal("reto-4821", ok.Content.ReadAsStringAsync().Result);

            // The same token with a suffix is not accepted and gets 403.
            var malo = cliente.GetAsync("WhatsAppWebhook?hub.mode=subscribe&hub.verify_token=" + canal.Token + "-otro&hub.challenge=reto-4821").Result;
            Assert.Equal(HttpStatusCode.Forbidden, malo.StatusCode);
        }

        [Fact]
        public void Mensaje_FirmadoCreaActividadYPasaLeadARespondio_YLaMismaEntregaSeGuardaUnaVez()
        {
            var canal = EmpresaConWhatsApp("secreto-mensaje");
            // The site database holds a user named sistema.whatsapp; the activity created from the
            // message is recorded under that user.
            long sistema = _sitio.SqlEntero("SELECT UsuarioId FROM Usuarios WHERE UserName = @u", ("@u", "sistema.whatsapp"));
            // Links the system user to the company; Sitio adds @ahora and returns the new row id,
            // which is unused here.
            Sitio("INSERT INTO UsuariosEmpresas (UsuarioId, EmpresaId, Activo, EsPrincipal, FechaCreacion) VALUES (@u, @e, 1, 0, @ahora)", ("@u", sistema), ("@e", canal.Empresa));
            // The lead's number 0981 222333 and the sender 595981222333 are expected to match,
            // since the event ends up linked to this lead.
            int lead = Lead(Sitio, canal.Empresa, "0981 222333", "Contactado");
            string wamid = "wamid." + Guid.NewGuid().ToString("N");
            string cuerpo = Payload(Entrada(canal, Mensaje("595981222333", wamid, "Hola, quiero precios")));

            var primera = Entregar(cuerpo, Firmar("secreto-mensaje", cuerpo));
            Assert.Equal(HttpStatusCode.OK, primera.StatusCode);
            Assert.Equal("EVENT_RECEIVED", primera.Content.ReadAsStringAsync().Result);
            // The same signed body a second time is still accepted with 200, but the checks below
            // show it stored only once.
            Assert.Equal(HttpStatusCode.OK, Entregar(cuerpo, Firmar("secreto-mensaje", cuerpo)).StatusCode);

            Assert.Equal(1, _sitio.SqlEntero("SELECT COUNT(*) FROM WhatsAppWebhookEventos WHERE EmpresaId = @e AND MetaMessageId = @m AND TipoEvento = 'mensaje' AND Procesado = 1 AND AsociadoLeadId = @l",
                ("@e", canal.Empresa), ("@m", wamid), ("@l", lead)));
            // Joins activity type, text, channel and user into one string so a single query checks
            // them all.
            Assert.Equal("WhatsApp recibido|Hola, quiero precios|WhatsApp|" + sistema, _sitio.Sql(
                "SELECT t.Nombre || '|' || a.Comentario || '|' || a.Canal || '|' || a.UsuarioId FROM ActividadesLead a JOIN TiposActividad t ON t.TipoActividadId = a.TipoActividadId WHERE a.LeadId = @l",
                ("@l", lead)));
            Assert.Equal(1, _sitio.SqlEntero("SELECT COUNT(*) FROM ActividadesLead WHERE LeadId = @l", ("@l", lead)));
            // Receiving a message moves the lead from Contactado to Respondió.
            Assert.Equal("Respondió", _sitio.Sql("SELECT e.Nombre FROM Leads l JOIN EstadosLead e ON e.EstadoLeadId = l.EstadoLeadId WHERE l.LeadId = @l", ("@l", lead)));
        }

        [Fact]
        public void Estados_EntregadoLeidoYFallidoActualizanLaActividadEnviada()
        {
            var canal = EmpresaConWhatsApp("secreto-estados");
            int lead = Lead(Sitio, canal.Empresa, "0981 333444", "Contactado");
            int usuario = _sitio.CrearUsuario("estados" + Guid.NewGuid().ToString("N").Substring(0, 8), "Clave1234", "Comercial", canal.Empresa);
            string wamid = "wamid." + Guid.NewGuid().ToString("N");
            // A sent message with state 'sent' whose MetaMessageId is wamid; status deliveries
            // find the activity through that id.
            int actividad = Actividad(Sitio, canal.Empresa, lead, usuario, wamid);

            // Starts with a comma because Estado appends it inside the status object after
            // recipient_id.
            var errores = ",\"errors\":[{\"code\":131026,\"title\":\"Message undeliverable\",\"message\":\"No se pudo entregar\",\"error_data\":{\"details\":\"El receptor no puede recibir el mensaje\"}}]";
            // Each state is sent in order delivered, read, failed, and after each delivery the
            // activity must hold that state.
            foreach (var (estado, extra) in new[] { ("delivered", ""), ("read", ""), ("failed", errores) })
            {
                string cuerpo = Payload(Entrada(canal, Estado(wamid, estado, extra)));
                Assert.Equal(HttpStatusCode.OK, Entregar(cuerpo, Firmar("secreto-estados", cuerpo)).StatusCode);
                Assert.Equal(estado, _sitio.Sql("SELECT WhatsAppEstado FROM ActividadesLead WHERE ActividadId = @a", ("@a", actividad)));
            }

            // The error code and a detail built from title, message and details joined with " | "
            // are stored on the activity.
            Assert.Equal("131026|Message undeliverable | No se pudo entregar | El receptor no puede recibir el mensaje",
                _sitio.Sql("SELECT WhatsAppErrorCodigo || '|' || WhatsAppErrorDetalle FROM ActividadesLead WHERE ActividadId = @a", ("@a", actividad)));
            // Every status delivery is kept as its own event linked to the activity, three in all.
            Assert.Equal(3, _sitio.SqlEntero("SELECT COUNT(*) FROM WhatsAppWebhookEventos WHERE EmpresaId = @e AND AsociadoActividadId = @a", ("@e", canal.Empresa), ("@a", actividad)));
        }

        [Fact]
        public void FirmaMalaRecibe403_CuerpoNoJsonRecibe400YQuedaInvalido_YModoPruebaSinSecretoAceptaSinFirma()
        {
            var canal = EmpresaConWhatsApp("secreto-bueno");
            string cuerpo = Payload(Entrada(canal, Mensaje("595981555666", "wamid." + Guid.NewGuid().ToString("N"), "Hola")));
            // A body signed with another secret is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, Entregar(cuerpo, Firmar("secreto-malo", cuerpo)).StatusCode);
            // With an App Secret an unsigned delivery is refused too; nothing is stored.
            Assert.Equal(HttpStatusCode.Forbidden, Entregar(cuerpo, null).StatusCode);
            // Neither refused delivery left an event for the company.
            Assert.Equal(0, _sitio.SqlEntero("SELECT COUNT(*) FROM WhatsAppWebhookEventos WHERE EmpresaId = @e", ("@e", canal.Empresa)));

            string noJson = "esto no es JSON " + Guid.NewGuid().ToString("N");
            // A correctly signed body that is not JSON gets 400 and is still stored, as
            // 'invalido', not processed and without a company; IFNULL turns that null into an
            // empty string.
            Assert.Equal(HttpStatusCode.BadRequest, Entregar(noJson, Firmar("secreto-bueno", noJson)).StatusCode);
            Assert.Equal("invalido|0|", _sitio.Sql("SELECT TipoEvento || '|' || Procesado || '|' || IFNULL(EmpresaId, '') FROM WhatsAppWebhookEventos WHERE PayloadOriginal = @p", ("@p", noJson)));

            // Test-mode integration with no App Secret, so an unsigned delivery is accepted.
            var prueba = EmpresaConWhatsApp(null, modoPrueba: true);
            string sinFirma = Payload(Entrada(prueba, Mensaje("595981555666", "wamid." + Guid.NewGuid().ToString("N"), "Hola")));
            Assert.Equal(HttpStatusCode.OK, Entregar(sinFirma, null).StatusCode);
            Assert.Equal(1, _sitio.SqlEntero("SELECT COUNT(*) FROM WhatsAppWebhookEventos WHERE EmpresaId = @e AND TipoEvento = 'mensaje'", ("@e", prueba.Empresa)));
        }

        [Fact]
        public void PaginaDeEventos_ListaLosDeLaEmpresaActualConSusFiltros()
        {
            int empresa = _sitio.CrearEmpresa("Eventos " + Guid.NewGuid().ToString("N").Substring(0, 8));
            string usuario = "eventos" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _sitio.CrearUsuario(usuario, "Clave1234", "Administrador", empresa);
            string marca = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Three events of the company, each with a mark and suffix A, B or C; X belongs to
            // another company and must never be listed.
            Evento(empresa, "mensaje", null, "595981111222", marca + "-A", true, new DateTime(2025, 3, 10, 9, 0, 0));
            Evento(empresa, "status", "read", "595211234567", marca + "-B", true, new DateTime(2025, 3, 20, 23, 30, 0));
            Evento(empresa, "status", "failed", "595211234567", marca + "-C", false, new DateTime(2025, 3, 25, 8, 0, 0));
            Evento(_sitio.CrearEmpresa("Ajena " + marca), "mensaje", null, "595981111222", marca + "-X", true, new DateTime(2025, 3, 10, 9, 0, 0));
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(usuario, "Clave1234");

            // Returns the letters whose marks appear on the page, so "ABC" means A, B and C are
            // listed and X is not.
            Func<string, string> ver = filtros =>
            {
                var pagina = navegador.Abrir("WhatsAppWebhookAdmin/Index" + filtros);
                Assert.Equal(HttpStatusCode.OK, pagina.Estado);
                return string.Concat(new[] { "A", "B", "C", "X" }.Where(s => pagina.Html.Contains(marca + "-" + s)));
            };
            Assert.Equal("ABC", ver(""));
            Assert.Equal("AB", ver("?procesado=true"));
            // Filters combine: only C is a failed status that is not processed.
            Assert.Equal("C", ver("?tipoEvento=status&status=failed&procesado=false"));
            // fromNumber matches part of the number: 981111 is inside A's 595981111222, and X,
            // which shares it, stays hidden by company.
            Assert.Equal("A", ver("?fromNumber=981111"));
            Assert.Equal("B", ver("?metaMessageId=" + marca + "-B"));
            // The end date counts the whole day.
            Assert.Equal("B", ver("?fechaDesde=2025-03-15&fechaHasta=2025-03-20"));
        }

        private int Sitio(string sql, params (string, object)[] parametros)
        {
            return (int)_sitio.SqlEntero(sql + "; SELECT last_insert_rowid();", parametros.Concat(new[] { ("@ahora", (object)DateTime.Now) }).ToArray());
        }

        /// <summary>A company with WhatsApp in its plan and an active WhatsAppCloudApi integration.</summary>
        private Canal EmpresaConWhatsApp(string appSecret, bool modoPrueba = false)
        {
            int empresa = _sitio.CrearEmpresa("WhatsApp " + Guid.NewGuid().ToString("N").Substring(0, 8));
            _sitio.Sql("UPDATE Empresas SET WhatsAppEnabled = 1 WHERE EmpresaId = @e", ("@e", empresa));
            return Integracion(Sitio, empresa, appSecret, modoPrueba);
        }

        /// <summary>
        /// Each delivery uses a fresh browser's client; the signature header is added only when
        /// firma is not null, which is how the unsigned cases are sent.
        /// </summary>
        private HttpResponseMessage Entregar(string cuerpo, string firma)
        {
            var solicitud = new HttpRequestMessage(HttpMethod.Post, "WhatsAppWebhook") { Content = new StringContent(cuerpo, Encoding.UTF8, "application/json") };
            if (firma != null) solicitud.Headers.Add("X-Hub-Signature-256", firma);
            return _sitio.NuevoNavegador().Cliente.SendAsync(solicitud).Result;
        }

        /// <summary>
        /// Writes an event row directly with a chosen reception time for the page filters; EventId
        /// is tipo + ":" + messageId and the payload is '{}'.
        /// </summary>
        private void Evento(int empresa, string tipo, string estado, string desde, string messageId, bool procesado, DateTime recibido)
        {
            Sitio("INSERT INTO WhatsAppWebhookEventos (EmpresaId, EventId, TipoEvento, Status, FromNumber, MetaMessageId, PayloadOriginal, Procesado, FechaRecepcionUtc) " +
                "VALUES (@e, @id, @tipo, @estado, @desde, @m, '{}', @p, @fecha)",
                ("@e", empresa), ("@id", tipo + ":" + messageId), ("@tipo", tipo), ("@estado", estado), ("@desde", desde), ("@m", messageId), ("@p", procesado), ("@fecha", recibido));
        }

        // ---- Shared by the site tests and the service tests: rows written through either database. ----

        private delegate int Insertar(string sql, params (string, object)[] parametros);

        /// <summary>
        /// The company id plus the phone number id, WABA id and verify token that payloads and the
        /// subscription check use.
        /// </summary>
        private sealed class Canal
        {
            public int Empresa;
            public string Phone, Waba, Token;
        }

        /// <summary>An active, enabled WhatsAppCloudApi integration with unique ids; the App Secret encrypted as the site does.</summary>
        private static Canal Integracion(Insertar insertar, int empresa, string appSecret, bool modoPrueba, bool activa = true)
        {
            // One Guid gives all three ids the same suffix, so integrations from different tests
            // never share ids.
            string unico = Guid.NewGuid().ToString("N");
            var canal = new Canal { Empresa = empresa, Phone = "pn-" + unico, Waba = "waba-" + unico, Token = "verifica-" + unico };
            // activa false gives the inactive integration that ResolverEmpresaWhatsApp must
            // ignore.
            int integracion = insertar("INSERT INTO EmpresaIntegraciones (EmpresaId, TipoIntegracion, Nombre, Entorno, Activa, EsPrincipal, FechaCreacion) VALUES (@e, @tipo, 'WhatsApp', 'Produccion', @activa, 1, @ahora)",
                ("@e", empresa), ("@tipo", EmpresaIntegracionService.WhatsAppCloudApi), ("@activa", activa));
            // Parameters as (key, value, secret) triples; bool.ToString gives "True" or "False"
            // for ModoPrueba.
            var parametros = new List<(string, string, bool)>
            {
                ("Enabled", "True", false), ("ModoPrueba", modoPrueba.ToString(), false), ("ApiVersion", "v21.0", false),
                ("PhoneNumberId", canal.Phone, false), ("WhatsAppBusinessAccountId", canal.Waba, false), ("WebhookVerifyToken", canal.Token, false)
            };
            // The App Secret is encrypted with SecretEncryptionService.Cifrar before it is stored.
            if (appSecret != null) parametros.Add(("AppSecret", new SecretEncryptionService().Cifrar(appSecret), true));
            foreach (var (clave, valor, secreto) in parametros)
            {
                // Secret parameters go to ValorCifrado with TipoDato Secreto, the rest to
                // ValorTexto; the other column stays null.
                insertar("INSERT INTO EmpresaIntegracionParametros (EmpresaIntegracionId, Clave, TipoDato, ValorTexto, ValorCifrado, EsSecreto, FechaCreacion) VALUES (@i, @clave, @tipo, @texto, @cifrado, @secreto, @ahora)",
                    ("@i", integracion), ("@clave", clave), ("@tipo", secreto ? "Secreto" : "Texto"), ("@texto", secreto ? null : valor), ("@cifrado", secreto ? valor : null), ("@secreto", secreto));
            }

            return canal;
        }

        /// <summary>
        /// Inserts a product first because the lead row needs a ProductoId; the state is looked up
        /// by name, and an unknown name leaves the subselect null.
        /// </summary>
        private static int Lead(Insertar insertar, int empresa, string whatsApp, string estado)
        {
            int producto = insertar("INSERT INTO Productos (EmpresaId, Nombre, Estado, Activo, FechaCreacion) VALUES (@e, 'Rollos', 'Activo', 1, @ahora)", ("@e", empresa));
            return insertar("INSERT INTO Leads (EmpresaId, ProductoId, EstadoLeadId, NombreEmpresa, WhatsApp, Prioridad, FechaAlta, Activo, FechaCreacion) " +
                "VALUES (@e, @p, (SELECT EstadoLeadId FROM EstadosLead WHERE Nombre = @estado), 'Ferretería Sol', @w, 'B', @ahora, 1, @ahora)",
                ("@e", empresa), ("@p", producto), ("@estado", estado), ("@w", whatsApp));
        }

        /// <summary>A message the app sent through the Cloud API, as the send actions record it.</summary>
        private static int Actividad(Insertar insertar, int empresa, int lead, int usuario, string wamid)
        {
            return insertar("INSERT INTO ActividadesLead (EmpresaId, LeadId, UsuarioId, TipoActividadId, FechaActividad, Comentario, FechaCreacion, Activo, Canal, MetaMessageId, WhatsAppEstado) " +
                "VALUES (@e, @l, @u, (SELECT TipoActividadId FROM TiposActividad WHERE Nombre = 'WhatsApp enviado'), @ahora, 'Hola', @ahora, 1, 'WhatsApp Cloud API', @m, 'sent')",
                ("@e", empresa), ("@l", lead), ("@u", usuario), ("@m", wamid));
        }

        /// <summary>
        /// Wraps the given entry objects in the entry array of a whatsapp_business_account
        /// delivery.
        /// </summary>
        private static string Payload(params string[] entradas)
        {
            return "{\"object\":\"whatsapp_business_account\",\"entry\":[" + string.Join(",", entradas) + "]}";
        }

        private static string Entrada(Canal canal, string contenido)
        {
            // The entry id carries the WABA id and metadata carries phone_number_id, the two ids
            // used to resolve the company; contenido is spliced into the value object.
            return "{\"id\":\"" + canal.Waba + "\",\"changes\":[{\"field\":\"messages\",\"value\":{\"messaging_product\":\"whatsapp\"," +
                "\"metadata\":{\"display_phone_number\":\"595211234567\",\"phone_number_id\":\"" + canal.Phone + "\"}," + contenido + "}}]}";
        }

        /// <summary>
        /// Text is inserted without JSON escaping; a null texto concatenates as an empty string,
        /// which the image message relies on.
        /// </summary>
        private static string Mensaje(string desde, string wamid, string texto, string tipo = "text")
        {
            return "\"contacts\":[{\"profile\":{\"name\":\"Cliente\"},\"wa_id\":\"" + desde + "\"}],\"messages\":[{\"from\":\"" + desde + "\",\"id\":\"" + wamid +
                "\",\"timestamp\":\"" + Ahora() + "\",\"type\":\"" + tipo + "\",\"text\":{\"body\":\"" + texto + "\"}}]";
        }

        private static string Estado(string wamid, string estado, string extra = "")
        {
            // extra is appended inside the status object, so it must be empty or start with a
            // comma.
            return "\"statuses\":[{\"id\":\"" + wamid + "\",\"status\":\"" + estado + "\",\"timestamp\":\"" + Ahora() + "\",\"recipient_id\":\"595981000000\"" + extra + "}]";
        }

        private static long Ahora()
        {
            // Unix time in seconds, as the timestamp fields are written.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string Firmar(string secreto, string cuerpo)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secreto)))
            {
                // "sha256=" followed by the HMAC as lowercase hex, 64 characters for a SHA-256
                // hash.
                return "sha256=" + string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(cuerpo)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// WhatsAppWebhookService, the signature check and the company resolution called directly on
        /// the tests' own database (BaseLocal), without the site.
        /// </summary>
        public class Servicios
        {
            [Fact]
            public void Procesar_LeeMensajesYEstadosDeVariasEntradas_NumeroYEmpresaDesconocidos()
            {
                // Company written directly to BaseLocal with WhatsApp enabled; the integration has
                // no App Secret and is not in test mode.
                int empresa = Empresa();
                var canal = Integracion(BaseLocal.Insertar, empresa, null, false);
                // Ids that no integration or company column holds, so the third entry cannot be
                // linked to a company.
                var otro = new Canal { Phone = "pn-desconocido", Waba = "waba-desconocida" };
                int sistema;
                using (var db = new CrmDbContext()) sistema = db.Usuarios.Where(u => u.UserName == "sistema.whatsapp").Select(u => u.UsuarioId).First();
                BaseLocal.Insertar("INSERT INTO UsuariosEmpresas (UsuarioId, EmpresaId, Activo, EsPrincipal, FechaCreacion) VALUES (@u, @e, 1, 0, @ahora)", ("@u", sistema), ("@e", empresa));
                // Lead with 0981 777888, matching the sender 595981777888 of the first message.
                int lead = Lead(BaseLocal.Insertar, empresa, "0981 777888", "Nuevo");
                string unico = Guid.NewGuid().ToString("N");
                int actividad = Actividad(BaseLocal.Insertar, empresa, lead, sistema, "wamid.enviado-" + unico);
                // Three entries and four events: the first entry holds a message and a status, the
                // second an image from an unknown number, the third a message with unknown ids.
                string payload = Payload(
                    Entrada(canal, Mensaje("595981777888", "wamid.lead-" + unico, "Me interesa") + "," + Estado("wamid.enviado-" + unico, "delivered")),
                    Entrada(canal, Mensaje("595981000111", "wamid.extrano-" + unico, null, "image")),
                    Entrada(otro, Mensaje("595981777888", "wamid.sinempresa-" + unico, "Hola")));

                using (var db = new CrmDbContext())
                {
                    var resultado = new WhatsAppWebhookService(db).Procesar(payload);
                    // Four received; three processed (the lead message, the status, the image);
                    // none duplicated; one in error (the unknown company).
                    Assert.Equal("4|3|0|1", resultado.Recibidos + "|" + resultado.Procesados + "|" + resultado.Duplicados + "|" + resultado.ConError);
                }

                using (var db = new CrmDbContext())
                {
                    // Keys each event by the text before the first '-', e.g. "wamid.lead-<guid>"
                    // becomes "wamid.lead"; Guid "N" format has no dashes.
                    var eventos = db.WhatsAppWebhookEventos.Where(e => e.MetaMessageId.Contains(unico)).ToList().ToDictionary(e => e.MetaMessageId.Split('-')[0]);
                    Assert.Equal("mensaje|" + lead + "|Me interesa", eventos["wamid.lead"].TipoEvento + "|" + eventos["wamid.lead"].AsociadoLeadId + "|" + eventos["wamid.lead"].TextoMensaje);
                    Assert.NotNull(eventos["wamid.lead"].AsociadoActividadId);
                    Assert.Equal("status|delivered|" + actividad, eventos["wamid.enviado"].TipoEvento + "|" + eventos["wamid.enviado"].Status + "|" + eventos["wamid.enviado"].AsociadoActividadId);
                    Assert.Equal("delivered", db.ActividadesLead.Find(actividad).WhatsAppEstado);
                    // A number that matches no lead is stored as processed, with nothing linked.
                    var extrano = eventos["wamid.extrano"];
                    // Procesado prints as True, the missing lead as empty, and the image's text as
                    // a placeholder naming the type.
                    Assert.Equal("True||[Mensaje no textual: image]", extrano.Procesado + "|" + extrano.AsociadoLeadId + "|" + extrano.TextoMensaje);
                    var sinEmpresa = eventos["wamid.sinempresa"];
                    Assert.Null(sinEmpresa.EmpresaId);
                    Assert.Equal("No se pudo identificar la empresa por PhoneNumberId o WABA ID.", sinEmpresa.ErrorProcesamiento);
                    // An event with no company keeps the whole delivery as its payload.
                    Assert.Equal(payload, sinEmpresa.PayloadOriginal);

                    // The same delivery again only counts duplicates; a body that is not a JSON object is refused.
                    var servicio = new WhatsAppWebhookService(db);
                    // Processing the same payload again marks all four events as duplicates.
                    Assert.Equal(4, servicio.Procesar(payload).Duplicados);
                    Assert.Throws<ArgumentException>(() => servicio.Procesar("no es json"));
                    // Valid JSON that is an array instead of an object is refused too.
                    Assert.Throws<ArgumentException>(() => servicio.Procesar("[1, 2]"));
                }
            }

            [Fact]
            public void VerificarFirma_AceptaSoloLoQueElCodigoPermite()
            {
                var conSecreto = Integracion(BaseLocal.Insertar, Empresa(), "secreto-local", false);
                var pruebaSinSecreto = Integracion(BaseLocal.Insertar, Empresa(), null, true);
                var sinSecreto = Integracion(BaseLocal.Insertar, Empresa(), null, false);
                var configuracion = new WhatsAppWebhookConfiguration();
                Func<Canal, string, bool> verificar = (canal, firma) =>
                {
                    string cuerpo = Payload(Entrada(canal, Mensaje("595981000222", "wamid.x", "Hola")));
                    // "propia" stands for a correct signature made with secreto-local over the
                    // body built for that channel; any other value is sent as given.
                    return configuracion.VerificarFirma(Encoding.UTF8.GetBytes(cuerpo), cuerpo, firma == "propia" ? Firmar("secreto-local", cuerpo) : firma);
                };

                Assert.True(verificar(conSecreto, "propia"));
                // Well-formed 64-digit hex that is not the right HMAC fails.
                Assert.False(verificar(conSecreto, "sha256=" + new string('a', 64)));
                Assert.False(verificar(conSecreto, null));
                // Without a "sha256=" prefix the header counts as missing: only test mode with no App Secret passes.
                Assert.True(verificar(pruebaSinSecreto, null));
                Assert.True(verificar(pruebaSinSecreto, "md5=00"));
                Assert.False(verificar(sinSecreto, null));
                // A hex signature when no candidate has an App Secret: test mode passes, production does not.
                Assert.True(verificar(pruebaSinSecreto, "sha256=00ff"));
                Assert.False(verificar(sinSecreto, "sha256=00ff"));
                // Bad hex is refused outright, even in test mode.
                Assert.False(verificar(pruebaSinSecreto, "sha256=abc"));
                // "abc" has an odd number of digits and "zz" is not hex; both are refused.
                Assert.False(verificar(pruebaSinSecreto, "sha256=zz"));
                // Ids that resolve to no company: every enabled company's App Secret is tried.
                Assert.True(verificar(new Canal { Phone = "pn-nadie", Waba = "waba-nadie" }, "propia"));
            }

            [Fact]
            public void ResolverEmpresaWhatsApp_PorPhoneNumberIdYWabaId()
            {
                var integracion = Integracion(BaseLocal.Insertar, Empresa(), null, false);
                // Inactive integration: its ids must not resolve.
                var inactiva = Integracion(BaseLocal.Insertar, Empresa(), null, false, activa: false);
                string unico = Guid.NewGuid().ToString("N");
                int legado = Empresa();
                // This company has no integration, only its own WhatsApp columns.
                BaseLocal.Insertar("UPDATE Empresas SET WhatsAppPhoneNumberId = @p, WhatsAppWabaId = @w WHERE EmpresaId = @e", ("@p", "pn-legado-" + unico), ("@w", "waba-legado-" + unico), ("@e", legado));

                using (var db = new CrmDbContext())
                {
                    var servicio = new EmpresaIntegracionService(db, new SecretEncryptionService());
                    Assert.Equal(integracion.Empresa, servicio.ResolverEmpresaWhatsApp(integracion.Phone, null));
                    Assert.Equal(integracion.Empresa, servicio.ResolverEmpresaWhatsApp(null, integracion.Waba));
                    // An unknown phone number id with a known WABA id still resolves through the
                    // WABA id.
                    Assert.Equal(integracion.Empresa, servicio.ResolverEmpresaWhatsApp("pn-otro-" + unico, integracion.Waba));
                    // The company's own columns are the fallback.
                    Assert.Equal(legado, servicio.ResolverEmpresaWhatsApp("pn-legado-" + unico, null));
                    Assert.Equal(legado, servicio.ResolverEmpresaWhatsApp(null, "waba-legado-" + unico));
                    // Ids of two different companies, an inactive integration, or nothing: no company.
                    Assert.Null(servicio.ResolverEmpresaWhatsApp(integracion.Phone, "waba-legado-" + unico));
                    Assert.Null(servicio.ResolverEmpresaWhatsApp(inactiva.Phone, inactiva.Waba));
                    // A blank WABA id with no phone id resolves to nothing.
                    Assert.Null(servicio.ResolverEmpresaWhatsApp(null, " "));
                }
            }

            private static int Empresa()
            {
                // Inserts an active company with WhatsApp enabled into BaseLocal; its id is used
                // as the company id.
                return BaseLocal.Insertar(
                    "INSERT INTO Empresas (NombreComercial, EstadoSaaS, PermiteAutoservicio, RequiereVerificacion, IAEnabled, WhatsAppEnabled, Activo, FechaCreacion) VALUES ('WhatsApp local', 'Activa', 0, 0, 0, 1, 1, @ahora)");
            }
        }
    }
}
