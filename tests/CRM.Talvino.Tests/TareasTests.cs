/*
 * End-to-end tests of the task board and its quick actions against the running site, plus two
 * tests that call the ordering and phone-number code directly. Each site test calls Preparar to
 * get its own company, product and signed-in administrator. It then seeds leads through the
 * fixture, drives the pages with Navegador, and checks the outcome by querying the database
 * through Estado, Seguimiento and UltimaActividad. Because each test has its own company, the
 * counts asserted on the board see only that test's leads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using CRM.Talvino.Web.Controllers;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Today's task board and its quick actions, through the running site, each test in a company
    /// of its own.
    /// </summary>
    [Collection("Sitio")]
    public class TareasTests
    {
        /// <summary>
        /// One running site and database shared by every class in the collection.
        /// </summary>
        private readonly SitioFixture _sitio;

        public TareasTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void Tablero_SeparaLasSecciones_YElFiltroConservaSusValores()
        {
            var (navegador, empresa, producto) = Preparar();
            _sitio.CrearLead(empresa, producto, "Nuevo Sin Fecha");
            _sitio.CrearLead(empresa, producto, "Contactado Vencido", "Contactado", DateTime.Today.AddDays(-2));
            int hoy = _sitio.CrearLead(empresa, producto, "Interesado Hoy", "Interesado", DateTime.Today.AddHours(12));
            _sitio.CrearLead(empresa, producto, "Otro Hoy", "Interesado", DateTime.Today.AddHours(13));
            _sitio.CrearLead(empresa, producto, "Respondio Manana", "Respondió", DateTime.Today.AddDays(1).AddHours(10));
            // Only this lead gets priority A and a city, which the filtered request later uses to
            // tell it apart from Otro Hoy.
            _sitio.Sql("UPDATE Leads SET Prioridad = 'A', Ciudad = 'Luque' WHERE LeadId = @id", ("@id", hoy));

            // A lead can be counted in several tabs. For example, the two Interesado leads due
            // today give both "Seguimientos de hoy (2)" and "Interesados (2)".
            string tablero = navegador.Abrir("Tareas/Index").Html;
            foreach (string pestana in new[] { "Nuevos (1)", "Seguimientos vencidos (1)", "Seguimientos de hoy (2)", "Esperando respuesta (1)", "Respondieron (1)", "Interesados (2)", "Sin próxima acción (1)" })
            {
                Assert.Contains(pestana + "</a>", tablero);
            }

            // Expected names per section key. Some leads belong to two sections: Contactado
            // Vencido to Vencidos and SinRespuesta, and Nuevo Sin Fecha to Nuevos and
            // SinProximaAccion.
            var esperados = new Dictionary<string, string[]>
            {
                ["Nuevos"] = new[] { "Nuevo Sin Fecha" },
                ["Vencidos"] = new[] { "Contactado Vencido" },
                ["Hoy"] = new[] { "Interesado Hoy", "Otro Hoy" },
                ["SinRespuesta"] = new[] { "Contactado Vencido" },
                ["Respondieron"] = new[] { "Respondio Manana" },
                ["Interesados"] = new[] { "Interesado Hoy", "Otro Hoy" },
                ["SinProximaAccion"] = new[] { "Nuevo Sin Fecha" }
            };
            // Every seeded name is checked in every section, so each section must show its own
            // names and hide all the others.
            var todos = esperados.Values.SelectMany(v => v).Distinct().ToList();
            foreach (var seccion in esperados)
            {
                string html = navegador.Abrir("Tareas/Index?filtrosAplicados=true&seccion=" + seccion.Key).Html;
                foreach (string nombre in todos)
                {
                    if (seccion.Value.Contains(nombre)) Assert.Contains(nombre, html);
                    else Assert.DoesNotContain(nombre, html);
                }
            }

            string fecha = DateTime.Today.ToString("yyyy-MM-dd");
            long interesado = _sitio.SqlEntero("SELECT EstadoLeadId FROM EstadosLead WHERE Nombre = 'Interesado'");
            // The filters combine: section Hoy, priority A, partial city "Luq", state Interesado
            // and today's date leave only Interesado Hoy.
            string filtrado = navegador.Abrir("Tareas/Index?filtrosAplicados=true&seccion=Hoy&prioridad=A&ciudad=Luq&estadoId=" + interesado + "&fechaSeguimiento=" + fecha).Html;
            Assert.Contains("Interesado Hoy", filtrado);
            Assert.DoesNotContain("Otro Hoy", filtrado);
            // Each filter must come back with its submitted value selected or filled in.
            Assert.Contains("<option selected=\"selected\">A</option>", filtrado);
            Assert.Contains("<option selected=\"selected\" value=\"" + interesado + "\">Interesado</option>", filtrado);
            Assert.Contains("name=\"ciudad\" value=\"Luq\"", filtrado);
            Assert.Contains("name=\"fechaSeguimiento\" value=\"" + fecha + "\"", filtrado);
            Assert.Contains("name=\"seccion\" value=\"Hoy\"", filtrado);
            // The section tabs carry the filters along.
            Assert.Contains("ciudad=Luq&fechaSeguimiento=" + fecha + "&seccion=Nuevos&filtrosAplicados=True", filtrado);
        }

        [Fact]
        public void AbrirWhatsApp_RedirigeAWaMeConLaPrimeraPlantillaDelProducto()
        {
            var (navegador, empresa, producto) = Preparar(conWhatsApp: true);
            // "0981 123 456" normalizes to 595981123456, while "12345" is not accepted as a
            // number.
            int lead = _sitio.CrearLead(empresa, producto, "Ferretería Sol", whatsApp: "0981 123 456");
            int invalido = _sitio.CrearLead(empresa, producto, "Bazar Sin Número", whatsApp: "12345");
            // The first template, with its {{NombreEmpresa}} placeholder, is the one expected in
            // the link; the second must not be used.
            CrearPlantilla(empresa, producto, "Hola {{NombreEmpresa}}");
            CrearPlantilla(empresa, producto, "Segunda plantilla");

            Assert.Contains("href=\"/Tareas/AbrirWhatsApp/" + lead + "\" target=\"_blank\"", navegador.Abrir("Tareas/Index").Html);
            // Get rather than Abrir, so the redirect to wa.me is read instead of followed
            // off-site.
            string enlace = navegador.Get("Tareas/AbrirWhatsApp/" + lead).Redireccion;
            Assert.StartsWith("https://wa.me/595981123456?text=", enlace);
            // The text after "?text=" decodes to the first template with the placeholder filled
            // in: "Hola {{NombreEmpresa}}" becomes "Hola Ferretería Sol".
            Assert.Equal("Hola Ferretería Sol", WebUtility.UrlDecode(enlace.Substring(enlace.IndexOf("?text=") + 6)));
            // An unusable number gives no wa.me redirect; following the answer ends on a page that
            // shows this message.
            Assert.Contains("El lead no tiene un número de WhatsApp o teléfono válido para Paraguay.", navegador.Abrir("Tareas/AbrirWhatsApp/" + invalido).Html);
        }

        [Fact]
        public void RegistrarWhatsApp_NuevoPasaAContactadoConSeguimientoEn24Horas()
        {
            var (navegador, empresa, producto) = Preparar(conWhatsApp: true);
            int lead = _sitio.CrearLead(empresa, producto, "Kiosco Aurora", whatsApp: "0982 555 111");
            // The form page shows the lead's number as it was stored.
            Assert.Contains("0982 555 111", navegador.Abrir("Tareas/RegistrarWhatsApp/" + lead).Html);

            // Enviar adds LeadId, posts, and follows the redirect back to the board, where the
            // confirmation message appears.
            var tablero = Enviar(navegador, "RegistrarWhatsApp", lead, ("Comentario", "Saludo enviado"));

            Assert.Contains("WhatsApp registrado y seguimiento programado para mañana.", tablero.Html);
            Assert.Equal("Contactado", Estado(lead));
            // The follow-up must lie between two minutes before and 0.1 minutes (6 seconds) after
            // "now plus one day", which allows for the time between the post and this check.
            Assert.InRange((Seguimiento(lead).Value - DateTime.Now.AddDays(1)).TotalMinutes, -2, 0.1);
            // UltimaActividad returns the activity type and its comment joined by "|".
            Assert.Equal("WhatsApp enviado|Saludo enviado", UltimaActividad(lead));
        }

        [Fact]
        public void RegistrarLlamada_GuardaResultadoYProximoSeguimiento()
        {
            var (navegador, empresa, producto) = Preparar();
            int lead = _sitio.CrearLead(empresa, producto, "Taller Norte");
            // Cut to the whole minute because the formatted field carries only minutes, so the
            // stored date can equal it exactly.
            DateTime fecha = Minuto(DateTime.Now.AddDays(2));

            var tablero = Enviar(navegador, "RegistrarLlamada", lead, ("Resultado", "Atendió"), ("Comentario", "Pide precios"),
                ("ProximaAccion", "Enviar precios"), ("FechaProximoSeguimiento", Formato(fecha)));

            Assert.Contains("Llamada registrada correctamente.", tablero.Html);
            Assert.Equal("Contactado", Estado(lead));
            Assert.Equal(fecha, Seguimiento(lead));
            Assert.Equal("Llamada|Pide precios", UltimaActividad(lead));
        }

        [Fact]
        public void RegistrarRespuesta_PasaARespondio()
        {
            var (navegador, empresa, producto) = Preparar();
            int lead = _sitio.CrearLead(empresa, producto, "Librería Centro", "Contactado", DateTime.Today.AddDays(-1));
            Assert.Contains("<option>Quiere demo</option>", navegador.Abrir("Tareas/RegistrarRespuesta/" + lead).Html);

            var tablero = Enviar(navegador, "RegistrarRespuesta", lead, ("TextoRespuesta", "Quiero verlo"), ("TipoRespuesta", "Quiere demo"),
                ("ProximaAccion", "Agendar demo"), ("FechaProximoSeguimiento", Formato(DateTime.Now.AddDays(1))));

            Assert.Contains("Respuesta registrada y estado actualizado.", tablero.Html);
            Assert.Equal("Respondió", Estado(lead));
            Assert.Equal("Respuesta recibida|Quiero verlo", UltimaActividad(lead));
        }

        [Fact]
        public void MarcarInteresado_ConProximaAccionYFecha()
        {
            var (navegador, empresa, producto) = Preparar();
            int lead = _sitio.CrearLead(empresa, producto, "Veterinaria Sur", "Respondió");
            // The interest form comes with this next action already filled in.
            Assert.Contains("value=\"Coordinar demostración\"", navegador.Abrir("Tareas/MarcarInteresado/" + lead).Html);
            DateTime fecha = Minuto(DateTime.Now.AddDays(3));

            var tablero = Enviar(navegador, "MarcarInteresado", lead, ("Observacion", "Le gustó"), ("ProximaAccion", "Coordinar demostración"),
                ("FechaProximoSeguimiento", Formato(fecha)));

            Assert.Contains("Lead marcado como interesado.", tablero.Html);
            Assert.Equal("Interesado", Estado(lead));
            Assert.Equal(fecha, Seguimiento(lead));
        }

        [Fact]
        public void MarcarNoInteresado_PideDetalleConOtro_YQuitaElSeguimiento()
        {
            var (navegador, empresa, producto) = Preparar();
            // Seeded with a follow-up tomorrow so that removing it can be seen.
            int lead = _sitio.CrearLead(empresa, producto, "Almacén Este", "Contactado", DateTime.Today.AddDays(1));

            // With motive Otro, an empty observation is rejected. The form comes back with the
            // message and Otro still selected, and the state stays Contactado.
            var rechazo = Enviar(navegador, "MarcarNoInteresado", lead, ("Motivo", "Otro"), ("Observacion", ""));
            Assert.Contains("Describa el motivo.", rechazo.Html);
            Assert.Contains("<option selected=\"selected\">Otro</option>", rechazo.Html);
            Assert.Equal("Contactado", Estado(lead));

            var tablero = Enviar(navegador, "MarcarNoInteresado", lead, ("Motivo", "Precio alto"), ("Observacion", "Le parece caro"));

            Assert.Contains("Lead marcado como no interesado.", tablero.Html);
            Assert.Equal("No interesado", Estado(lead));
            // Marking the lead as not interested clears its follow-up date.
            Assert.Null(Seguimiento(lead));
            // The stored comment combines the motive and the observation.
            Assert.Equal("Cambio de estado|Motivo: Precio alto. Le parece caro", UltimaActividad(lead));
        }

        [Fact]
        public void ProgramarSeguimiento_RechazaFechaPasada()
        {
            var (navegador, empresa, producto) = Preparar();
            // No follow-up is seeded, so after the rejected post the date must still be null.
            int lead = _sitio.CrearLead(empresa, producto, "Panadería Oeste", "Contactado");

            // A date in the past re-renders the form with the message and saves nothing.
            var rechazo = Enviar(navegador, "ProgramarSeguimiento", lead, ("FechaProximoSeguimiento", Formato(DateTime.Now.AddDays(-1))), ("ProximaAccion", "Llamar"));
            Assert.Contains("La fecha del seguimiento no puede estar vencida.", rechazo.Html);
            Assert.Null(Seguimiento(lead));

            DateTime fecha = Minuto(DateTime.Now.AddDays(4));
            var tablero = Enviar(navegador, "ProgramarSeguimiento", lead, ("FechaProximoSeguimiento", Formato(fecha)), ("ProximaAccion", "Llamar"));

            Assert.Contains("Seguimiento programado correctamente.", tablero.Html);
            Assert.Equal(fecha, Seguimiento(lead));
            Assert.Equal("Contactado", Estado(lead));
        }

        [Fact]
        public void AccionesRapidas_SoloNuevoPasaAContactado_YRespuestaNoInteresadoCierra()
        {
            var (navegador, empresa, producto) = Preparar();
            // The lead starts as Interesado. A call does not move it back to Contactado, because
            // only a Nuevo lead moves to Contactado on a quick action, while a response of type
            // "No interesado" closes it.
            int lead = _sitio.CrearLead(empresa, producto, "Farmacia Lago", "Interesado", DateTime.Today.AddDays(1));

            Enviar(navegador, "RegistrarLlamada", lead, ("Resultado", "Atendió"), ("Comentario", "Sigue interesado"));
            Assert.Equal("Interesado", Estado(lead));

            Enviar(navegador, "RegistrarRespuesta", lead, ("TextoRespuesta", "Ya no"), ("TipoRespuesta", "No interesado"));
            Assert.Equal("No interesado", Estado(lead));
        }

        [Fact]
        public void OrdenTareas_PrioridadLuegoFechaConVaciasAlFinalLuegoNombre()
        {
            // Within priority A, equal dates fall back to the name, so Alfa comes before Zeta.
            // Within B, the dated lead comes before the undated one.
            DateTime hoy = DateTime.Today;
            var items = new[]
            {
                new TareaLeadItemViewModel { NombreEmpresa = "C sin prioridad", Prioridad = null, FechaProximoSeguimiento = hoy },
                new TareaLeadItemViewModel { NombreEmpresa = "B sin fecha", Prioridad = "B" },
                new TareaLeadItemViewModel { NombreEmpresa = "B mañana", Prioridad = "B", FechaProximoSeguimiento = hoy.AddDays(1) },
                new TareaLeadItemViewModel { NombreEmpresa = "A Zeta", Prioridad = "A", FechaProximoSeguimiento = hoy.AddDays(5) },
                new TareaLeadItemViewModel { NombreEmpresa = "A Alfa", Prioridad = "A", FechaProximoSeguimiento = hoy.AddDays(5) },
                new TareaLeadItemViewModel { NombreEmpresa = "C prioridad C", Prioridad = "C", FechaProximoSeguimiento = hoy.AddDays(-1) }
            };

            Assert.Equal(new[] { "A Alfa", "A Zeta", "B mañana", "B sin fecha", "C prioridad C", "C sin prioridad" },
                items.OrderByTareas().Select(i => i.NombreEmpresa));
        }

        /// <summary>
        /// Separators are dropped, and a leading 0, +595 or 00595 becomes country code 595 plus the
        /// national number; "0981 123 456" gives 595981123456. A foreign code, too few or too many
        /// digits, or blank input gives false.
        /// </summary>
        [Theory]
        [InlineData("0981 123 456", "595981123456")]
        [InlineData("981-123-456", "595981123456")]
        [InlineData("+595 981 123456", "595981123456")]
        [InlineData("00595981123456", "595981123456")]
        [InlineData("021 555 123", "59521555123")]
        [InlineData("+54 11 1234 5678", null)]
        [InlineData("0981", null)]
        [InlineData("5959811234567890", null)]
        [InlineData(" ", null)]
        public void NormalizarNumeroParaguay(string numero, string esperado)
        {
            // The method must return true exactly when a normalized number is expected, and leave
            // the out value null when it fails.
            Assert.Equal(esperado != null, WhatsAppLinkService.TryNormalizarNumeroParaguay(numero, out string normalizado));
            Assert.Equal(esperado, normalizado);
        }

        /// <summary>
        /// A company of its own (optionally on a plan with WhatsApp enabled), a product and a
        /// signed-in administrator of that company.
        /// </summary>
        private (Navegador, int, int) Preparar(bool conWhatsApp = false)
        {
            // A new company per call keeps each test's leads apart from the others.
            int empresa = _sitio.CrearEmpresa(Unico("Tareas "));
            if (conWhatsApp)
            {
                // Only the tests of the WhatsApp actions ask for this plan.
                _sitio.DarPlanConWhatsApp(empresa);
            }

            int producto = _sitio.CrearProducto(empresa, "Rollos");
            string usuario = Unico("tareas");
            // An Administrador of the new company. Its password meets the validator's rules: at
            // least 8 characters, with a letter and a digit.
            _sitio.CrearUsuario(usuario, "Clave1234", "Administrador", empresa);
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(usuario, "Clave1234");
            return (navegador, empresa, producto);
        }

        private void CrearPlantilla(int empresa, int producto, string texto)
        {
            // Inserted straight into the database as an active WhatsApp template, with the text
            // also used as its name.
            _sitio.Sql(
                "INSERT INTO PlantillasMensaje (EmpresaId, ProductoId, Nombre, Canal, Texto, Activo, FechaCreacion) VALUES (@empresa, @producto, @texto, 'WhatsApp', @texto, 1, @ahora)",
                ("@empresa", empresa), ("@producto", producto), ("@texto", texto), ("@ahora", DateTime.Now));
        }

        /// <summary>Posts a quick-action form with the token of its page and returns where it ends.</summary>
        private static Respuesta Enviar(Navegador navegador, string accion, int leadId, params (string, string)[] campos)
        {
            // LeadId is always added to the fields. The token is read from the action's page for
            // that lead, for example Tareas/RegistrarLlamada/12.
            var valores = campos.ToDictionary(c => c.Item1, c => c.Item2);
            valores["LeadId"] = leadId.ToString();
            return navegador.EnviarFormulario("Tareas/" + accion, valores, "Tareas/" + accion + "/" + leadId);
        }

        private string Estado(int leadId)
        {
            // The name of the lead's current state, looked up through EstadosLead.
            return (string)_sitio.Sql("SELECT e.Nombre FROM Leads l JOIN EstadosLead e ON e.EstadoLeadId = l.EstadoLeadId WHERE l.LeadId = @id", ("@id", leadId));
        }

        private DateTime? Seguimiento(int leadId)
        {
            object valor = _sitio.Sql("SELECT FechaProximoSeguimiento FROM Leads WHERE LeadId = @id", ("@id", leadId));
            // A NULL column comes back as DBNull and maps to null; any other value goes through
            // Convert.ToDateTime.
            return valor is DBNull ? (DateTime?)null : Convert.ToDateTime(valor);
        }

        private string UltimaActividad(int leadId)
        {
            // The newest activity, chosen by the highest ActividadId, returned as "type|comment".
            return (string)_sitio.Sql(
                "SELECT t.Nombre || '|' || a.Comentario FROM ActividadesLead a JOIN TiposActividad t ON t.TipoActividadId = a.TipoActividadId WHERE a.LeadId = @id ORDER BY a.ActividadId DESC LIMIT 1",
                ("@id", leadId));
        }

        private static DateTime Minuto(DateTime fecha)
        {
            return new DateTime(fecha.Year, fecha.Month, fecha.Day, fecha.Hour, fecha.Minute, 0);
        }

        private static string Formato(DateTime fecha)
        {
            // Invariant culture keeps the digits and separators the same whatever the machine's
            // settings, and the minutes-only format matches what Minuto keeps.
            return fecha.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        }

    }
}
