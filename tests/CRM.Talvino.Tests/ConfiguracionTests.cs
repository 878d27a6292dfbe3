/*
 * Tests company configuration both through the running site, with signed-in Navegador instances,
 * and in process against SecretEncryptionService, EmpresaIntegracionService and FabricaServicioIA.
 * Each site test creates its own company with EmpresaConIntegraciones and a user with Usuario,
 * posts forms, then checks page HTML and rows read back through _sitio.Sql. WhatsApp and AI
 * requests go to the endpoints at _sitio.UrlWhatsApp and _sitio.UrlIA, and the _recibidos path of
 * each returns what it received. The encryption test creates a second AppDomain with its own
 * configuration file so it can decrypt under another master key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Services;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Company configuration through the running site and the WhatsApp/AI stand-ins: overview, general
    /// parameters, WhatsApp and AI integrations, the WhatsApp test page and the retired AI screen; then
    /// the secret encryption, the resolution of the active integration and the AI adapters.
    /// </summary>
    [Collection("Sitio")]
    public class ConfiguracionTests
    {
        private readonly SitioFixture _sitio;

        /// <summary>
        /// xUnit supplies the collection's shared SitioFixture, so each test creates its own
        /// company and users to stay independent of the others.
        /// </summary>
        public ConfiguracionTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void Resumen_MuestraParametrosYEstadoDeCadaIntegracion()
        {
            int empresa = EmpresaConIntegraciones();
            // Inserts a UrlBase parameter, an inactive WhatsApp integration and an active Gemini
            // integration that has no parameters, so the overview has one of each status to show.
            _sitio.Sql(
                "INSERT INTO EmpresaParametros (EmpresaId, Grupo, Clave, TipoDato, ValorTexto, EsSecreto, Activo, FechaCreacion) VALUES (@e, 'General', 'UrlBase', 'Url', @url, 0, 1, @ahora); " +
                "INSERT INTO EmpresaIntegraciones (EmpresaId, TipoIntegracion, Nombre, Entorno, Activa, EsPrincipal, FechaCreacion) VALUES " +
                "(@e, 'WhatsAppCloudApi', 'WhatsApp Cloud API', 'Produccion', 0, 1, @ahora), (@e, 'Gemini', 'Gemini', 'Produccion', 1, 1, @ahora);",
                ("@e", empresa), ("@url", "https://resumen.ejemplo.com"), ("@ahora", DateTime.Now));

            var pagina = Usuario(empresa).Abrir("EmpresaConfiguracion");

            Assert.Contains("<td>https://resumen.ejemplo.com</td>", pagina.Html);
            // Singleline lets .*? cross table cells and lines; the lazy match stops at the first
            // Inactiva after the type cell, followed by Sin probar because no test has run.
            Assert.Matches(new Regex("<td>WhatsAppCloudApi</td>.*?<td>Inactiva</td>\\s*<td>\\s*Sin probar", RegexOptions.Singleline), pagina.Html);
            // Active but without an API key.
            Assert.Matches(new Regex("<td>Gemini</td>.*?<td>Incompleta</td>", RegexOptions.Singleline), pagina.Html);
        }

        [Fact]
        public void General_RechazaUrlInvalida_YGuardaLosParametros()
        {
            int empresa = EmpresaConIntegraciones();
            var navegador = Usuario(empresa);

            // A URL without a scheme fails validation, and nothing is saved, not even the valid
            // EmailSoporte, as the row count of zero shows.
            var rechazo = navegador.EnviarFormulario("EmpresaConfiguracion/General", new Dictionary<string, string> { ["UrlBase"] = "sin-esquema.com", ["EmailSoporte"] = "ayuda@ejemplo.com" });
            Assert.Contains("<span class=\"field-validation-error\">", rechazo.Html);
            Assert.Equal(0, _sitio.SqlEntero("SELECT COUNT(*) FROM EmpresaParametros WHERE EmpresaId = @e", ("@e", empresa)));

            var listo = navegador.EnviarFormulario("EmpresaConfiguracion/General", new Dictionary<string, string> { ["UrlBase"] = "https://ventas.ejemplo.com", ["EmailSoporte"] = "ayuda@ejemplo.com" });
            Assert.Contains("Parámetros guardados correctamente.", listo.Html);
            // After a successful save, the stored value is shown back in the form.
            Assert.Contains("value=\"https://ventas.ejemplo.com\"", listo.Html);
            // The Talvino landing fields belong to company 1 only.
            Assert.DoesNotContain("UrlLandingSigmun", listo.Html);
            // EmailSoporte is stored as plain text in ValorTexto.
            Assert.Equal("ayuda@ejemplo.com", _sitio.Sql("SELECT ValorTexto FROM EmpresaParametros WHERE EmpresaId = @e AND Clave = 'EmailSoporte'", ("@e", empresa)));
        }

        [Fact]
        public void WhatsApp_SecretosCifradosYEnmascarados_SoloConPermisoDeSecretos()
        {
            int empresa = EmpresaConIntegraciones();
            // A GUID-based token makes the contains and does-not-contain checks specific to this
            // run.
            string token = "token-" + Guid.NewGuid().ToString("N");
            var pagina = GuardarWhatsApp(Usuario(empresa), token, "595981000001");

            Assert.Contains("Integración WhatsApp guardada correctamente.", pagina.Html);
            // The page shows eight bullets followed by the token's last four characters, and the
            // full token must appear nowhere in it.
            Assert.Contains("••••••••" + token.Substring(token.Length - 4), pagina.Html);
            Assert.DoesNotContain(token, pagina.Html);
            // ValorCifrado holds the stored form: it differs from the token, yet a new
            // SecretEncryptionService instance decrypts it back.
            string cifrado = (string)_sitio.Sql(ParametroWhatsApp("ValorCifrado"), ("@e", empresa), ("@clave", "AccessToken"));
            Assert.NotEqual(token, cifrado);
            Assert.Equal(token, new SecretEncryptionService().Descifrar(cifrado));

            // A role with Editar but without Secretos sees no secret fields and cannot send one.
            string rol = Unico("SinSecretos");
            // A role with only EmpresaIntegraciones.Ver and .Editar; the cross join of Roles and
            // Permisos inserts one RolesPermisos row for each matching code.
            _sitio.Sql(
                "INSERT INTO Roles (Nombre, Activo, FechaCreacion) VALUES (@rol, 1, @ahora); " +
                "INSERT INTO RolesPermisos (RolId, PermisoId, Activo, FechaCreacion) SELECT r.RolId, p.PermisoId, 1, @ahora FROM Roles r, Permisos p WHERE r.Nombre = @rol AND p.Codigo IN (@ver, @editar);",
                ("@rol", rol), ("@ver", "EmpresaIntegraciones.Ver"), ("@editar", "EmpresaIntegraciones.Editar"), ("@ahora", DateTime.Now));
            var editor = Usuario(empresa, rol);
            // Without the secrets permission, the form does not render the token field at all.
            Assert.DoesNotContain("AccessTokenNuevo", editor.Abrir("EmpresaConfiguracion/WhatsApp").Html);
            Assert.Contains("No tiene permiso para modificar secretos.", GuardarWhatsApp(editor, "otro-token", "595981000001").Html);
            // The same role may still save non-secret fields as long as no token is posted.
            Assert.Contains("Integración WhatsApp guardada correctamente.", GuardarWhatsApp(editor, null, "595981000002").Html);
            // The encrypted token is unchanged while NumeroPrueba took the new value, so a save
            // without a token keeps the stored secret.
            Assert.Equal(cifrado, _sitio.Sql(ParametroWhatsApp("ValorCifrado"), ("@e", empresa), ("@clave", "AccessToken")));
            Assert.Equal("595981000002", _sitio.Sql(ParametroWhatsApp("ValorTexto"), ("@e", empresa), ("@clave", "NumeroPrueba")));
        }

        [Fact]
        public void ProbarWhatsApp_LlegaAlNumeroDePrueba_YTokenErroneoExplicaElCodigo190()
        {
            int empresa = EmpresaConIntegraciones();
            var navegador = Usuario(empresa);
            string numero = NumeroUnico();
            GuardarWhatsApp(navegador, SitioFixture.TokenWhatsApp, numero);

            // An empty form is posted; the destination is the NumeroPrueba saved just before.
            var aceptado = navegador.EnviarFormulario("EmpresaConfiguracion/ProbarWhatsApp", new Dictionary<string, string>(), "EmpresaConfiguracion/WhatsApp");
            Assert.Contains("Meta aceptó el mensaje de prueba.", aceptado.Html);
            Assert.Contains("\"to\": \"" + numero + "\"", Recibidos(_sitio.UrlWhatsApp));

            // Saving again with a wrong token replaces the stored token for the next test send.
            GuardarWhatsApp(navegador, "token-equivocado", numero);
            var rechazado = navegador.EnviarFormulario("EmpresaConfiguracion/ProbarWhatsApp", new Dictionary<string, string>(), "EmpresaConfiguracion/WhatsApp");
            Assert.Contains("Meta rechazó el AccessToken (OAuth, código 190).", rechazado.Html);
            // After the rejected test, UltimaPruebaExitosa reads 0 even though the test before it
            // succeeded.
            Assert.Equal(0, _sitio.SqlEntero("SELECT UltimaPruebaExitosa FROM EmpresaIntegraciones WHERE EmpresaId = @e", ("@e", empresa)));
        }

        /// <summary>
        /// The copied Web.config of the shared fixture has no legacy WhatsAppCloudApi:AccessToken /
        /// AppSecret keys, so only the "nothing to migrate" answer and the gates are checked here.
        /// </summary>
        [Fact]
        public void MigrarSecretos_SinClavesHeredadasAvisa_YSoloSuperAdministradorEnLaEmpresaUno()
        {
            var admin = _sitio.Admin();
            var sinClaves = admin.EnviarFormulario("EmpresaConfiguracion/MigrarSecretosWhatsApp", new Dictionary<string, string>(), "EmpresaConfiguracion/WhatsApp");
            // With no legacy keys to migrate, the superadministrator only receives a notice.
            Assert.Contains("Web.config no contiene secretos heredados para migrar.", sinClaves.Html);

            int empresa = EmpresaConIntegraciones();
            var administrador = Usuario(empresa);
            // A company's own Administrador is redirected to AccesoDenegado.
            Assert.Equal("/Account/AccesoDenegado", administrador.EnviarFormulario("EmpresaConfiguracion/MigrarSecretosWhatsApp", new Dictionary<string, string>(), "EmpresaConfiguracion/WhatsApp").Ruta);

            admin.EnviarFormulario("Tenant/Cambiar", new Dictionary<string, string> { ["empresaId"] = empresa.ToString() }, "EmpresaConfiguracion");
            // Once the admin's current company is switched through Tenant/Cambiar, the same post
            // answers 403, so the action also depends on the current company, as the test name
            // states.
            Assert.Equal(HttpStatusCode.Forbidden, admin.EnviarFormulario("EmpresaConfiguracion/MigrarSecretosWhatsApp", new Dictionary<string, string>(), "EmpresaConfiguracion/WhatsApp").Estado);
        }

        [Fact]
        public void IA_ConfigurarYProbar_ElSustitutoRespondeYQuedaRegistrado()
        {
            int empresa = EmpresaConIntegraciones();
            var navegador = Usuario(empresa);
            string modelo = Unico("gemini-prueba-");

            // Temperatura is posted with a comma decimal separator; the form shows 0,5 back, while
            // the stored parameter below reads 0.5.
            var guardado = navegador.EnviarFormulario("EmpresaConfiguracion/IA", new Dictionary<string, string>
            {
                ["Activa"] = "true", ["Proveedor"] = "Gemini", ["Modelo"] = modelo, ["BaseUrl"] = _sitio.UrlIA,
                ["MaxSolicitudesDiarias"] = "40", ["Temperatura"] = "0,5", ["Timeout"] = "15", ["ApiKeyNueva"] = "clave-gemini-4321"
            });
            Assert.Contains("Integración IA guardada correctamente.", guardado.Html);
            // The API key is masked as eight bullets followed by its last four characters.
            Assert.Contains("••••••••4321", guardado.Html);
            Assert.Contains("name=\"Temperatura\" type=\"text\" value=\"0,5\"", guardado.Html);

            // ProbarIA posts an empty form and uses the saved settings; the unique modelo appears
            // in the request path, which ties the logged call to this test.
            var probado = navegador.EnviarFormulario("EmpresaConfiguracion/ProbarIA", new Dictionary<string, string>(), "EmpresaConfiguracion/IA");
            Assert.Contains("Conexión exitosa con Google Gemini.", probado.Html);
            Assert.Contains("/v1beta/models/" + modelo + ":generateContent", Recibidos(_sitio.UrlIA + "/"));
            // The message is read only from a Gemini row of this company marked successful, so a
            // failed test would return no row.
            Assert.Equal("Conexión exitosa con Google Gemini.", _sitio.Sql("SELECT MensajeUltimaPrueba FROM EmpresaIntegraciones WHERE EmpresaId = @e AND TipoIntegracion = 'Gemini' AND UltimaPruebaExitosa = 1", ("@e", empresa)));
            Assert.Equal("0.5", _sitio.Sql("SELECT p.ValorTexto FROM EmpresaIntegracionParametros p JOIN EmpresaIntegraciones i ON i.EmpresaIntegracionId = p.EmpresaIntegracionId WHERE i.EmpresaId = @e AND p.Clave = 'Temperatura'", ("@e", empresa)));
        }

        [Fact]
        public void PaginaDePruebaWhatsApp_EnviaTextoLibreYMuestraLaRespuesta_YRechazaLargoInvalido()
        {
            int empresa = EmpresaConIntegraciones();
            var navegador = Usuario(empresa);
            GuardarWhatsApp(navegador, SitioFixture.TokenWhatsApp, "595981000003");
            string numero = NumeroUnico();
            string texto = Unico("Texto libre ");

            var enviado = navegador.EnviarFormulario("WhatsAppTest", new Dictionary<string, string> { ["To"] = "+" + numero, ["Message"] = texto });
            // The raw JSON reply is shown inside a pre block; its contacts input is the digits
            // without the '+' that was posted.
            Assert.Matches("<pre>\\{\"messaging_product\": \"whatsapp\", \"contacts\": \\[\\{\"input\": \"" + numero + "\".*\"wamid\\.", enviado.Html);
            Assert.Contains("\"body\": \"" + texto + "\"", Recibidos(_sitio.UrlWhatsApp));

            // "12345" has five digits, below the minimum of eight, so the page shows the
            // validation message.
            var corto = navegador.EnviarFormulario("WhatsAppTest", new Dictionary<string, string> { ["To"] = "12345", ["Message"] = texto });
            Assert.Contains("El número destino debe incluir código de país y contener entre 8 y 15 dígitos.", corto.Html);
        }

        [Fact]
        public void ConfiguracionIAHeredada_LlevaALaIADeLaEmpresaConSuMensaje()
        {
            var admin = _sitio.Admin();
            // The retired ConfiguracionIA page redirects to the company's AI page.
            Assert.Equal("/EmpresaConfiguracion/IA", admin.Abrir("ConfiguracionIA").Ruta);

            // Posting to the retired save action also lands on the company's AI page, which shows
            // the replacement notice.
            var guardar = admin.EnviarFormulario("ConfiguracionIA/Guardar", new Dictionary<string, string> { ["Proveedor"] = "OpenAI", ["Modelo"] = "gpt" }, "EmpresaConfiguracion/IA");
            Assert.Equal("/EmpresaConfiguracion/IA", guardar.Ruta);
            Assert.Contains("La configuración IA heredada fue reemplazada por Integraciones de empresa.", guardar.Html);
        }

        [Fact]
        public void Cifrado_IdaYVuelta_ByteAlteradoYOtraClaveMaestra()
        {
            var cifrado = new SecretEncryptionService();
            string valor = cifrado.Cifrar("secreto-de-prueba");
            Assert.Equal("secreto-de-prueba", cifrado.Descifrar(valor));
            // Two encryptions of the same text differ, so each call produces a distinct ciphertext
            // that still decrypts.
            Assert.NotEqual(valor, cifrado.Cifrar("secreto-de-prueba"));

            byte[] bytes = Convert.FromBase64String(valor);
            // Flipping one bit in the decoded payload must make decryption throw
            // CryptographicException instead of returning altered text.
            bytes[20] ^= 1;
            Assert.Throws<CryptographicException>(() => cifrado.Descifrar(Convert.ToBase64String(bytes)));

            // The master key is read from the configuration, so another key needs another AppDomain.
            string config = Path.GetTempFileName();
            // The temporary configuration file gives App:MasterEncryptionKey a different value,
            // which only the new domain reads.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"App:MasterEncryptionKey\" value=\"otra-clave-maestra-de-al-menos-32-caracteres\" /></appSettings></configuration>");
            // ApplicationBase is the current base directory, so the new domain can load the test
            // and service assemblies.
            var dominio = AppDomain.CreateDomain("OtraClave", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // AppDomain data carries values across the boundary: the ciphertext goes in as
                // "valor" and the outcome comes back as "resultado".
                dominio.SetData("valor", valor);
                dominio.DoCallBack(DescifrarEnDominio);
                // Decrypting under the other key must fail, and the failure is reported back as
                // the exception's type name.
                Assert.Equal(typeof(CryptographicException).FullName, dominio.GetData("resultado"));
            }
            finally
            {
                // The finally block unloads the domain and deletes the temporary file even when an
                // assertion fails.
                AppDomain.Unload(dominio);
                File.Delete(config);
            }
        }

        [Fact]
        public void Integraciones_ResuelveLaActivaPrincipalYRespetaElPlan()
        {
            // In process, on the tests' own database (BaseLocal): a company whose plan includes both.
            int empresa = BaseLocal.CrearEmpresaConPlan(Unico("Integraciones "), ia: true);
            using (var db = new CrmDbContext())
            {
                var servicio = new EmpresaIntegracionService(db, new SecretEncryptionService());
                // Each call saves one integration with one parameter; only ApiKey is marked
                // secret.
                EmpresaIntegracion Crear(string tipo, bool activa, bool principal, string clave, string valor)
                {
                    var integracion = new EmpresaIntegracion { EmpresaId = empresa, TipoIntegracion = tipo, Nombre = tipo, Activa = activa, EsPrincipal = principal, FechaCreacion = DateTime.Now };
                    servicio.GuardarParametro(integracion, clave, "Texto", valor, clave == "ApiKey", null, null, false);
                    db.EmpresaIntegraciones.Add(integracion);
                    db.SaveChanges();
                    return integracion;
                }

                Crear("WhatsAppCloudApi", true, false, "PhoneNumberId", "111");
                // Of the three WhatsApp integrations, 222 is returned because it is both active
                // and principal; the principal 333 is ignored because it is inactive.
                var principal = Crear("WhatsAppCloudApi", true, true, "PhoneNumberId", "222");
                Crear("WhatsAppCloudApi", false, true, "PhoneNumberId", "333");
                Assert.Equal("222", servicio.ObtenerWhatsApp(empresa).PhoneNumberId);
                // Once the principal is deactivated, the active non-principal 111 is used instead.
                principal.Activa = false;
                db.SaveChanges();
                Assert.Equal("111", servicio.ObtenerWhatsApp(empresa).PhoneNumberId);
                Assert.True(servicio.ObtenerWhatsApp(empresa).Enabled);

                Crear("OpenAI", true, false, "ApiKey", "clave-openai");
                var gemini = Crear("Gemini", true, true, "ApiKey", "clave-gemini");
                // Among the AI integrations, the active principal Gemini wins; its key is returned
                // decrypted, and TimeoutSegundos is 30 because no Timeout parameter was saved.
                var ia = servicio.ObtenerIA(empresa);
                Assert.Equal("Gemini", ia.Configuracion.Proveedor);
                Assert.Equal("clave-gemini", ia.ApiKey);
                Assert.Equal(30, ia.Configuracion.TimeoutSegundos);

                // Without the company flags the plan blocks both, unless PlanOverride is saved.
                db.Empresas.Find(empresa).WhatsAppEnabled = false;
                db.Empresas.Find(empresa).IAEnabled = false;
                db.SaveChanges();
                Assert.False(servicio.ObtenerWhatsApp(empresa).Enabled);
                // When blocked, ObtenerIA returns null, while ObtenerWhatsApp still returns a
                // configuration with Enabled false.
                Assert.Null(servicio.ObtenerIA(empresa));
                // PlanOverride is saved only on the Gemini integration, which lifts the block for
                // AI alone.
                servicio.GuardarParametro(gemini, "PlanOverride", "Booleano", "True", false, null, null, false);
                db.SaveChanges();
                Assert.Equal("clave-gemini", servicio.ObtenerIA(empresa).ApiKey);
            }
        }

        [Theory]
        [InlineData("OpenAI", "/v1/chat/completions")]
        [InlineData("Gemini", "/v1beta/models/{0}:generateContent")]
        [InlineData("Anthropic", "/v1/messages")]
        [InlineData("OpenAICompatible", "/chat/completions")]
        public async Task Adaptadores_PeticionYRespuestaContraElSustituto(string proveedor, string ruta)
        {
            // A model name unique to this run lets the log entries below be filtered down to this
            // case.
            string modelo = Unico("modelo-" + proveedor.ToLowerInvariant() + "-");
            var servicio = FabricaServicioIA.Crear(new ConfiguracionIA
            {
                Proveedor = proveedor, Modelo = modelo, EndpointApi = _sitio.UrlIA, TimeoutSegundos = 20,
                TipoAutenticacion = CatalogoProveedoresIA.AutenticacionPredeterminada(proveedor), NombreHeaderApiKey = "api-key"
            }, "clave-" + proveedor);

            // Two requests reach the provider, the connection test and the analysis, which is why
            // exactly two log entries are expected.
            Assert.True((await servicio.ProbarConexionAsync()).Exito);
            var analisis = await servicio.AnalizarLeadAsync(
                "Empresa: Ferretería Sol\nRubro: Ferretería\nCiudad: Luque\nEstado: Interesado\nProducto: Sigmun\nFecha actual: 2030-05-10 09:00\nActividades recientes:\n- 2030-05-09 | Llamada | Pidió precio");
            Assert.True(analisis.Exito, analisis.Mensaje);
            // Every provider case expects the same summary, priority and date, so each adapter
            // must map its own reply format onto the same result fields.
            Assert.StartsWith("Ferretería Sol (Ferretería, Luque) en estado Interesado", analisis.Resumen);
            Assert.Equal("A", analisis.PrioridadSugerida);
            Assert.Equal(new DateTime(2030, 5, 11, 10, 0, 0), analisis.FechaProximaAccion);
            Assert.True(analisis.TokensEntrada > 0);

            // Entries are filtered by path, with {0} in the Gemini path replaced by the model,
            // and, for every provider except Gemini, by the model field of the request body.
            var recibidas = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(Recibidos(_sitio.UrlIA + "/"))
                .Where(r => (string)r["ruta"] == string.Format(ruta, modelo)
                    && (proveedor == "Gemini" || (string)((Dictionary<string, object>)r["peticion"])["model"] == modelo))
                .ToList();
            Assert.Equal(2, recibidas.Count);
            // Every matching request carried the API key, according to the log's clave_presente
            // flag.
            Assert.All(recibidas, r => Assert.True((bool)r["clave_presente"]));
        }

        /// <summary>
        /// Runs inside the other domain through DoCallBack; as a static method with no captured
        /// state it can cross the boundary, and it reports either the decrypted text or the
        /// exception's type name as a string.
        /// </summary>
        private static void DescifrarEnDominio()
        {
            var dominio = AppDomain.CurrentDomain;
            try
            {
                dominio.SetData("resultado", new SecretEncryptionService().Descifrar((string)dominio.GetData("valor")));
            }
            catch (Exception ex)
            {
                dominio.SetData("resultado", ex.GetType().FullName);
            }
        }

        /// <summary>A company on a new plan that includes WhatsApp and AI, with both switched on.</summary>
        private int EmpresaConIntegraciones()
        {
            // Uses the same plan setup with ia: true, so both WhatsApp and AI are allowed for the
            // company.
            return _sitio.DarPlanConWhatsApp(_sitio.CrearEmpresa(Unico("Configuracion ")), ia: true);
        }

        /// <summary>
        /// Creates a uniquely named user with the given role in the company and returns a browser
        /// already signed in as that user.
        /// </summary>
        private Navegador Usuario(int empresa, string rol = "Administrador")
        {
            string nombre = Unico("conf");
            _sitio.CrearUsuario(nombre, "Clave1234", rol, empresa);
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(nombre, "Clave1234");
            return navegador;
        }

        /// <summary>
        /// Returns the response without asserting success, so refusal cases can be checked; a null
        /// token leaves out AccessTokenNuevo, which keeps any stored token.
        /// </summary>
        private static Respuesta GuardarWhatsApp(Navegador navegador, string token, string numeroPrueba)
        {
            var campos = new Dictionary<string, string>
            {
                ["Activa"] = "true", ["ApiVersion"] = "v25.0", ["PhoneNumberId"] = "1029384756", ["NumeroPrueba"] = numeroPrueba
            };
            if (token != null) campos["AccessTokenNuevo"] = token;
            return navegador.EnviarFormulario("EmpresaConfiguracion/WhatsApp", campos);
        }

        private static string ParametroWhatsApp(string columna)
        {
            // The column name is concatenated into the query, while company and key are bound as
            // @e and @clave.
            return "SELECT p." + columna + " FROM EmpresaIntegracionParametros p JOIN EmpresaIntegraciones i ON i.EmpresaIntegracionId = p.EmpresaIntegracionId " +
                   "WHERE i.EmpresaId = @e AND i.TipoIntegracion = 'WhatsAppCloudApi' AND p.Clave = @clave";
        }

        private static string Recibidos(string urlSustituto)
        {
            using (var cliente = new HttpClient())
            {
                return cliente.GetStringAsync(urlSustituto + "_recibidos").Result;
            }
        }

        private static string NumeroUnico()
        {
            // 5959 followed by eight random digits gives a 12-digit number, inside the range of 8
            // to 15 digits.
            return "5959" + new Random().Next(10000000, 99999999);
        }

    }
}
