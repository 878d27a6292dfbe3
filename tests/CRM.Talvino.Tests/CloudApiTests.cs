/*
 * Drives the running site as a signed-in Administrador to send WhatsApp Cloud API messages to a
 * lead, then checks page HTML, database rows and the request log of the endpoint at
 * _sitio.UrlWhatsApp; the nested Servicio class calls WhatsAppCloudApiService directly. Each site
 * test first builds its own Escena through Escenario, with unique names and a random number, so
 * tests sharing the "Sitio" fixture do not see each other's data. Every send is two steps: a
 * confirmation page is opened, TokenOperacion reads its hidden token, and the form is posted back
 * with it. Recibidos fetches the endpoint's log so assertions can look for a given number or
 * message id.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Services;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Sending to a lead through the WhatsApp Cloud API stand-in: the test message of
    /// Leads/WhatsAppCloud, a template through Mensajes/ConfirmarCloud and EnviarCloud, the refusals
    /// and a rejected token; then WhatsAppCloudApiService's own rules.
    /// </summary>
    [Collection("Sitio")]
    public class CloudApiTests
    {
        private readonly SitioFixture _sitio;

        /// <summary>
        /// xUnit injects the single SitioFixture of the "Sitio" collection, so its site and
        /// database persist across tests in the collection and each test must create its own data.
        /// </summary>
        public CloudApiTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void PruebaAlLead_LlegaAlSustitutoYQuedaEnLaLineaDeTiempo()
        {
            var e = Escenario();
            // The lead's detail page must link to the Cloud test page for this lead before that
            // page is used.
            Assert.Contains("href=\"/Leads/WhatsAppCloud/" + e.Lead + "\"", e.Navegador.Abrir("Leads/Details/" + e.Lead).Html);

            // The confirmation page shows the number without the leading '+' stored on the lead,
            // and it carries the TokenOperacion that the post below needs.
            var confirmacion = e.Navegador.Abrir("Leads/WhatsAppCloud/" + e.Lead);
            Assert.Contains("<td>" + e.Numero + "</td>", confirmacion.Html);
            var enviado = e.Navegador.EnviarFormulario("Leads/WhatsAppCloud", new Dictionary<string, string>
            {
                ["LeadId"] = e.Lead.ToString(), ["TokenOperacion"] = TokenOperacion(confirmacion)
            }, "Leads/WhatsAppCloud/" + e.Lead);

            // The result page must show an id made of wamid. and hex digits; when the pattern
            // fails, Groups[1].Value is empty, which the next assertion rejects.
            string id = Regex.Match(enviado.Html, "Id de Meta: <strong>(wamid\\.[0-9a-f]+)</strong>").Groups[1].Value;
            Assert.NotEqual("", id);
            // The log must hold a request whose id equals the shown id and whose "to" is this
            // lead's digits, so the id on the page came from this send.
            Assert.Matches("\"id\": \"" + id + "\".*\"to\": \"" + e.Numero + "\"", Recibidos());
            // The timeline on the detail page lists the same id, which shows that the send was
            // stored as a lead activity.
            Assert.Contains("<div>Id: " + id + "</div>", e.Navegador.Abrir("Leads/Details/" + e.Lead).Html);
        }

        [Fact]
        public void PlantillaPorCloudApi_MuestraElTextoEnviaUnaVezYPasaAContactado()
        {
            var e = Escenario();
            // The template link is taken from the element with id pp-cloud rather than built by
            // hand, so the test follows whatever query string the page produces; the capture drops
            // the leading slash to match the relative paths that Abrir gets elsewhere.
            string enlace = Regex.Match(e.Navegador.Abrir("Leads/Details/" + e.Lead).Html, "id=\"pp-cloud\" href=\"/([^\"]+)\"").Groups[1].Value;
            var confirmacion = e.Navegador.Abrir(enlace);
            // The template text 'Hola {{NombreEmpresa}}, ...' must appear with the placeholder
            // filled; Escenario gives the company and the lead the same Nombre, so e.Nombre is the
            // expected value.
            Assert.Contains("Hola " + e.Nombre + ", gracias por su interés.", confirmacion.Html);

            // campos is kept so that the identical post, with the same TokenOperacion, can be sent
            // a second time below.
            var campos = new Dictionary<string, string>
            {
                ["LeadId"] = e.Lead.ToString(), ["PlantillaMensajeId"] = e.Plantilla.ToString(), ["Origen"] = "Lead", ["TokenOperacion"] = TokenOperacion(confirmacion)
            };
            var enviado = e.Navegador.EnviarFormulario("Mensajes/EnviarCloud", campos, enlace);
            Assert.Contains("Mensaje enviado por Cloud API y seguimiento programado para mañana.", enviado.Html);
            // After a successful send the page no longer offers the confirmation form.
            Assert.DoesNotContain("Confirmar envío", enviado.Html);
            // The send moves the lead from Nuevo, the state Escenario creates, to Contactado.
            Assert.Equal("Contactado", _sitio.Sql("SELECT e.Nombre FROM Leads l JOIN EstadosLead e ON e.EstadoLeadId = l.EstadoLeadId WHERE l.LeadId = @l", ("@l", e.Lead)));
            // julianday returns days, so the difference multiplied by 1440 gives minutes; the next
            // follow-up must fall exactly 1440 minutes, one day, after the last contact, and
            // rounding absorbs fractions of a second.
            Assert.Equal(1440, _sitio.SqlEntero("SELECT CAST(ROUND((julianday(FechaProximoSeguimiento) - julianday(FechaUltimoContacto)) * 1440) AS INTEGER) FROM Leads WHERE LeadId = @l", ("@l", e.Lead)));
            // Exactly one activity exists for this lead and template, and it carries a wamid. id
            // and a next-action date.
            Assert.Equal(1, _sitio.SqlEntero("SELECT COUNT(*) FROM ActividadesLead WHERE LeadId = @l AND PlantillaMensajeId = @p AND MetaMessageId LIKE 'wamid.%' AND FechaProximaAccion IS NOT NULL", ("@l", e.Lead), ("@p", e.Plantilla)));

            // The same confirmation posted again is refused before reaching Meta.
            var repetido = e.Navegador.EnviarFormulario("Mensajes/EnviarCloud", campos, enlace);
            Assert.Contains("Esta operación ya fue procesada; no se envió un mensaje duplicado.", repetido.Html);
            // The log holds only one request to this lead's number, so the repeated post never
            // went out.
            Assert.Single(Regex.Matches(Recibidos(), "\"to\": \"" + e.Numero + "\""));
        }

        [Fact]
        public void SinWhatsAppEnElPlanElInterruptorOLaIntegracion_SeRechazaSinEnviar()
        {
            // A null token saves the integration without AccessTokenNuevo, which leaves it
            // incomplete.
            var e = Escenario(token: null);
            var incompleta = e.Navegador.Abrir("Leads/WhatsAppCloud/" + e.Lead);
            // With an incomplete integration, the Cloud page redirects to the lead's detail page
            // instead of rendering.
            Assert.Equal("/Leads/Details/" + e.Lead, incompleta.Ruta);
            Assert.Contains("La empresa actual todavía no tiene WhatsApp Cloud API configurado.", incompleta.Html);
            Assert.DoesNotContain("Prueba WhatsApp Cloud", incompleta.Html);

            // The integration is completed first so that each of the next two refusals comes only
            // from the plan flag and then only from the company flag.
            GuardarWhatsApp(e.Navegador, SitioFixture.TokenWhatsApp);
            _sitio.Sql("UPDATE PlanesSaaS SET WhatsAppEnabled = 0 WHERE PlanSaaSId = (SELECT PlanSaaSId FROM Empresas WHERE EmpresaId = @e)", ("@e", e.Empresa));
            Assert.Contains("WhatsApp Cloud API no está incluido en el plan actual.",
                e.Navegador.Abrir("Mensajes/ConfirmarCloud?leadId=" + e.Lead + "&plantillaId=" + e.Plantilla + "&origen=Lead").Html);

            // Both statements run in one Sql call: the plan flag goes back on and the company flag
            // goes off, which produces the message that WhatsApp is optional in the plan.
            _sitio.Sql("UPDATE PlanesSaaS SET WhatsAppEnabled = 1 WHERE PlanSaaSId = (SELECT PlanSaaSId FROM Empresas WHERE EmpresaId = @e); UPDATE Empresas SET WhatsAppEnabled = 0 WHERE EmpresaId = @e", ("@e", e.Empresa));
            Assert.Contains("WhatsApp Cloud API es opcional en su plan y no está habilitado para esta empresa.", e.Navegador.Abrir("Leads/WhatsAppCloud/" + e.Lead).Html);
            // None of the three refusals reached the endpoint, because its log has no request to
            // this lead's number.
            Assert.DoesNotContain("\"to\": \"" + e.Numero + "\"", Recibidos());
        }

        [Fact]
        public void TokenErroneo_MuestraElDiagnosticoYQuedaAuditado()
        {
            // The integration is saved with a token that the endpoint rejects with code 190, as
            // the assertions below expect.
            var e = Escenario(token: "token-equivocado");
            string enlace = "Mensajes/ConfirmarCloud?leadId=" + e.Lead + "&plantillaId=" + e.Plantilla + "&origen=Lead";
            // The token is read from a freshly opened confirmation page and posted at once,
            // without going through the detail page's link.
            var rechazado = e.Navegador.EnviarFormulario("Mensajes/EnviarCloud", new Dictionary<string, string>
            {
                ["LeadId"] = e.Lead.ToString(), ["PlantillaMensajeId"] = e.Plantilla.ToString(), ["Origen"] = "Lead", ["TokenOperacion"] = TokenOperacion(e.Navegador.Abrir(enlace))
            }, enlace);

            Assert.Contains("Meta rechazó el AccessToken (OAuth, código 190).", rechazado.Html);
            // The raw error body is shown under the readable diagnostic.
            Assert.Contains("\"code\": 190", rechazado.Html);
            // The failure is audited once under WhatsAppCloudPlantillaError, and the raw body is
            // kept in Descripcion.
            Assert.Equal(1, _sitio.SqlEntero("SELECT COUNT(*) FROM AuditoriaSeguridad WHERE EmpresaId = @e AND Evento = 'WhatsAppCloudPlantillaError' AND Descripcion LIKE '%\"code\": 190%'", ("@e", e.Empresa)));
            // No activity is stored and the lead stays Nuevo, as the closing sentence of every
            // diagnostic states.
            Assert.Equal(0, _sitio.SqlEntero("SELECT COUNT(*) FROM ActividadesLead WHERE LeadId = @l", ("@l", e.Lead)));
            Assert.Equal("Nuevo", _sitio.Sql("SELECT e.Nombre FROM Leads l JOIN EstadosLead e ON e.EstadoLeadId = l.EstadoLeadId WHERE l.LeadId = @l", ("@l", e.Lead)));
        }

        /// <summary>
        /// Holds the ids and values of one scenario; Nombre names both the company and the lead,
        /// and Numero is the lead's WhatsApp number without the '+'.
        /// </summary>
        private sealed class Escena
        {
            public int Empresa, Lead, Plantilla;
            public string Nombre, Numero;
            public Navegador Navegador;
        }

        /// <summary>
        /// A company whose plan includes WhatsApp, an Administrador signed in, the integration saved
        /// through its screen (without a token when token is null), and a "Nuevo" lead with its own
        /// number and a WhatsApp template of its product.
        /// </summary>
        private Escena Escenario(string token = SitioFixture.TokenWhatsApp)
        {
            // Numero is 5959 followed by eight random digits (Next excludes its upper bound),
            // which gives 12 digits, inside the 8 to 15 digits that the service accepts.
            var d = new Escena { Nombre = Unico("Cloud "), Numero = "5959" + new Random().Next(10000000, 99999999) };
            d.Empresa = _sitio.DarPlanConWhatsApp(_sitio.CrearEmpresa(d.Nombre));
            string usuario = Unico("cloud");
            _sitio.CrearUsuario(usuario, "Clave1234", "Administrador", d.Empresa);
            d.Navegador = _sitio.NuevoNavegador();
            // The browser signs in before GuardarWhatsApp, because the integration form is posted
            // as this Administrador.
            d.Navegador.IniciarSesion(usuario, "Clave1234");
            GuardarWhatsApp(d.Navegador, token);

            int producto = _sitio.CrearProducto(d.Empresa, Unico("Producto "));
            // The template is inserted with SQL; last_insert_rowid() in the same command returns
            // the new row id, which SqlEntero reads and the cast narrows to int.
            d.Plantilla = (int)_sitio.SqlEntero(
                "INSERT INTO PlantillasMensaje (EmpresaId, ProductoId, Nombre, Canal, Texto, Activo, FechaCreacion) VALUES (@e, @p, @n, 'WhatsApp', 'Hola {{NombreEmpresa}}, gracias por su interés.', 1, @ahora); SELECT last_insert_rowid();",
                ("@e", d.Empresa), ("@p", producto), ("@n", Unico("Plantilla ")), ("@ahora", DateTime.Now));
            // The lead is stored with a leading '+', while the pages and the request body use only
            // the digits, as the tests above check.
            d.Lead = _sitio.CrearLead(d.Empresa, producto, d.Nombre, whatsApp: "+" + d.Numero);
            return d;
        }

        /// <summary>
        /// Posts the integration form with a fixed ApiVersion and PhoneNumberId and asserts
        /// success; when token is null, AccessTokenNuevo is left out and no token is sent.
        /// </summary>
        private static void GuardarWhatsApp(Navegador navegador, string token)
        {
            var campos = new Dictionary<string, string> { ["Activa"] = "true", ["ApiVersion"] = "v25.0", ["PhoneNumberId"] = "1029384756" };
            if (token != null) campos["AccessTokenNuevo"] = token;
            Assert.Contains("Integración WhatsApp guardada correctamente.", navegador.EnviarFormulario("EmpresaConfiguracion/WhatsApp", campos).Html);
        }

        private static string TokenOperacion(Respuesta pagina)
        {
            // Reads the value of the hidden TokenOperacion input; a page without one yields an
            // empty string, because a failed match gives an empty Groups[1].Value.
            return Regex.Match(pagina.Html, "name=\"TokenOperacion\" value=\"([^\"]+)\"").Groups[1].Value;
        }

        private string Recibidos()
        {
            using (var cliente = new HttpClient())
            {
                // Blocks on .Result to read synchronously the endpoint's log of received requests
                // at UrlWhatsApp plus _recibidos.
                return cliente.GetStringAsync(_sitio.UrlWhatsApp + "_recibidos").Result;
            }
        }

        /// <summary>
        /// WhatsAppCloudApiService's own rules, called directly without the site.
        /// </summary>
        public class Servicio
        {
            [Theory]
            [InlineData("{\"messaging_product\":\"whatsapp\",\"messages\":[{\"id\":\"wamid.abc\"}]}", "wamid.abc")]
            [InlineData("{\"messages\":[]}", null)]
            [InlineData("{\"error\":{\"code\":190}}", null)]
            [InlineData("no es json", null)]
            [InlineData("", null)]
            public void ExtraerMessageId_SoloDelPrimerMensaje(string json, string esperado)
            {
                // The id is taken from the first entry of messages; an empty array, an error body,
                // text that is not JSON and an empty string must all give null instead of
                // throwing.
                Assert.Equal(esperado, WhatsAppCloudApiService.ExtraerMessageId(json));
            }

            [Theory]
            [InlineData("{\"error\":{\"code\":190,\"message\":\"Invalid OAuth\"}}", "Meta rechazó el AccessToken (OAuth, código 190).")]
            [InlineData("{\"error\":{\"code\":131030,\"message\":\"Recipient\"}}", "Meta rechazó el destinatario (código 131030).")]
            [InlineData("{\"error\":{\"code\":100,\"message\":\"Falta to\"}}", "Meta rechazó el envío (código 100). Detalle: Falta to.")]
            [InlineData("{\"error\":{}}", "Meta rechazó el envío. No se registró")]
            [InlineData("{\"otro\":1}", "Meta no devolvió un message id. No se registró")]
            [InlineData("", "Meta no devolvió un message id ni una respuesta de error.")]
            [InlineData("{roto", "Meta devolvió una respuesta técnica no válida.")]
            public void CrearDiagnosticoError_SegunElCodigo(string json, string inicio)
            {
                // The opening of the message depends on the error code (190 for the token, 131030
                // for the recipient, others with their message as Detalle) or, without a code, on
                // the body's shape; every case must end with the same sentence that nothing was
                // recorded.
                string diagnostico = WhatsAppCloudApiService.CrearDiagnosticoError(json);
                Assert.StartsWith(inicio, diagnostico);
                Assert.EndsWith("No se registró ninguna actividad ni se modificó el lead.", diagnostico);
            }

            /// <summary>
            /// In process, on the tests' own database (BaseLocal): the checks run before any request
            /// leaves, so the Graph address is never reached.
            /// </summary>
            [Theory]
            [InlineData("12345", "Hola", "El número destino debe incluir código de país y contener entre 8 y 15 dígitos.")]
            [InlineData("+595 981 000 000 0000", "Hola", "El número destino debe incluir código de país y contener entre 8 y 15 dígitos.")]
            [InlineData(" ", "Hola", "Ingrese el número destino.")]
            [InlineData("595981000000", " ", "No hay mensaje para enviar.")]
            [InlineData("595981000000", null, "El mensaje no puede superar 3000 caracteres.")]
            public async Task Envio_ValidaDestinoYLargoAntesDeLlamarAMeta(string destino, string mensaje, string error)
            {
                // The company must pass IsConfigured, so each case fails on its own input check.
                // "12345" has 5 digits, below 8; "+595 981 000 000 0000" has 16, above 15; a null
                // mensaje is turned into 3001 'a' characters, one past the limit.
                int empresa = EmpresaLocalConfigurada();
                var excepcion = await Assert.ThrowsAsync<ArgumentException>(() =>
                    new WhatsAppCloudApiService().SendTextMessageAsync(empresa, destino, mensaje ?? new string('a', 3001)));
                // StartsWith lets the exception message carry extra text, such as the parameter
                // name that ArgumentException appends.
                Assert.StartsWith(error, excepcion.Message);
            }

            /// <summary>A company of the local database on a plan with WhatsApp and a complete, active integration.</summary>
            private static int EmpresaLocalConfigurada()
            {
                // BaseLocal creates the company in the tests' own database, which new
                // CrmDbContext() below opens.
                int empresa = BaseLocal.CrearEmpresaConPlan(Unico("Cloud local "));
                using (var db = new CrmDbContext())
                {
                    // Parameters go through GuardarParametro, the same path the site uses; the
                    // fifth argument is true only for AccessToken, which marks it as secret.
                    var servicio = new EmpresaIntegracionService(db, new SecretEncryptionService());
                    var integracion = new EmpresaIntegracion { EmpresaId = empresa, TipoIntegracion = "WhatsAppCloudApi", Nombre = "WhatsApp", Activa = true, EsPrincipal = true, FechaCreacion = DateTime.Now };
                    servicio.GuardarParametro(integracion, "ApiVersion", "Texto", "v25.0", false, null, null, false);
                    servicio.GuardarParametro(integracion, "PhoneNumberId", "Texto", "1029384756", false, null, null, false);
                    servicio.GuardarParametro(integracion, "AccessToken", "Texto", "token-local", true, null, null, false);
                    // The integration and its attached parameters are added together and written
                    // by a single SaveChanges.
                    db.EmpresaIntegraciones.Add(integracion);
                    db.SaveChanges();
                }

                // Checking IsConfigured here makes a setup failure show at this point instead of
                // being mixed into the ArgumentException checks of the theory.
                Assert.True(new WhatsAppCloudApiService().IsConfigured(empresa));
                return empresa;
            }
        }
    }
}
