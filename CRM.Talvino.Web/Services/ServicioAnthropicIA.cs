/*
 * Adapts the generic AI provider base to the Messages API. It builds the test and analysis
 * payloads, sets the key and version headers on the client, and reads the reply text and token
 * counts out of the parsed JSON dictionary.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Adaptador para Anthropic Messages con los encabezados x-api-key y anthropic-version.
    /// </summary>
    internal sealed class ServicioAnthropicIA : ServicioProveedorIA
    {
        private readonly string _endpoint;

        public ServicioAnthropicIA(string apiKey, string modelo, int timeoutSegundos, string urlBase)
            : base(apiKey, modelo, timeoutSegundos, "Anthropic Claude") {
            _endpoint = UrlBaseODefecto(urlBase, "https://api.anthropic.com") + "/v1/messages";
        }

        protected override PeticionIA CrearPeticionPrueba() {
            // Test requests send InstruccionPrueba with no system prompt and allow at most 16
            // tokens. Analysis requests send the context with InstruccionSistemaAnalisis and allow
            // 1200.
            return Crear(InstruccionPrueba, null, 16);
        }

        protected override PeticionIA CrearPeticionAnalisis(string contexto) {
            return Crear(contexto, InstruccionSistemaAnalisis, 1200);
        }

        // max_tokens es obligatorio en esta API; se usan los mismos límites que la API compatible.
        private PeticionIA Crear(string entrada, string sistema, int maxTokens) {
            // A dictionary is used instead of an anonymous object so that the "system" key can be
            // left out entirely when no system prompt is given.
            var payload = new Dictionary<string, object> {
                { "model", Modelo },
                { "max_tokens", maxTokens },
                { "messages", new[] { new { role = "user", content = entrada } } }
            };
            if (sistema != null) payload["system"] = sistema;
            return new PeticionIA { Url = _endpoint, Payload = payload };
        }

        protected override void ConfigurarCliente(HttpClient cliente) {
            cliente.DefaultRequestHeaders.TryAddWithoutValidation("x-api-key", ApiKey);
            cliente.DefaultRequestHeaders.TryAddWithoutValidation("anthropic-version", "2023-06-01");
        }

        protected override string ExtraerTexto(IDictionary<string, object> raiz) {
            var texto = new StringBuilder();
            // Text blocks of "content" are joined in order and blocks of any other type are
            // skipped, so [text "Hola", tool_use, text " mundo"] yields "Hola mundo". The type
            // match is ordinal and case-sensitive.
            foreach (var bloque in ComoEnumerable(Obtener(raiz, "content"))) {
                var diccionario = ComoDiccionario(bloque);
                if (string.Equals(Obtener(diccionario, "type") as string, "text", StringComparison.Ordinal))
                    texto.Append(Obtener(diccionario, "text") as string);
            }
            return texto.ToString();
        }

        protected override void ExtraerUso(IDictionary<string, object> raiz, out int? entrada, out int? salida) {
            var uso = ComoDiccionario(Obtener(raiz, "usage"));
            entrada = ObtenerEntero(uso, "input_tokens");
            salida = ObtenerEntero(uso, "output_tokens");
        }
    }
}
