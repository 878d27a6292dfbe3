/*
 * Adapts the AI provider base class to endpoints that speak the OpenAI chat-completions format.
 * The base's request hooks both funnel through Crear, which produces the target URL and a payload
 * of model, messages, max_tokens and stream. ConfigurarCliente sets the credential on the
 * HttpClient from the constructor settings. Once the reply has been parsed into a dictionary,
 * ExtraerTexto and ExtraerUso read the answer text and the token counts from it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Adaptador para APIs con formato OpenAI ChatCompletions.
    /// La autenticación es configurable y la clave no se registra.
    /// </summary>
    internal sealed class ServicioOpenAICompatibleIA : ServicioProveedorIA
    {
        /// <summary>
        /// Target URL for every request, used as given with no path appended.
        /// </summary>
        private readonly string _endpoint;
        /// <summary>
        /// Chooses the credential scheme in ConfigurarCliente: "Bearer" or "Encabezado", compared
        /// case-insensitively; any other value adds no credential to the client.
        /// </summary>
        private readonly string _tipoAutenticacion;
        /// <summary>
        /// Header name that carries the raw key; read only when the scheme is "Encabezado".
        /// </summary>
        private readonly string _header;

        public ServicioOpenAICompatibleIA(string apiKey, string modelo, int timeoutSegundos, string endpoint, string tipoAutenticacion, string header)
            : base(apiKey, modelo, timeoutSegundos, "API compatible") {
            _endpoint = endpoint;
            _tipoAutenticacion = tipoAutenticacion;
            _header = header;
        }

        protected override PeticionIA CrearPeticionPrueba() {
            // The probe sends InstruccionPrueba as a lone user message with a 16-token cap, which
            // keeps the round trip small.
            return Crear(InstruccionPrueba, null, 16);
        }

        protected override PeticionIA CrearPeticionAnalisis(string contexto) {
            // Analysis sends the system instruction plus the supplied context, with a 1200-token
            // cap on the reply.
            return Crear(contexto, InstruccionSistemaAnalisis, 1200);
        }

        private PeticionIA Crear(string entrada, string sistema, int maxTokens) {
            // Both branches build arrays of one anonymous type so the conditional compiles; a null
            // or empty system prompt leaves only the user message, so the probe sends one message
            // and analysis sends two.
            var mensajes = string.IsNullOrEmpty(sistema)
                ? new[] { new { role = "user", content = entrada } }
                : new[] { new { role = "system", content = sistema }, new { role = "user", content = entrada } };
            // stream is set to false so the reply is a single JSON body that ExtraerTexto can
            // read.
            return new PeticionIA {
                Url = _endpoint,
                Payload = new { model = Modelo, messages = mensajes, max_tokens = maxTokens, stream = false }
            };
        }

        protected override void ConfigurarCliente(HttpClient cliente) {
            if (string.Equals(_tipoAutenticacion, "Bearer", StringComparison.OrdinalIgnoreCase)) {
                cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
            } else if (string.Equals(_tipoAutenticacion, "Encabezado", StringComparison.OrdinalIgnoreCase)) {
                // TryAddWithoutValidation puts the bare key under the configured header name, with
                // no scheme prefix.
                cliente.DefaultRequestHeaders.TryAddWithoutValidation(_header, ApiKey);
            }
        }

        protected override string ExtraerTexto(IDictionary<string, object> raiz) {
            // The first choice that yields text wins; choices without usable content are skipped,
            // and null is returned when none has any.
            foreach (var elemento in ComoEnumerable(Obtener(raiz, "choices"))) {
                var contenido = Obtener(ComoDiccionario(Obtener(ComoDiccionario(elemento), "message")), "content");
                var texto = contenido as string;
                if (!string.IsNullOrWhiteSpace(texto)) return texto;
                // Algunos adaptadores entregan contenido segmentado en lugar de una cadena.
                var partes = new StringBuilder();
                // Example: content [{"text":"Hola "},{"text":"mundo"}] is joined to "Hola mundo";
                // a part without text adds an empty string, because Convert.ToString(null) returns
                // empty.
                foreach (var parte in ComoEnumerable(contenido)) {
                    var diccionario = ComoDiccionario(parte);
                    partes.Append(Convert.ToString(Obtener(diccionario, "text")));
                }
                if (partes.Length > 0) return partes.ToString();
            }
            return null;
        }

        protected override void ExtraerUso(IDictionary<string, object> raiz, out int? entrada, out int? salida) {
            // prompt_tokens fills entrada and completion_tokens fills salida.
            var usage = ComoDiccionario(Obtener(raiz, "usage"));
            entrada = ObtenerEntero(usage, "prompt_tokens");
            salida = ObtenerEntero(usage, "completion_tokens");
        }
    }
}
