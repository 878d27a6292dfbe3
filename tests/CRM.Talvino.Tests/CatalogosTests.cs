/*
 * Drives products, campaigns and message templates through the running site's forms, and checks
 * the resulting rows with direct SQL. Products and templates are soft-deleted. A lead's message is
 * rendered, previewed, opened as a wa.me link and registered as sent. Preview must refuse leads or
 * templates of another company. A nested class tests the render and template-selection services
 * directly on the BaseLocal database. Names are made unique with Unico so assertions on shared
 * list pages do not match other tests' rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Products, campaigns, message templates and sending a template through a WhatsApp link, through
    /// the running site.
    /// </summary>
    [Collection("Sitio")]
    public class CatalogosTests
    {
        /// <summary>
        /// Shared by every test in the "Sitio" collection, so rows persist between tests.
        /// </summary>
        private readonly SitioFixture _sitio;

        public CatalogosTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void Productos_NombreVacioSeRechaza_CrearEditarYDesactivarConConfirmacion()
        {
            var admin = _sitio.Admin();
            string nombre = Unico("Producto ");

            // An empty name is rejected on the same form, before any row is created.
            var vacio = admin.EnviarFormulario("Productos/Create", new Dictionary<string, string> { ["Nombre"] = "", ["Estado"] = "Activo" });
            Assert.Contains("El nombre es obligatorio.", vacio.Html);

            // A successful create ends on the list page. That page shows the flash message and the
            // new name.
            var lista = admin.EnviarFormulario("Productos/Create", Producto(null, nombre, "Rollos"));
            Assert.Equal("/Productos", lista.Ruta);
            Assert.Contains("Producto creado correctamente.", lista.Html);
            Assert.Contains(nombre, lista.Html);
            // The new id is read back by the unique name, since the form does not return it.
            long id = _sitio.SqlEntero("SELECT ProductoId FROM Productos WHERE Nombre = @n", ("@n", nombre));

            var editado = admin.EnviarFormulario("Productos/Edit", Producto(id, nombre + " B", "Rollos 80mm"), "Productos/Edit/" + id);
            Assert.Contains("Producto actualizado correctamente.", editado.Html);
            // The edit saves NombreComercial, checked in the table rather than in the page.
            Assert.Equal("Rollos 80mm", _sitio.Sql("SELECT NombreComercial FROM Productos WHERE ProductoId = @id", ("@id", id)));

            // Opening the delete page shows a confirmation with the current (edited) name before
            // anything changes.
            Assert.Contains(nombre + " B", admin.Abrir("Productos/Delete/" + id).Html);
            var final = admin.EnviarFormulario("Productos/Delete", new Dictionary<string, string> { ["ProductoId"] = id.ToString() }, "Productos/Delete/" + id);
            Assert.Contains("Producto desactivado correctamente.", final.Html);
            // After deactivation the product leaves the list, but its row stays with Activo = 0.
            Assert.DoesNotContain(nombre, final.Html);
            Assert.Equal(0, _sitio.SqlEntero("SELECT Activo FROM Productos WHERE ProductoId = @id", ("@id", id)));
        }

        [Fact]
        public void Campanas_CrearParaUnProductoYEditar()
        {
            var admin = _sitio.Admin();
            string producto = Unico("Prod ");
            // The product belongs to company 1, which the admin session appears to work with.
            int productoId = _sitio.CrearProducto(1, producto);
            string nombre = Unico("Campana ");

            var lista = admin.EnviarFormulario("Campanas/Create", Campana(null, productoId, nombre, "Activa"));
            Assert.Equal("/Campanas", lista.Ruta);
            Assert.Contains("Campaña creada correctamente.", lista.Html);
            Assert.Contains(producto, lista.Html);
            // The lookup matches both name and product, so it also proves the campaign was linked
            // to productoId.
            long id = _sitio.SqlEntero("SELECT CampanaId FROM Campanas WHERE Nombre = @n AND ProductoId = @p", ("@n", nombre), ("@p", productoId));

            // The edit form comes back with the product already chosen.
            Assert.Contains("<option selected=\"selected\" value=\"" + productoId + "\">", admin.Abrir("Campanas/Edit/" + id).Html);
            var editada = admin.EnviarFormulario("Campanas/Edit", Campana(id, productoId, nombre + " B", "Pausada"), "Campanas/Edit/" + id);
            Assert.Contains("Campaña actualizada correctamente.", editada.Html);
            // Filtering on the new name makes the query confirm the rename as well as the state
            // change.
            Assert.Equal("Pausada", _sitio.Sql("SELECT Estado FROM Campanas WHERE CampanaId = @id AND Nombre = @n", ("@id", id), ("@n", nombre + " B")));
        }

        [Fact]
        public void Plantillas_CrearConVariables_EditarYDesactivar()
        {
            var admin = _sitio.Admin();
            int productoId = _sitio.CrearProducto(1, Unico("Prod "));
            string nombre = Unico("Plantilla ");

            // An empty ProductoId creates a general template with no product. The {{...}}
            // variables are shown literally in the list, not rendered.
            var lista = admin.EnviarFormulario("Plantillas/Create", Plantilla(null, "", nombre, "Hola {{NombreEmpresa}} de {{Ciudad}}"));
            Assert.Contains("Plantilla creada correctamente.", lista.Html);
            Assert.Contains("Hola {{NombreEmpresa}} de {{Ciudad}}", lista.Html);
            long id = _sitio.SqlEntero("SELECT PlantillaMensajeId FROM PlantillasMensaje WHERE Nombre = @n", ("@n", nombre));

            var editada = admin.EnviarFormulario("Plantillas/Edit", Plantilla(id, productoId.ToString(), nombre, "Saludos {{NombreVendedor}}"), "Plantillas/Edit/" + id);
            Assert.Contains("Plantilla actualizada correctamente.", editada.Html);
            // After the edit, the template carries the product and the new text in one row.
            Assert.Equal((long)productoId, _sitio.SqlEntero("SELECT ProductoId FROM PlantillasMensaje WHERE PlantillaMensajeId = @id AND Texto = 'Saludos {{NombreVendedor}}'", ("@id", id)));

            // Unlike products, the template delete posts to a URL carrying the id with no form
            // fields.
            var final = admin.EnviarFormulario("Plantillas/Delete/" + id, new Dictionary<string, string>(), "Plantillas");
            Assert.Contains("Plantilla desactivada correctamente.", final.Html);
            Assert.DoesNotContain(nombre, final.Html);
            Assert.Equal(0, _sitio.SqlEntero("SELECT Activo FROM PlantillasMensaje WHERE PlantillaMensajeId = @id", ("@id", id)));
        }

        [Fact]
        public void UsarPlantilla_VistaPrevia_AbrirWhatsApp_YRegistrarEnviado()
        {
            // Opening wa.me and registering need a plan with WhatsApp; company 1 is on FREE.
            int empresaId = _sitio.DarPlanConWhatsApp(_sitio.CrearEmpresa(Unico("Empresa ")));
            string usuario = Unico("vendedor");
            _sitio.CrearUsuario(usuario, "Clave1234", "Administrador", empresaId);
            int productoId = _sitio.CrearProducto(empresaId, "Rollos");
            // The number is entered with a leading zero and a space. The redirect below expects
            // 595981123456: spaces and the leading zero gone, and 595 in front.
            int leadId = _sitio.CrearLead(empresaId, productoId, "Ferreteria Sol", whatsApp: "0981 123456");
            // This product template is offered first, so it is what the page renders when no
            // template is chosen.
            CrearPlantilla(empresaId, productoId, "Saludo", "Hola {{NombreEmpresa}}, le presento {{Producto}}.");
            int general = CrearPlantilla(empresaId, null, "Recordatorio", "{{NombreEmpresa}}: ¿vio la propuesta? {{NombreVendedor}}");
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(usuario, "Clave1234");

            // The product template comes first; choosing the general one renders its text.
            string pagina = "Mensajes/Usar?leadId=" + leadId + "&origen=Tareas";
            Assert.Contains("Hola Ferreteria Sol, le presento Rollos.", navegador.Abrir(pagina).Html);
            var usar = navegador.Abrir(pagina + "&plantillaId=" + general);
            // {{NombreEmpresa}} becomes the lead's name. {{NombreVendedor}} is expected as the
            // login name followed by " Prueba".
            string texto = "Ferreteria Sol: ¿vio la propuesta? " + usuario + " Prueba";
            Assert.Contains(texto, usar.Html);
            // The JSON preview returns the same text that the page rendered.
            Assert.Equal(texto, Preview(navegador, leadId, general)["texto"]);

            // Get is used without following the redirect, so the wa.me address can be read from
            // Redireccion.
            var abrir = navegador.Get("Mensajes/AbrirWhatsApp?leadId=" + leadId + "&plantillaId=" + general + "&origen=Tareas");
            // Decoded with WebUtility: HttpUtility under Mono loads the web configuration system,
            // and the in-process tests then lose App.config.
            Assert.StartsWith("https://wa.me/595981123456?text=", abrir.Redireccion);
            // The 6 skips the "?text=" marker itself. The rest, URL-decoded, must equal the
            // rendered text.
            Assert.Equal(texto, WebUtility.UrlDecode(abrir.Redireccion.Substring(abrir.Redireccion.IndexOf("?text=") + 6)));

            // The one-time operation token is taken from the hidden input of the page that was
            // rendered. The activity query below matches on it.
            string token = Regex.Match(usar.Html, "name=\"TokenOperacion\" value=\"([^\"]+)\"").Groups[1].Value;
            var registrado = navegador.EnviarFormulario("Mensajes/RegistrarEnviado", new Dictionary<string, string>
            {
                ["LeadId"] = leadId.ToString(),
                ["PlantillaMensajeId"] = general.ToString(),
                ["TokenOperacion"] = token,
                ["Origen"] = "Tareas"
            }, pagina);
            // Origen "Tareas" sends the user back to the task list.
            Assert.Equal("/Tareas", registrado.Ruta);
            // Registering the send moves the lead to the "Contactado" state.
            Assert.Equal("Contactado", _sitio.Sql("SELECT e.Nombre FROM Leads l JOIN EstadosLead e ON e.EstadoLeadId = l.EstadoLeadId WHERE l.LeadId = @id", ("@id", leadId)));
            var seguimiento = Convert.ToDateTime(_sitio.Sql("SELECT FechaProximoSeguimiento FROM Leads WHERE LeadId = @id", ("@id", leadId)));
            // The follow-up is set about 24 hours after registration. Time passes between the post
            // and this check, so the span is at most 24; the 23.5 floor allows up to half an hour
            // of delay.
            Assert.InRange((seguimiento - DateTime.Now).TotalHours, 23.5, 24);
            // One activity row of type "WhatsApp enviado" must hold the exact text, the template
            // and the token.
            Assert.Equal(texto, _sitio.Sql(
                "SELECT a.MensajeEnviado FROM ActividadesLead a JOIN TiposActividad t ON t.TipoActividadId = a.TipoActividadId " +
                "WHERE a.LeadId = @id AND a.PlantillaMensajeId = @p AND t.Nombre = 'WhatsApp enviado' AND a.TokenOperacion = @token",
                ("@id", leadId), ("@p", general), ("@token", token)));
        }

        /// <summary>
        /// Tenant isolation of Preview: the admin may combine only its own company's lead and
        /// template.
        /// </summary>
        [Fact]
        public void Preview_NoRenderizaLeadNiPlantillaDeOtraEmpresa()
        {
            var admin = _sitio.Admin();
            int productoId = _sitio.CrearProducto(1, Unico("Prod "));
            int leadId = _sitio.CrearLead(1, productoId, Unico("Lead "));
            int propia = CrearPlantilla(1, null, Unico("Propia "), "Hola {{NombreEmpresa}}");
            int otraEmpresa = _sitio.CrearEmpresa(Unico("Otra "));
            int leadAjeno = _sitio.CrearLead(otraEmpresa, _sitio.CrearProducto(otraEmpresa, "Ajeno"), "Lead ajeno secreto");
            int ajena = CrearPlantilla(otraEmpresa, null, "Ajena", "Texto ajeno {{NombreEmpresa}}");

            // Deserialized JSON booleans arrive boxed as object, hence Equal(true, ...) instead of
            // Assert.True.
            Assert.Equal(true, Preview(admin, leadId, propia)["ok"]);
            var conLeadAjeno = Preview(admin, leadAjeno, propia);
            // The other company's lead is reported as missing or inactive rather than as
            // forbidden.
            Assert.Equal(false, conLeadAjeno["ok"]);
            Assert.Equal("El lead no existe o está inactivo.", conLeadAjeno["mensaje"]);
            var conPlantillaAjena = Preview(admin, leadId, ajena);
            Assert.Equal(false, conPlantillaAjena["ok"]);
            Assert.Equal("La plantilla no está disponible para este lead.", conPlantillaAjena["mensaje"]);
            // A refused preview carries no "texto" key at all, so nothing rendered from the other
            // company's template is returned.
            Assert.False(conPlantillaAjena.ContainsKey("texto"));
        }

        /// <summary>
        /// Inserts the template straight into the table, skipping the form, and returns its id from
        /// last_insert_rowid().
        /// </summary>
        private int CrearPlantilla(int empresaId, int? productoId, string nombre, string texto, string canal = "WhatsApp")
        {
            return (int)_sitio.SqlEntero(
                "INSERT INTO PlantillasMensaje (EmpresaId, ProductoId, Nombre, Canal, Texto, Activo, FechaCreacion) VALUES (@empresa, @producto, @nombre, @canal, @texto, 1, @ahora); SELECT last_insert_rowid();",
                ("@empresa", empresaId), ("@producto", productoId), ("@nombre", nombre), ("@canal", canal), ("@texto", texto), ("@ahora", DateTime.Now));
        }

        /// <summary>
        /// Preview answers with JSON. It is read into a dictionary so tests can check "ok",
        /// "mensaje" and "texto".
        /// </summary>
        private static Dictionary<string, object> Preview(Navegador navegador, int leadId, int plantillaId)
        {
            var respuesta = navegador.Get("Mensajes/Preview?leadId=" + leadId + "&plantillaId=" + plantillaId);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(respuesta.Html);
        }

        private static Dictionary<string, string> Producto(long? id, string nombre, string nombreComercial)
        {
            var campos = new Dictionary<string, string>
            {
                ["Nombre"] = nombre,
                ["NombreComercial"] = nombreComercial,
                ["Descripcion"] = "Rollos de papel térmico",
                ["UrlLanding"] = "https://ejemplo.com/rollos",
                ["Estado"] = "Activo"
            };
            // ProductoId is added only when editing, so a create post never carries an id.
            if (id.HasValue) campos["ProductoId"] = id.ToString();
            return campos;
        }

        private static Dictionary<string, string> Campana(long? id, int productoId, string nombre, string estado)
        {
            var campos = new Dictionary<string, string>
            {
                ["ProductoId"] = productoId.ToString(),
                ["Nombre"] = nombre,
                ["Descripcion"] = "Temporada alta",
                ["FechaInicio"] = "2030-03-01T00:00",
                ["FechaFin"] = "2030-05-31T00:00",
                ["Estado"] = estado,
                ["Observaciones"] = "Sin notas"
            };
            // As with products, CampanaId is sent only for an edit. The dates use the
            // datetime-local form format.
            if (id.HasValue) campos["CampanaId"] = id.ToString();
            return campos;
        }

        private static Dictionary<string, string> Plantilla(long? id, string productoId, string nombre, string texto)
        {
            // ProductoId is a string so that "" can be posted to mean no product. Canal is always
            // WhatsApp here.
            var campos = new Dictionary<string, string> { ["ProductoId"] = productoId, ["Nombre"] = nombre, ["Canal"] = "WhatsApp", ["Texto"] = texto };
            if (id.HasValue) campos["PlantillaMensajeId"] = id.ToString();
            return campos;
        }

        /// <summary>
        /// PlantillaRenderService and PlantillaMensajeService called directly, without the site, on a
        /// database of their own built from App_Data/Esquema.sql (both read it through CrmDbContext).
        /// </summary>
        public class PlantillaServicios
        {
            /// <summary>
            /// One instance is used both for direct rendering and as the renderer passed into
            /// PlantillaMensajeService.
            /// </summary>
            private readonly PlantillaRenderService _render = new PlantillaRenderService();

            [Fact]
            public void Renderizar_LlenaCadaVariable()
            {
                int empresaId = Empresa("Talvino SA");
                // These columns are the fallbacks. EmpresaEmail below renders the EmailSoporte
                // parameter's value, not this Email column.
                Insertar("UPDATE Empresas SET Email = 'ventas@talvino.com', UrlBase = 'https://talvino.com', WhatsApp = '0981000000' WHERE EmpresaId = @empresa", ("@empresa", empresaId));
                // A parameter wins over the company column.
                foreach (var (grupo, clave, valor) in new[]
                {
                    ("General", "EmailSoporte", "soporte@talvino.com"), ("General", "UrlPoliticaPrivacidad", "https://talvino.com/privacidad"),
                    ("General", "UrlTerminos", "https://talvino.com/terminos"), ("Landing", "UrlLandingPetClinic", "https://pet.talvino.com"),
                    ("Landing", "UrlLandingSigmun", "https://sigmun.talvino.com"), ("Landing", "UrlLandingSigpro", "https://sigpro.talvino.com")
                })
                {
                    // Each parameter is a plain, active text value bound to this company only.
                    Insertar("INSERT INTO EmpresaParametros (EmpresaId, Grupo, Clave, TipoDato, ValorTexto, EsSecreto, Activo, FechaCreacion) VALUES (@empresa, @grupo, @clave, 'Texto', @valor, 0, 1, @ahora)",
                        ("@empresa", empresaId), ("@grupo", grupo), ("@clave", clave), ("@valor", valor));
                }

                var lead = Lead(empresaId);
                // The spaces are trimmed, so {{Ciudad}} renders as Luque.
                lead.Ciudad = " Luque ";
                // The contact below sets no Telefono. The expected output keeps the lead's phone,
                // while WhatsApp comes from the contact.
                lead.Telefono = "021 555 000";
                // The campaign name fills both {{Campaña}} and {{Campana}}.
                lead.Campana = new Campana { Nombre = "Verano" };
                // The main contact's numbers win over the lead's.
                lead.Contactos.Add(new ContactoLead { Nombre = "Ana Pérez", WhatsApp = "0982 111222", EsPrincipal = true, Activo = true, FechaCreacion = DateTime.Now });
                // {{NombreVendedor}} joins Nombre and Apellido with a space.
                var vendedor = new Usuario { Nombre = "Luis", Apellido = "Gómez" };

                // Joins all 20 variables with "|" into one template, so a single Renderizar call
                // checks each one in a fixed order.
                string texto = string.Join("|", new[]
                {
                    "NombreEmpresa", "NombreContacto", "Ciudad", "Producto", "UrlLanding", "NombreVendedor", "Telefono", "WhatsApp",
                    "Campaña", "Campana", "EstadoLead", "EmpresaNombre", "EmpresaUrlBase", "EmpresaWhatsApp", "EmpresaEmail",
                    "UrlPoliticaPrivacidad", "UrlTerminos", "UrlLandingPetClinic", "UrlLandingSigmun", "UrlLandingSigpro"
                }.Select(v => "{{" + v + "}}"));

                // {{Producto}} renders the product's NombreComercial, not its Nombre.
                // {{EmpresaNombre}} renders the company's NombreComercial.
                Assert.Equal(
                    "Ferretería Sol|Ana Pérez|Luque|Rollos Talvino|https://ejemplo.com/rollos|Luis Gómez|021 555 000|0982 111222|" +
                    "Verano|Verano|Nuevo|Talvino SA|https://talvino.com|0981000000|soporte@talvino.com|" +
                    "https://talvino.com/privacidad|https://talvino.com/terminos|https://pet.talvino.com|https://sigmun.talvino.com|https://sigpro.talvino.com",
                    _render.Renderizar(texto, lead, vendedor));
            }

            [Fact]
            public void Renderizar_VariableDesconocidaYValorFaltanteQuedanVacios()
            {
                // No contact, no campaign, no city and no salesperson; names ignore case and spaces.
                var lead = Lead(Empresa("Sin datos"));
                // "{{ nombreempresa }}" still matches. {{Desconocida}} is removed. "{cliente}" has
                // single braces and is left as it is.
                var plantilla = new PlantillaMensaje { Texto = "Hola {{ nombreempresa }}{{Desconocida}} [{{NombreContacto}}|{{Ciudad}}|{{Campaña}}|{{NombreVendedor}}|{{EmpresaEmail}}] {cliente}" };

                // A null salesperson is accepted, and every missing value becomes an empty string.
                Assert.Equal("Hola Ferretería Sol [||||] {cliente}", _render.Renderizar(plantilla, lead, null));
            }

            [Fact]
            public void PlantillaMensajeService_SoloOfreceWhatsAppActivasDeLaEmpresaYDelProducto()
            {
                int empresaId = Empresa("Servicio");
                int otraEmpresa = Empresa("Otra");
                // Two products of the same company: one is the lead's, the other is used only to
                // exclude its template.
                int productoId = Insertar("INSERT INTO Productos (EmpresaId, Nombre, Estado, Activo, FechaCreacion) VALUES (@empresa, 'Rollos', 'Activo', 1, @ahora)", ("@empresa", empresaId));
                int otroProducto = Insertar("INSERT INTO Productos (EmpresaId, Nombre, Estado, Activo, FechaCreacion) VALUES (@empresa, 'Etiquetas', 'Activo', 1, @ahora)", ("@empresa", empresaId));
                // Named "A general" and "Z producto": by name the general would sort first, so the
                // expected order shows that product templates go first.
                int general = Plantilla(empresaId, null, "A general", "WhatsApp", true, "General {{NombreEmpresa}}");
                int delProducto = Plantilla(empresaId, productoId, "Z producto", "WhatsApp", true, "Producto {{NombreEmpresa}}");
                // Each one is excluded for one reason: another product, the Email channel,
                // inactive, or another company.
                int[] excluidas =
                {
                    Plantilla(empresaId, otroProducto, "Otro producto", "WhatsApp", true, "x"),
                    Plantilla(empresaId, productoId, "Correo", "Email", true, "x"),
                    Plantilla(empresaId, productoId, "Inactiva", "WhatsApp", false, "x"),
                    Plantilla(otraEmpresa, null, "Ajena", "WhatsApp", true, "x")
                };
                var lead = Lead(empresaId);
                lead.ProductoId = productoId;
                lead.WhatsApp = "0981 123456";
                // The context reads the BaseLocal database through App.config's connection. The
                // earlier inserts have already created it.
                var servicio = new PlantillaMensajeService(new CrmDbContext(), _render);

                // Product templates come before general ones; an unknown id falls back to the first.
                Assert.Equal(new[] { delProducto, general }, servicio.ObtenerDisponibles(lead).Select(p => p.PlantillaMensajeId).ToArray());
                // ObtenerValida refuses each excluded id, including a WhatsApp template of another
                // product of the same company.
                Assert.All(excluidas, id => Assert.Null(servicio.ObtenerValida(lead, id)));
                // The other product's template is not valid for this lead, so the model falls back
                // to the first available template. "tareas" becomes "Tareas".
                var modelo = servicio.CrearModelo(lead, null, excluidas[0], "tareas");
                Assert.Equal(delProducto, modelo.PlantillaMensajeId);
                Assert.Equal("Producto Ferretería Sol", modelo.Mensaje);
                Assert.Equal("Tareas", modelo.Origen);
                Assert.True(modelo.NumeroValido);
                Assert.Equal("595981123456", modelo.NumeroNormalizado);
                // Options show the general template with a " · General" suffix. Only the chosen
                // template is Selected.
                Assert.Equal(new[] { "Z producto|True", "A general · General|False" }, Opciones(modelo));

                var elegida = servicio.CrearModelo(lead, null, general, "Otro");
                Assert.Equal("General Ferretería Sol", elegida.Mensaje);
                // "Otro" is not a known origin and becomes "Lead".
                Assert.Equal("Lead", elegida.Origen);
                Assert.Equal(new[] { "Z producto|False", "A general · General|True" }, Opciones(elegida));
                // Each model gets a fresh operation token, even for the same lead.
                Assert.NotEqual(modelo.TokenOperacion, elegida.TokenOperacion);

                // Without any WhatsApp template there is no model.
                Assert.Null(servicio.CrearModelo(Lead(Empresa("Sin plantillas")), null, null, null));
            }

            /// <summary>
            /// An unsaved lead whose Producto and EstadoLead are objects. ProductoId stays unset
            /// unless a test assigns it.
            /// </summary>
            private static Lead Lead(int empresaId)
            {
                return new Lead
                {
                    EmpresaId = empresaId,
                    NombreEmpresa = "Ferretería Sol",
                    Producto = new Producto { Nombre = "Rollos", NombreComercial = "Rollos Talvino", UrlLanding = "https://ejemplo.com/rollos" },
                    EstadoLead = new EstadoLead { Nombre = "Nuevo", Orden = 1 }
                };
            }

            /// <summary>
            /// "Text|Selected" of each option, read by reflection: the tests do not reference
            /// System.Web.Mvc, where SelectListItem lives.
            /// </summary>
            private static string[] Opciones(MensajePlantillaViewModel modelo)
            {
                // Plantillas is read through the property and its items through Text and Selected,
                // without the MVC types.
                var opciones = (System.Collections.IEnumerable)typeof(MensajePlantillaViewModel).GetProperty("Plantillas").GetValue(modelo);
                return opciones.Cast<object>()
                    .Select(o => o.GetType().GetProperty("Text").GetValue(o) + "|" + o.GetType().GetProperty("Selected").GetValue(o))
                    .ToArray();
            }

            /// <summary>
            /// A minimal active company with AI and WhatsApp off and no plan.
            /// </summary>
            private static int Empresa(string nombre)
            {
                return Insertar(
                    "INSERT INTO Empresas (NombreComercial, EstadoSaaS, PermiteAutoservicio, RequiereVerificacion, IAEnabled, WhatsAppEnabled, Activo, FechaCreacion) VALUES (@nombre, 'Activa', 0, 0, 0, 0, 1, @ahora)",
                    ("@nombre", nombre));
            }

            /// <summary>
            /// activa is bound as a bool, so inactive templates can be stored for the exclusion
            /// checks.
            /// </summary>
            private static int Plantilla(int empresaId, int? productoId, string nombre, string canal, bool activa, string texto)
            {
                return Insertar(
                    "INSERT INTO PlantillasMensaje (EmpresaId, ProductoId, Nombre, Canal, Texto, Activo, FechaCreacion) VALUES (@empresa, @producto, @nombre, @canal, @texto, @activa, @ahora)",
                    ("@empresa", empresaId), ("@producto", productoId), ("@nombre", nombre), ("@canal", canal), ("@texto", texto), ("@activa", activa));
            }

            /// <summary>
            /// Delegates to BaseLocal, whose first call builds the shared database from the schema
            /// script.
            /// </summary>
            private static int Insertar(string sql, params (string, object)[] parametros)
            {
                return BaseLocal.Insertar(sql, parametros);
            }
        }
    }
}
