/*
 * Defines the result shapes of the AI services, a catalogue of the accepted provider names with
 * their defaults, and a factory that turns a stored ConfiguracionIA into an IServicioIA. Crear
 * checks, in this order, the configuration, the provider, the key and, for the OpenAI-compatible
 * option, the endpoint. When any step fails it returns ServicioManualIA carrying the reason, so
 * callers get a service object rather than null. TieneCredencial applies the same key and endpoint
 * rules as a yes/no answer without building a service. Provider and authentication names are
 * compared without regard to letter case throughout.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CRM.Talvino.Core.Models;

namespace CRM.Talvino.Web.Services
{
    public class ResultadoServicioIA
    {
        public bool Exito { get; set; }
        public string Estado { get; set; }
        public string Mensaje { get; set; }
        public int DuracionMs { get; set; }
    }

    public class ResultadoAnalisisLeadIA : ResultadoServicioIA
    {
        public string Resumen { get; set; }
        public string PrioridadSugerida { get; set; }
        public string ProximaAccion { get; set; }
        public DateTime? FechaProximaAccion { get; set; }
        public string MensajeWhatsApp { get; set; }
        public string Explicacion { get; set; }
        public int Confianza { get; set; }
        public int? TokensEntrada { get; set; }
        public int? TokensSalida { get; set; }
    }

    /// <summary>
    /// Serves as the fallback service. Both methods complete at once with Exito false, Estado
    /// "Manual", DuracionMs 0 and the reason given at construction as Mensaje; the analysis fields
    /// stay at their defaults.
    /// </summary>
    public sealed class ServicioManualIA : IServicioIA
    {
        private readonly string _motivo;
        public ServicioManualIA(string motivo) { _motivo = motivo; }

        public Task<ResultadoServicioIA> ProbarConexionAsync()
        {
            return Task.FromResult(new ResultadoServicioIA { Exito = false, Estado = "Manual", Mensaje = _motivo, DuracionMs = 0 });
        }

        public Task<ResultadoAnalisisLeadIA> AnalizarLeadAsync(string contexto)
        {
            return Task.FromResult(new ResultadoAnalisisLeadIA { Exito = false, Estado = "Manual", Mensaje = _motivo, DuracionMs = 0 });
        }
    }

    /// <summary>
    /// Each lookup helper falls through to the OpenAI value for any name it does not recognise,
    /// including null. Pass a name already checked by EsProveedorValido when that difference
    /// matters.
    /// </summary>
    public static class CatalogoProveedoresIA
    {
        public const string OpenAI = "OpenAI";
        public const string Anthropic = "Anthropic";
        public const string Gemini = "Gemini";
        public const string OpenAICompatible = "OpenAICompatible";

        public const string AutenticacionBearer = "Bearer";
        public const string AutenticacionEncabezado = "Encabezado";
        public const string AutenticacionNinguna = "Ninguna";

        public static readonly string[] Proveedores =
        {
            OpenAI,
            Anthropic,
            Gemini,
            OpenAICompatible
        };

        public static readonly string[] TiposAutenticacion =
        {
            AutenticacionBearer,
            AutenticacionEncabezado,
            AutenticacionNinguna
        };

        /// <summary>
        /// The case-insensitive Contains accepts "openai" or "GEMINI" but not a name with
        /// surrounding spaces, which is why Crear trims before calling it.
        /// </summary>
        public static bool EsProveedorValido(string proveedor)
        {
            return Proveedores.Contains(proveedor, StringComparer.OrdinalIgnoreCase);
        }

        public static bool EsAutenticacionValida(string tipo)
        {
            return TiposAutenticacion.Contains(tipo, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any name not matched here, including unknown ones, is shown as "OpenAI".
        /// </summary>
        public static string NombreVisible(string proveedor)
        {
            if (string.Equals(proveedor, Anthropic, StringComparison.OrdinalIgnoreCase))
                return "Anthropic Claude";
            if (string.Equals(proveedor, Gemini, StringComparison.OrdinalIgnoreCase))
                return "Google Gemini";
            if (string.Equals(proveedor, OpenAICompatible, StringComparison.OrdinalIgnoreCase))
                return "API compatible con OpenAI";

            return OpenAI;
        }

        /// <summary>
        /// The compatible option has no default and returns an empty string rather than a model
        /// name.
        /// </summary>
        public static string ModeloPredeterminado(string proveedor)
        {
            if (string.Equals(proveedor, Anthropic, StringComparison.OrdinalIgnoreCase))
                return "claude-sonnet-4-6";
            if (string.Equals(proveedor, Gemini, StringComparison.OrdinalIgnoreCase))
                return "gemini-2.5-flash";
            if (string.Equals(proveedor, OpenAICompatible, StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            return "gpt-5.4-mini";
        }

        public static string VariableEntornoPredeterminada(string proveedor)
        {
            if (string.Equals(proveedor, Anthropic, StringComparison.OrdinalIgnoreCase))
                return "ANTHROPIC_API_KEY";
            if (string.Equals(proveedor, Gemini, StringComparison.OrdinalIgnoreCase))
                return "GEMINI_API_KEY";
            if (string.Equals(proveedor, OpenAICompatible, StringComparison.OrdinalIgnoreCase))
                return "AI_API_KEY";

            return "OPENAI_API_KEY";
        }

        /// <summary>
        /// Only OpenAI defaults to Bearer. Every other name, including unknown ones, defaults to a
        /// named header.
        /// </summary>
        public static string AutenticacionPredeterminada(string proveedor)
        {
            if (string.Equals(proveedor, OpenAI, StringComparison.OrdinalIgnoreCase))
                return AutenticacionBearer;

            return AutenticacionEncabezado;
        }

        /// <summary>
        /// Returns null for OpenAI and for the compatible option, which have no fixed header name
        /// here.
        /// </summary>
        public static string HeaderPredeterminado(string proveedor)
        {
            if (string.Equals(proveedor, Anthropic, StringComparison.OrdinalIgnoreCase))
                return "x-api-key";
            if (string.Equals(proveedor, Gemini, StringComparison.OrdinalIgnoreCase))
                return "x-goog-api-key";

            return null;
        }
    }

    public static class FabricaServicioIA
    {
        /// <summary>
        /// Delegates, using the key returned by ProtectorClaveIA.Resolver for this configuration.
        /// </summary>
        public static IServicioIA Crear(ConfiguracionIA configuracion)
        {
            return Crear(configuracion, ProtectorClaveIA.Resolver(configuracion));
        }

        public static IServicioIA Crear(ConfiguracionIA configuracion, string clave)
        {
            if (configuracion == null) return new ServicioManualIA("No existe una configuración de IA. Continúe de forma manual.");
            // A blank provider defaults to OpenAI. Otherwise the name is trimmed, and that trimmed
            // value is used for validation and for every comparison below.
            var proveedor = string.IsNullOrWhiteSpace(configuracion.Proveedor)
                ? CatalogoProveedoresIA.OpenAI
                : configuracion.Proveedor.Trim();

            if (!CatalogoProveedoresIA.EsProveedorValido(proveedor))
                return new ServicioManualIA("El proveedor de IA configurado no es compatible.");

            // Only the compatible option with TipoAutenticacion "Ninguna" may go on without a key.
            // Any other combination with a blank key falls back to the manual service, naming the
            // provider.
            var autenticacionLocalSinClave =
                string.Equals(proveedor, CatalogoProveedoresIA.OpenAICompatible, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(configuracion.TipoAutenticacion, CatalogoProveedoresIA.AutenticacionNinguna, StringComparison.OrdinalIgnoreCase);

            if (!autenticacionLocalSinClave && string.IsNullOrWhiteSpace(clave))
                return new ServicioManualIA("No hay una clave API disponible para " + CatalogoProveedoresIA.NombreVisible(proveedor) + ". Continúe de forma manual.");

            // The Anthropic, Gemini and OpenAI services receive EndpointApi unchanged; only the
            // compatible branch parses and checks it.
            if (string.Equals(proveedor, CatalogoProveedoresIA.Anthropic, StringComparison.OrdinalIgnoreCase))
                return new ServicioAnthropicIA(clave, configuracion.Modelo, configuracion.TimeoutSegundos, configuracion.EndpointApi);

            if (string.Equals(proveedor, CatalogoProveedoresIA.Gemini, StringComparison.OrdinalIgnoreCase))
                return new ServicioGeminiIA(clave, configuracion.Modelo, configuracion.TimeoutSegundos, configuracion.EndpointApi);

            if (string.Equals(proveedor, CatalogoProveedoresIA.OpenAICompatible, StringComparison.OrdinalIgnoreCase))
            {
                var endpointValidado = Uri.TryCreate(configuracion.EndpointApi, UriKind.Absolute, out var endpoint);
                if (!endpointValidado)
                    return new ServicioManualIA("El endpoint de la API compatible no es válido.");

                // An accepted endpoint is an absolute HTTPS URL, or plain HTTP only on a loopback
                // host, with no user name or password in the URL. An HTTP address on any other
                // host, or any URL that carries credentials, falls back to manual.
                var endpointSeguro =
                    (endpoint.Scheme == Uri.UriSchemeHttps ||
                     (endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback)) &&
                    string.IsNullOrEmpty(endpoint.UserInfo);

                if (!endpointSeguro)
                    return new ServicioManualIA("El endpoint configurado no cumple las reglas de seguridad del CRM.");

                // The chat path is added here, so the service receives a full chat-completions URL
                // rather than the configured base.
                return new ServicioOpenAICompatibleIA(
                    clave,
                    configuracion.Modelo,
                    configuracion.TimeoutSegundos,
                    ConstruirEndpointChat(endpoint),
                    configuracion.TipoAutenticacion,
                    configuracion.NombreHeaderApiKey);
            }

            // The only valid provider left at this point is OpenAI, since the other three names
            // have each returned above.
            return new ServicioOpenAI(clave, configuracion.Modelo, configuracion.TimeoutSegundos, configuracion.EndpointApi);
        }

        public static bool TieneCredencial(ConfiguracionIA configuracion)
        {
            return TieneCredencial(configuracion, ProtectorClaveIA.Resolver(configuracion));
        }

        public static bool TieneCredencial(ConfiguracionIA configuracion, string clave)
        {
            if (configuracion == null) return false;

            // Unlike Crear, a blank provider is not defaulted here, so it simply falls through to
            // the key check; like Crear, the provider is compared trimmed.
            if (string.Equals(configuracion.Proveedor?.Trim(), CatalogoProveedoresIA.OpenAICompatible, StringComparison.OrdinalIgnoreCase))
            {
                // Applies the same endpoint rule as Crear, so a compatible configuration with a
                // rejected endpoint reports no credential even when a key exists.
                var endpointValidado = Uri.TryCreate(configuracion.EndpointApi, UriKind.Absolute, out var endpoint);
                var endpointSeguro =
                    endpointValidado &&
                    (endpoint.Scheme == Uri.UriSchemeHttps ||
                     (endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback)) &&
                    string.IsNullOrEmpty(endpoint.UserInfo);

                if (!endpointSeguro)
                    return false;

                // With "Ninguna", a compatible configuration whose endpoint passes the check
                // counts as ready without any key.
                if (string.Equals(
                    configuracion.TipoAutenticacion,
                    CatalogoProveedoresIA.AutenticacionNinguna,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Every other provider counts as configured whenever the key is non-blank. This
            // includes a name that Crear would reject as unsupported.
            return !string.IsNullOrWhiteSpace(clave);
        }

        /// <summary>
        /// A path ending in /chat/completions, with or without a trailing slash, or any URL with a
        /// query string, is kept exactly as given. Otherwise the path is appended after trailing
        /// slashes are trimmed, so a base ending in /v1/ becomes /v1/chat/completions. A bare host,
        /// whose AbsoluteUri ends in "/", gets /chat/completions directly.
        /// </summary>
        private static string ConstruirEndpointChat(Uri endpoint)
        {
            var textoEndpoint = endpoint.AbsoluteUri;
            var rutaTerminaEnChat = endpoint.AbsolutePath.TrimEnd('/').EndsWith(
                "/chat/completions",
                StringComparison.OrdinalIgnoreCase);

            return rutaTerminaEnChat || !string.IsNullOrEmpty(endpoint.Query)
                ? textoEndpoint
                : textoEndpoint.TrimEnd('/') + "/chat/completions";
        }
    }

    /// <summary>
    /// Pairs a request URL with the body object to send to it.
    /// </summary>
    internal sealed class PeticionIA
    {
        public string Url { get; set; }
        public object Payload { get; set; }
    }
}
