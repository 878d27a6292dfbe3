/*
 * Exercises the leads area through a signed-in browser: list filters, the details page, create
 * with its default state and validation, edit, deactivate and reactivate, contacts and activities,
 * and the lead limit taken from the plan or from the company. Each test starts with Preparar,
 * which creates a company, a product and an Administrador signed in on a new browser, so each test
 * works in a company it created. Data the forms cannot set is written straight into the tables
 * with Sql. Forms are filled from the page through CamposFormulario, so a post carries every field
 * the page already held plus the ones the test changes. Nombres reads a list page back as lead
 * names in display order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Leads list, details, create, edit, deactivate/reactivate, contacts and activities through the
    /// running site, each test in a company of its own; then the plan's lead limit.
    /// </summary>
    [Collection("Sitio")]
    public class LeadsTests
    {
        /// <summary>
        /// Fixture that xUnit injects; it creates companies, products, leads and users and runs SQL
        /// against the site's database.
        /// </summary>
        private readonly SitioFixture _sitio;

        public LeadsTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void Index_FiltraPorTextoProductoEstadoYPrioridad_SoloLeadsActivosDeLaEmpresa()
        {
            var (navegador, empresa, rollos) = Preparar();
            int cajas = _sitio.CrearProducto(empresa, "Cajas");
            int sol = _sitio.CrearLead(empresa, rollos, "Ferretería Sol");
            // City and priority are set directly so the text search and the priority filter have
            // something to match.
            _sitio.Sql("UPDATE Leads SET Ciudad = 'Luque', Prioridad = 'A' WHERE LeadId = @id", ("@id", sol));
            _sitio.CrearLead(empresa, cajas, "Bazar Luna", "Interesado", whatsApp: "0981555111");
            int baja = _sitio.CrearLead(empresa, rollos, "Kiosco Inactivo");
            // This inactive lead, and the lead of another company below, must never appear in any
            // of the lists that follow.
            _sitio.Sql("UPDATE Leads SET Activo = 0 WHERE LeadId = @id", ("@id", baja));
            int otra = _sitio.CrearEmpresa(Unico("Otra "));
            _sitio.CrearLead(otra, _sitio.CrearProducto(otra, "Rollos"), "Ajeno SRL");

            // The unfiltered list holds only this company's two active leads, in the order Bazar
            // Luna then Ferretería Sol.
            Assert.Equal(new[] { "Bazar Luna", "Ferretería Sol" }, Nombres(navegador.Abrir("Leads/Index")));
            // The search text matches the city set above.
            Assert.Equal(new[] { "Ferretería Sol" }, Nombres(navegador.Abrir("Leads/Index?buscar=Luque")));
            // The search text also matches part of the WhatsApp number, 555111 out of 0981555111.
            Assert.Equal(new[] { "Bazar Luna" }, Nombres(navegador.Abrir("Leads/Index?buscar=555111")));
            Assert.Equal(new[] { "Bazar Luna" }, Nombres(navegador.Abrir("Leads/Index?productoId=" + cajas)));
            // Sol was created without a state and is expected to be in Nuevo, while Bazar is in
            // Interesado.
            Assert.Equal(new[] { "Ferretería Sol" }, Nombres(navegador.Abrir("Leads/Index?estadoId=" + EstadoId("Nuevo"))));
            // Priority and product filters combine, and only Sol meets both.
            var filtrada = navegador.Abrir("Leads/Index?prioridad=A&productoId=" + rollos);
            Assert.Equal(new[] { "Ferretería Sol" }, Nombres(filtrada));
            // The filter form keeps what was chosen.
            Assert.Contains("<option selected=\"selected\">A</option>", filtrada.Html);
            // The product option is expected with selected before value, exactly as written here.
            Assert.Contains("<option selected=\"selected\" value=\"" + rollos + "\">Rollos</option>", filtrada.Html);
        }

        [Fact]
        public void Details_MuestraElLeadSusContactosActivosYLaLineaDeTiempo()
        {
            var (navegador, empresa, producto) = Preparar();
            int lead = _sitio.CrearLead(empresa, producto, "Veterinaria Norte", whatsApp: "0981222333");
            // One active and one inactive contact; only the active one may be shown.
            Contacto(empresa, lead, "Ana Activa", true);
            Contacto(empresa, lead, "Beto Baja", false);
            // The activities are dated the 10th, 12th and 11th. The cancelled one falls between
            // the others, so the check is not that it sorts to one end but that it is absent.
            Actividad(empresa, lead, "Primera llamada", new DateTime(2030, 1, 10, 9, 0, 0), true);
            Actividad(empresa, lead, "Segunda llamada", new DateTime(2030, 1, 12, 9, 0, 0), true);
            Actividad(empresa, lead, "Anulada", new DateTime(2030, 1, 11, 9, 0, 0), false);

            var html = navegador.Abrir("Leads/Details/" + lead).Html;

            Assert.Contains("<h1>Veterinaria Norte</h1>", html);
            // The number 0981222333 becomes 595981222333 in the link: the leading 0 is dropped and
            // 595 is put in front.
            Assert.Contains("https://wa.me/595981222333", html);
            Assert.Contains("Ana Activa", html);
            Assert.DoesNotContain("Beto Baja", html);
            Assert.DoesNotContain("Anulada", html);
            // IndexOf is used to check order: the 12 January activity must appear before the 10
            // January one.
            Assert.True(html.IndexOf("Segunda llamada") < html.IndexOf("Primera llamada"), "La actividad más reciente va primero.");
        }

        [Fact]
        public void Create_PreseleccionaNuevo_RechazaFaltantes_YRespetaElLimiteDelPlan()
        {
            var (navegador, empresa, producto) = Preparar();
            var formulario = navegador.Abrir("Leads/Create");
            var campos = CamposFormulario(formulario.Html, "/Leads/Create");
            // The new form comes with Nuevo preselected. The id is a long and is turned into a
            // string to compare with the posted value.
            Assert.Equal(EstadoId("Nuevo").ToString(), campos["EstadoLeadId"]);

            campos["ProductoId"] = producto.ToString();
            campos["NombreEmpresa"] = "";
            Assert.Contains("El nombre de la empresa es obligatorio.", navegador.EnviarFormulario("Leads/Create", campos).Html);
            // A refused post must store nothing for this company.
            Assert.Equal(0, _sitio.SqlEntero("SELECT COUNT(*) FROM Leads WHERE EmpresaId = @e", ("@e", empresa)));

            campos["NombreEmpresa"] = "Agro Sur";
            var creado = navegador.EnviarFormulario("Leads/Create", campos);
            Assert.Contains("Lead creado correctamente.", creado.Html);
            Assert.Contains("<h1>Agro Sur</h1>", creado.Html);
            Assert.Equal("Nuevo", _sitio.Sql("SELECT e.Nombre FROM Leads l JOIN EstadosLead e ON e.EstadoLeadId = l.EstadoLeadId WHERE l.EmpresaId = @e", ("@e", empresa)));

            // The company's own limit is lowered to 1 while one lead is already active, so the
            // next create must be refused and the count stays at 1.
            _sitio.Sql("UPDATE Empresas SET LimiteLeads = 1 WHERE EmpresaId = @e", ("@e", empresa));
            campos["NombreEmpresa"] = "Agro Norte";
            Assert.Contains("El plan actual permite hasta 1 leads activos.", navegador.EnviarFormulario("Leads/Create", campos).Html);
            Assert.Equal(1, _sitio.SqlEntero("SELECT COUNT(*) FROM Leads WHERE EmpresaId = @e", ("@e", empresa)));
        }

        [Fact]
        public void Edit_CambiaUnCampoSinPerderLosDemas()
        {
            var (navegador, empresa, producto) = Preparar();
            int lead = _sitio.CrearLead(empresa, producto, "Clínica Este");
            // The query has no other filter, so it relies on the Preparar user being the only
            // member of this company.
            int responsable = (int)_sitio.SqlEntero("SELECT UsuarioId FROM UsuariosEmpresas WHERE EmpresaId = @e", ("@e", empresa));
            // Fields the edit form would carry are filled directly, so the round trip can show
            // they survive an edit that changes only the city.
            _sitio.Sql("UPDATE Leads SET SitioWeb = 'este.com.py', Observaciones = 'Cliente antiguo', ResponsableUsuarioId = @r, " +
                "FechaUltimoContacto = '2030-02-03 10:30:00', FechaProximoSeguimiento = '2030-02-10 08:00:00' WHERE LeadId = @id",
                ("@r", responsable), ("@id", lead));

            var campos = CamposFormulario(navegador.Abrir("Leads/Edit/" + lead).Html, "/Leads/Edit/" + lead);
            campos["Ciudad"] = "Limpio";
            Assert.Contains("Lead actualizado correctamente.", navegador.EnviarFormulario("Leads/Edit/" + lead, campos).Html);

            // SQLite's || yields NULL if any part is NULL, so this fails if any field was cleared
            // as well as if it changed. The dates are cut to the first 16 characters (yyyy-MM-dd
            // HH:mm), which drops any seconds stored.
            Assert.Equal("Limpio|este.com.py|Cliente antiguo|" + responsable + "|B|2030-02-03 10:30|2030-02-10 08:00",
                _sitio.Sql("SELECT Ciudad || '|' || SitioWeb || '|' || Observaciones || '|' || ResponsableUsuarioId || '|' || Prioridad || '|' || " +
                    "substr(FechaUltimoContacto, 1, 16) || '|' || substr(FechaProximoSeguimiento, 1, 16) FROM Leads WHERE LeadId = @id", ("@id", lead)));
        }

        [Fact]
        public void Desactivar_SacaElLeadDeLaLista_YReactivarLoDevuelveSalvoEnElLimite()
        {
            var (navegador, empresa, producto) = Preparar();
            int lead = _sitio.CrearLead(empresa, producto, "Taller Oeste");

            // After deactivation the lead is gone from the list and its details page answers 404.
            var lista = navegador.EnviarFormulario("Leads/Delete/" + lead, new Dictionary<string, string>(), "Leads/Index");
            Assert.Contains("Lead desactivado correctamente.", lista.Html);
            Assert.Empty(Nombres(lista));
            Assert.Equal(HttpStatusCode.NotFound, navegador.Abrir("Leads/Details/" + lead).Estado);

            // Reactivating posts the id and lands on the lead's details page.
            var reactivado = navegador.EnviarFormulario("Leads/Reactivar", Id(lead), "Leads/Index");
            Assert.Contains("Lead reactivado correctamente.", reactivado.Html);
            Assert.Contains("<h1>Taller Oeste</h1>", reactivado.Html);

            // The lead is deactivated again, another lead becomes active and the limit is set to
            // 1. Reactivating the first one would then make two active, so it is refused and the
            // list shows only the new lead.
            navegador.EnviarFormulario("Leads/Delete/" + lead, new Dictionary<string, string>(), "Leads/Index");
            _sitio.CrearLead(empresa, producto, "Taller Nuevo");
            _sitio.Sql("UPDATE Empresas SET LimiteLeads = 1 WHERE EmpresaId = @e", ("@e", empresa));
            var rechazo = navegador.EnviarFormulario("Leads/Reactivar", Id(lead), "Leads/Index");
            Assert.Contains("El plan actual permite hasta 1 leads activos.", rechazo.Html);
            Assert.Equal(new[] { "Taller Nuevo" }, Nombres(rechazo));
        }

        [Fact]
        public void Contactos_AgregarEditarMarcarPrincipalYDesactivar()
        {
            var (navegador, empresa, producto) = Preparar();
            int lead = _sitio.CrearLead(empresa, producto, "Granja Azul");
            string alta = "Contactos/Create?leadId=" + lead;

            // The first contact comes marked as main.
            var primero = CamposFormulario(navegador.Abrir(alta).Html, "/Contactos/Create");
            Assert.Equal("true", primero["EsPrincipal"]);
            primero["Nombre"] = "Eva Dueña";
            navegador.EnviarFormulario("Contactos/Create", primero, alta);
            var segundo = CamposFormulario(navegador.Abrir(alta).Html, "/Contactos/Create");
            // With a main contact already present, the second form arrives unchecked.
            Assert.Equal("false", segundo["EsPrincipal"]);
            segundo["Nombre"] = "";
            Assert.Contains("El nombre es obligatorio.", navegador.EnviarFormulario("Contactos/Create", segundo, alta).Html);
            segundo["Nombre"] = "Leo Encargado";
            navegador.EnviarFormulario("Contactos/Create", segundo, alta);
            int eva = (int)_sitio.SqlEntero("SELECT ContactoId FROM ContactosLead WHERE LeadId = @l AND Nombre = 'Eva Dueña'", ("@l", lead));
            int leo = (int)_sitio.SqlEntero("SELECT ContactoId FROM ContactosLead WHERE LeadId = @l AND Nombre = 'Leo Encargado'", ("@l", lead));

            // Leo is edited to become the main contact and given a job title.
            var edicion = CamposFormulario(navegador.Abrir("Contactos/Edit/" + leo).Html, "/Contactos/Edit/" + leo);
            edicion["Cargo"] = "Gerente";
            edicion["EsPrincipal"] = "true";
            var detalle = navegador.EnviarFormulario("Contactos/Edit", edicion, "Contactos/Edit/" + leo);
            Assert.Contains("Contacto actualizado correctamente.", detalle.Html);
            // The page must mark Leo as main right after his name.
            Assert.Matches("Leo Encargado\\s*<strong>\\(principal\\)</strong>", detalle.Html);
            Assert.Equal("Gerente|1", _sitio.Sql("SELECT Cargo || '|' || EsPrincipal FROM ContactosLead WHERE ContactoId = @c", ("@c", leo)));
            // Eva must lose the main mark, so one main contact remains.
            Assert.Equal(0, _sitio.SqlEntero("SELECT EsPrincipal FROM ContactosLead WHERE ContactoId = @c", ("@c", eva)));

            // Deactivating Eva removes her from the page but keeps the row with Activo at 0.
            var baja = navegador.EnviarFormulario("Contactos/Delete/" + eva, new Dictionary<string, string>(), "Leads/Details/" + lead);
            Assert.Contains("Contacto desactivado correctamente.", baja.Html);
            Assert.DoesNotContain("Eva Dueña", baja.Html);
            Assert.Equal(0, _sitio.SqlEntero("SELECT Activo FROM ContactosLead WHERE ContactoId = @c", ("@c", eva)));
        }

        [Fact]
        public void Actividad_ConTipoCanalYResultado_ApareceEnLaLineaDeTiempo()
        {
            var (navegador, empresa, producto) = Preparar();
            int lead = _sitio.CrearLead(empresa, producto, "Almacén Centro");
            string pagina = "Actividades/Create?leadId=" + lead;
            var campos = CamposFormulario(navegador.Abrir(pagina).Html, "/Actividades/Create");
            campos["TipoActividadId"] = _sitio.SqlEntero("SELECT TipoActividadId FROM TiposActividad WHERE Nombre = 'Llamada'").ToString();
            campos["Canal"] = "Teléfono fijo";
            campos["Resultado"] = "Atendió el dueño";
            // Dates are posted in the datetime-local format yyyy-MM-ddTHH:mm.
            campos["FechaActividad"] = "2030-03-01T10:00";
            campos["FechaProximaAccion"] = "2030-03-05T09:30";
            // Everything but the comment is filled, so the refusal comes from the missing comment
            // alone.
            Assert.Contains("Ingrese un comentario sobre la actividad.", navegador.EnviarFormulario("Actividades/Create", campos, pagina).Html);

            campos["Comentario"] = "Pidió precio del plan anual";
            var detalle = navegador.EnviarFormulario("Actividades/Create", campos, pagina);

            Assert.Contains("Actividad registrada en la línea de tiempo.", detalle.Html);
            // The timeline shows the date as dd/MM/yyyy HH:mm, followed by the type, channel and
            // result cells.
            Assert.Matches("<td>01/03/2030 10:00</td>\\s*<td>Llamada</td>\\s*<td>Teléfono fijo</td>\\s*<td>Atendió el dueño</td>", detalle.Html);
            // Saving the activity also copies its date into FechaUltimoContacto and its
            // next-action date into FechaProximoSeguimiento.
            Assert.Equal("2030-03-01 10:00|2030-03-05 09:30", _sitio.Sql(
                "SELECT substr(FechaUltimoContacto, 1, 16) || '|' || substr(FechaProximoSeguimiento, 1, 16) FROM Leads WHERE LeadId = @id", ("@id", lead)));
        }

        [Fact]
        public void LimiteDeLeads_DelPlanCuentaSoloActivos_LaEmpresaLoReemplaza()
        {
            var (navegador, empresa, producto) = Preparar();
            // Creates a plan with a limit of 2 and assigns it to the company in the same call.
            // last_insert_rowid() depends on both statements running on one connection.
            _sitio.Sql("INSERT INTO PlanesSaaS (Codigo, Nombre, LimiteUsuarios, LimiteLeads, WhatsAppModo, IAEnabled, WhatsAppEnabled, EsEnterprise, " +
                "PermiteLimitesPersonalizados, Orden, VisibleEnRegistro, Activo, FechaCreacion) VALUES (@codigo, 'Dos leads', 5, 2, 'No', 0, 0, 0, 0, 9, 0, 1, @ahora); " +
                "UPDATE Empresas SET PlanSaaSId = last_insert_rowid() WHERE EmpresaId = @e", ("@codigo", Unico("DOS")), ("@ahora", DateTime.Now), ("@e", empresa));
            _sitio.CrearLead(empresa, producto, "Activo Uno");
            // This lead is made inactive at once, so only "Activo Uno" counts against the limit.
            _sitio.Sql("UPDATE Leads SET Activo = 0 WHERE LeadId = @id", ("@id", _sitio.CrearLead(empresa, producto, "Inactivo")));
            var campos = CamposFormulario(navegador.Abrir("Leads/Create").Html, "/Leads/Create");
            campos["ProductoId"] = producto.ToString();

            // One active (the inactive one does not count) plus one reaches the plan's 2 exactly.
            campos["NombreEmpresa"] = "Activo Dos";
            Assert.Contains("Lead creado correctamente.", navegador.EnviarFormulario("Leads/Create", campos).Html);
            campos["NombreEmpresa"] = "Activo Tres";
            // With 2 active and 1 more requested against a limit of 2, the create is refused. The
            // message states both counts.
            Assert.Contains("El plan actual permite hasta 2 leads activos. Para cargar más leads, cambie el plan de la empresa. " +
                "Actualmente tiene 2 leads activos y está intentando agregar 1.", navegador.EnviarFormulario("Leads/Create", campos).Html);
            // The refusal must write exactly one security audit row of that event for this
            // company.
            Assert.Equal(1, _sitio.SqlEntero("SELECT COUNT(*) FROM AuditoriaSeguridad WHERE EmpresaId = @e AND Evento = 'SaaS_Bloqueo_Leads'", ("@e", empresa)));

            // A company's own limit takes precedence over the plan's.
            _sitio.Sql("UPDATE Empresas SET LimiteLeads = 3 WHERE EmpresaId = @e", ("@e", empresa));
            Assert.Contains("Lead creado correctamente.", navegador.EnviarFormulario("Leads/Create", campos).Html);
        }

        /// <summary>A new company with one product and a signed-in Administrador of it.</summary>
        private (Navegador, int, int) Preparar()
        {
            int empresa = _sitio.CrearEmpresa(Unico("Leads "));
            int producto = _sitio.CrearProducto(empresa, "Rollos");
            string usuario = Unico("leads");
            _sitio.CrearUsuario(usuario, "Clave1234", "Administrador", empresa);
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(usuario, "Clave1234");
            return (navegador, empresa, producto);
        }

        /// <summary>
        /// Returns a long from SqlEntero; callers turn it into a string to put it in a URL or
        /// compare it with a form value.
        /// </summary>
        private long EstadoId(string nombre)
        {
            return _sitio.SqlEntero("SELECT EstadoLeadId FROM EstadosLead WHERE Nombre = @n", ("@n", nombre));
        }

        /// <summary>
        /// Body of the Reactivar post: only the lead id, under "id".
        /// </summary>
        private static Dictionary<string, string> Id(int id)
        {
            return new Dictionary<string, string> { ["id"] = id.ToString() };
        }

        private void Contacto(int empresa, int lead, string nombre, bool activo)
        {
            // Contacts are inserted with EsPrincipal 0, so only the activo argument decides
            // whether one is shown.
            _sitio.Sql("INSERT INTO ContactosLead (EmpresaId, LeadId, Nombre, EsPrincipal, Activo, FechaCreacion) VALUES (@e, @l, @n, 0, @a, @ahora)",
                ("@e", empresa), ("@l", lead), ("@n", nombre), ("@a", activo), ("@ahora", DateTime.Now));
        }

        private void Actividad(int empresa, int lead, string comentario, DateTime fecha, bool activa)
        {
            // Activities always use UsuarioId 1 and the Llamada type, and their creation date is
            // the same as their activity date.
            _sitio.Sql("INSERT INTO ActividadesLead (EmpresaId, LeadId, UsuarioId, TipoActividadId, FechaActividad, Comentario, FechaCreacion, Activo) " +
                "VALUES (@e, @l, 1, (SELECT TipoActividadId FROM TiposActividad WHERE Nombre = 'Llamada'), @f, @c, @f, @a)",
                ("@e", empresa), ("@l", lead), ("@f", fecha), ("@c", comentario), ("@a", activa));
        }

        /// <summary>Lead names linked from the list, in the order shown.</summary>
        private static List<string> Nombres(Respuesta lista)
        {
            var nombres = new List<string>();
            // Captures the text of every link to /Leads/Details/{digits} anywhere on the page, in
            // document order.
            foreach (Match m in Regex.Matches(lista.Html, "<a href=\"/Leads/Details/\\d+\">([^<]*)</a>"))
            {
                nombres.Add(m.Groups[1].Value);
            }

            return nombres;
        }

        /// <summary>
        /// What a browser would post from the form with that action: text and hidden inputs, checked
        /// boxes (before their hidden "false"), the selected option of each list and the textareas.
        /// </summary>
        private static Dictionary<string, string> CamposFormulario(string html, string accion)
        {
            // Takes the first form whose action matches accion exactly, up to the first closing
            // tag. Regex.Escape keeps the path literal. If no form matches, the group value is
            // empty and the result is an empty dictionary.
            string form = Regex.Match(html, "<form action=\"" + Regex.Escape(accion) + "\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
            var campos = new Dictionary<string, string>();
            // Group 1 holds an input's attributes, groups 2 and 3 a select's name and body, and
            // groups 4 and 5 a textarea's name and content. One line break right after the
            // textarea tag is dropped.
            foreach (Match m in Regex.Matches(form, "<input ([^>]*)>|<select [^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>|<textarea [^>]*name=\"([^\"]+)\"[^>]*>\\r?\\n?(.*?)</textarea>", RegexOptions.Singleline))
            {
                if (m.Groups[2].Success)
                {
                    var opcion = Regex.Match(m.Groups[3].Value, "<option ([^>]*selected=\"selected\"[^>]*)>([^<]*)<");
                    var valor = Regex.Match(opcion.Groups[1].Value, "value=\"([^\"]*)\"");
                    // Without a selected option the field is "". Otherwise it is the value
                    // attribute or, failing that, the option text; for example `<option
                    // selected="selected">A</option>` gives "A".
                    campos[m.Groups[2].Value] = !opcion.Success ? "" : valor.Success ? valor.Groups[1].Value : opcion.Groups[2].Value;
                }
                else if (m.Groups[4].Success)
                {
                    campos[m.Groups[4].Value] = m.Groups[5].Value;
                }
                else
                {
                    string atributos = m.Groups[1].Value;
                    string nombre = Regex.Match(atributos, "name=\"([^\"]+)\"").Groups[1].Value;
                    // The first input with a name wins. A checked box therefore keeps "true" over
                    // the hidden "false" that follows it, and the antiforgery token field is never
                    // copied.
                    if (nombre == "" || nombre == "__RequestVerificationToken" || campos.ContainsKey(nombre)) continue;
                    // An unchecked box is skipped, which leaves its hidden "false" as the value.
                    if (atributos.Contains("type=\"checkbox\"") && !atributos.Contains("checked=\"checked\"")) continue;
                    // An input with no value attribute gets "", because a failed match gives an
                    // empty group value.
                    campos[nombre] = Regex.Match(atributos, "value=\"([^\"]*)\"").Groups[1].Value;
                }
            }

            return campos;
        }
    }
}
