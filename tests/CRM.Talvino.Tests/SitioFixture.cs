/*
 * Starts the web site in a temporary copy, waits until its login page answers, and gives tests two
 * ways in. Navegador drives pages over HTTP with its own cookies and anti-forgery tokens, and each
 * request is wrapped in a Respuesta that holds the status, decoded HTML, path and redirect target.
 * The Sql and SqlEntero methods read and write the same SQLite file directly. Admin performs the
 * seed user's one-time password change exactly once and records it in shared state. Dispose stops
 * the started processes and deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Starts the site as start.sh does (nginx + fastcgi-mono-server4) on free loopback ports,
    /// from a copy of the site root with a fresh database. Shared by every class of the
    /// "Sitio" collection.
    /// </summary>
    public sealed class SitioFixture : IDisposable
    {
        /// <summary>
        /// The seeded admin's password before the forced change; from the first Admin call on,
        /// PasswordNueva is used instead.
        /// </summary>
        public const string PasswordAdmin = "Admin2024!";
        public const string PasswordNueva = "Talvino2025";

        private readonly Process _proceso;
        private readonly string _raiz;

        /// <summary>
        /// Passed to the started site's environment as WHATSAPP_TOKEN.
        /// </summary>
        public const string TokenWhatsApp = "token-prueba-whatsapp";

        public string UrlBase { get; }

        /// <summary>The WhatsApp Cloud API stand-in (stubs/whatsapp_cloud_api.py).</summary>
        public string UrlWhatsApp { get; }

        /// <summary>The AI providers stand-in (stubs/ia_proveedores.py): the "URL base" of an AI integration.</summary>
        public string UrlIA { get; }
        /// <summary>
        /// The site's SQLite file inside the temporary root; Sql opens it while the site is
        /// running.
        /// </summary>
        public string RutaBase { get; }

        public SitioFixture()
        {
            // Five levels up from the test binaries' folder is taken as the repository root, which
            // must hold both CRM.Talvino.Web and start.sh.
            string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            string origen = Path.Combine(repo, "CRM.Talvino.Web");
            // A unique folder per fixture, so separate runs never share files; Dispose deletes it.
            _raiz = Path.Combine(Path.GetTempPath(), "crm-prueba-" + Guid.NewGuid().ToString("N"));
            foreach (string carpeta in new[] { "bin", "Views", "App_Data" })
            {
                CopiarCarpeta(Path.Combine(origen, carpeta), Path.Combine(_raiz, carpeta));
            }

            // The WhatsApp port is kept in a local because it is used twice: in the Web.config URL
            // and in PUERTO_WHATSAPP.
            int puertoWhatsApp = PuertoLibre.Obtener();
            UrlWhatsApp = "http://127.0.0.1:" + puertoWhatsApp + "/";
            UrlIA = "http://127.0.0.1:" + PuertoLibre.Obtener();
            // Web.config is copied with the fixed WhatsApp address replaced by the free port's
            // URL, so the site calls whatever listens there.
            File.WriteAllText(Path.Combine(_raiz, "Web.config"), File.ReadAllText(Path.Combine(origen, "Web.config")).Replace("http://127.0.0.1:9101/", UrlWhatsApp));
            File.Copy(Path.Combine(origen, "Global.asax"), Path.Combine(_raiz, "Global.asax"));
            // The copied database is removed so the site starts from a fresh one. File.Delete does
            // not throw when the file is absent.
            File.Delete(Path.Combine(_raiz, "App_Data", "CRM_Talvino.db"));
            RutaBase = Path.Combine(_raiz, "App_Data", "CRM_Talvino.db");

            int puerto = PuertoLibre.Obtener();
            UrlBase = "http://127.0.0.1:" + puerto + "/";
            // UseShellExecute must be false for EnvironmentVariables to be applied to the started
            // process.
            var inicio = new ProcessStartInfo("bash", Path.Combine(repo, "start.sh")) { UseShellExecute = false };
            inicio.EnvironmentVariables["SITIO"] = _raiz;
            inicio.EnvironmentVariables["PUERTO"] = puerto.ToString();
            inicio.EnvironmentVariables["PUERTO_FCGI"] = PuertoLibre.Obtener().ToString();
            inicio.EnvironmentVariables["SIN_COMPILAR"] = "1";
            inicio.EnvironmentVariables["PUERTO_WHATSAPP"] = puertoWhatsApp.ToString();
            inicio.EnvironmentVariables["PUERTO_IA"] = new Uri(UrlIA).Port.ToString();
            inicio.EnvironmentVariables["WHATSAPP_TOKEN"] = TokenWhatsApp;
            _proceso = Process.Start(inicio);

            // The first request compiles the application and can take a while under Mono.
            using (var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                // Polls the login page every half second until it returns 200. Connection errors
                // surface from .Result as AggregateException and are ignored. The deadline is only
                // checked between requests, so a request started just before three minutes can
                // still run its full 120 seconds.
                var limite = DateTime.UtcNow.AddMinutes(3);
                while (true)
                {
                    try
                    {
                        if (cliente.GetAsync(UrlBase + "Account/Login").Result.StatusCode == HttpStatusCode.OK) break;
                    }
                    catch (AggregateException)
                    {
                    }

                    if (DateTime.UtcNow > limite) throw new InvalidOperationException("El sitio no respondió en " + UrlBase);
                    Thread.Sleep(500);
                }
            }
        }

        public Navegador NuevoNavegador()
        {
            return new Navegador(UrlBase);
        }

        /// <summary>
        /// Signs in as the seeded administrator; the first caller also completes the forced password
        /// change of the seed user.
        /// </summary>
        public Navegador Admin()
        {
            // The lock makes reading and setting _adminCambiado one step, so only the first caller
            // posts the forced change.
            lock (this)
            {
                var navegador = NuevoNavegador();
                // Before the change, the admin signs in with PasswordAdmin and the result is not
                // checked; the forced-change form is then posted in that same cookie session.
                var respuesta = navegador.IniciarSesion("admin", _adminCambiado ? PasswordNueva : PasswordAdmin);
                if (!_adminCambiado)
                {
                    navegador.EnviarFormulario("Account/CambiarPasswordObligatorio", new Dictionary<string, string>
                    {
                        ["PasswordActual"] = PasswordAdmin,
                        ["NuevaPassword"] = PasswordNueva,
                        ["ConfirmarPassword"] = PasswordNueva
                    });
                    _adminCambiado = true;
                }

                return navegador;
            }
        }

        /// <summary>
        /// Becomes true after the first forced change and is read only inside Admin's lock.
        /// </summary>
        private bool _adminCambiado;

        /// <summary>Runs a statement with named parameters against the site's database.</summary>
        public object Sql(string sql, params (string, object)[] parametros)
        {
            // Each call opens its own connection, so every statement stands alone and nothing
            // stays open between calls.
            using (var conexion = new SQLiteConnection("Data Source=" + RutaBase))
            using (var comando = new SQLiteCommand(sql, conexion))
            {
                conexion.Open();
                foreach (var (nombre, valor) in parametros)
                {
                    // A null value is bound as DBNull.Value so the column receives SQL NULL.
                    comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
                }

                // Returns the first column of the first row, or null when the statement yields no
                // rows, as UPDATE and INSERT do.
                return comando.ExecuteScalar();
            }
        }

        public long SqlEntero(string sql, params (string, object)[] parametros)
        {
            // Convert.ToInt64 turns SQLite's boxed integer into long; a null result gives 0.
            return Convert.ToInt64(Sql(sql, parametros));
        }

        public void Dispose()
        {
            try
            {
                // pkill -P sends SIGTERM to the direct children of the bash process that ran
                // start.sh, then bash itself gets up to ten seconds to exit.
                Process.Start("pkill", "-TERM -P " + _proceso.Id)?.WaitForExit();
                _proceso.WaitForExit(10000);
            }
            finally
            {
                // The temporary root is deleted even if stopping the processes throws.
                Directory.Delete(_raiz, true);
            }
        }

        private static void CopiarCarpeta(string origen, string destino)
        {
            // Recursive copy of files, then subfolders. File.Copy throws if a target already
            // exists, which cannot happen in a fresh root.
            Directory.CreateDirectory(destino);
            foreach (string archivo in Directory.GetFiles(origen))
            {
                File.Copy(archivo, Path.Combine(destino, Path.GetFileName(archivo)));
            }

            foreach (string carpeta in Directory.GetDirectories(origen))
            {
                CopiarCarpeta(carpeta, Path.Combine(destino, Path.GetFileName(carpeta)));
            }
        }
    }

    /// <summary>
    /// Binds SitioFixture to the "Sitio" collection, so xUnit creates one site for every class
    /// marked [Collection("Sitio")] and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("Sitio")]
    public class SitioCollection : ICollectionFixture<SitioFixture>
    {
    }

    /// <summary>
    /// A browser session: its own cookies, no automatic redirects, and forms posted with the
    /// anti-forgery token read from the page that holds the form.
    /// </summary>
    public sealed class Navegador
    {
        private readonly HttpClient _cliente;
        private readonly string _urlBase;

        public Navegador(string urlBase)
        {
            _urlBase = urlBase;
            // Each Navegador has its own CookieContainer, which keeps its login apart from other
            // sessions. Redirects are not followed, so tests can read Location through
            // Respuesta.Redireccion.
            _cliente = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            {
                BaseAddress = new Uri(urlBase),
                Timeout = TimeSpan.FromSeconds(120)
            };
        }

        /// <summary>The underlying client, for requests the helpers below do not build (multipart, downloads).</summary>
        public HttpClient Cliente
        {
            get { return _cliente; }
        }

        public Respuesta Get(string ruta)
        {
            // .Result blocks until the answer arrives; a failed request surfaces as
            // AggregateException.
            return new Respuesta(_cliente.GetAsync(ruta).Result);
        }

        /// <summary>Follows redirects from ruta and returns the last answer.</summary>
        public Respuesta Abrir(string ruta)
        {
            var respuesta = Get(ruta);
            // At most five extra requests, so a redirect loop ends by returning the last answer,
            // which may itself still be a redirect.
            for (int i = 0; i < 5 && respuesta.Redireccion != null; i++)
            {
                respuesta = Get(respuesta.Redireccion);
            }

            return respuesta;
        }

        /// <summary>
        /// Posts to accion with the token of the form on pagina (accion itself when not given) and
        /// returns the answer after following redirects.
        /// </summary>
        public Respuesta EnviarFormulario(string accion, IDictionary<string, string> campos, string pagina = null)
        {
            var valores = new List<KeyValuePair<string, string>>(campos);
            // The token comes from a fresh GET of the form page; any cookie that page sets is
            // stored in this session before the POST.
            valores.Add(new KeyValuePair<string, string>("__RequestVerificationToken", Abrir(pagina ?? accion).Token()));
            var respuesta = new Respuesta(_cliente.PostAsync(accion, new FormUrlEncodedContent(valores)).Result);
            // A redirect after the POST is followed, so callers get the final page, such as a
            // board with its confirmation message. A page that re-renders with validation errors
            // is returned as it is.
            return respuesta.Redireccion == null ? respuesta : Abrir(respuesta.Redireccion);
        }

        public Respuesta IniciarSesion(string usuario, string password)
        {
            return EnviarFormulario("Account/Login", new Dictionary<string, string> { ["UserName"] = usuario, ["Password"] = password });
        }
    }

    public sealed class Respuesta
    {
        public Respuesta(HttpResponseMessage mensaje)
        {
            Estado = mensaje.StatusCode;
            // Entities are decoded so tests can search literally for accented text such as
            // "mañana".
            Html = WebUtility.HtmlDecode(mensaje.Content.ReadAsStringAsync().Result);
            // The path that was requested, used in Token's error message.
            Ruta = mensaje.RequestMessage.RequestUri.AbsolutePath;
            // OriginalString keeps a relative Location as sent; Get resolves it against the
            // client's BaseAddress.
            Redireccion = mensaje.Headers.Location?.OriginalString;
        }

        public HttpStatusCode Estado { get; }
        public string Html { get; }
        public string Ruta { get; }
        public string Redireccion { get; }

        public string Token()
        {
            // Matches only when the attributes appear in this order (name, type, value) with
            // double quotes.
            var coincidencia = Regex.Match(Html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            if (!coincidencia.Success) throw new InvalidOperationException("La página " + Ruta + " no tiene formulario con token.");
            return coincidencia.Groups[1].Value;
        }
    }
}
