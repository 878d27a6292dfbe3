/*
 * Adapts the generic AI provider base to Gemini generateContent. The model name goes into each
 * request URL and the key into a client header, and the reply text and token counts are read from
 * the first candidate and from usageMetadata.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Adaptador para Google Gemini generateContent. La clave viaja en el encabezado
    /// x-goog-api-key, nunca en la URL.
    /// </summary>
    internal sealed class ServicioGeminiIA : ServicioProveedorIA
    {
        private readonly string _urlBase;

        public ServicioGeminiIA(string apiKey, string modelo, int timeoutSegundos, string urlBase)
            : base(apiKey, modelo, timeoutSegundos, "Google Gemini") {
            // Only the base URL is stored here; Crear builds the model path for each request.
            _urlBase = UrlBaseODefecto(urlBase, "https://generativelanguage.googleapis.com");
        }

        protected override PeticionIA CrearPeticionPrueba() {
            return Crear(InstruccionPrueba, null);
        }

        protected override PeticionIA CrearPeticionAnalisis(string contexto) {
            return Crear(contexto, InstruccionSistemaAnalisis);
        }

        // Sin maxOutputTokens: los tokens de "thinking" de Gemini 2.5 cuentan en ese límite y uno
        // bajo deja la respuesta sin texto.
        private PeticionIA Crear(string entrada, string sistema) {
            var payload = new Dictionary<string, object> {
                { "contents", new[] { new { role = "user", parts = new[] { new { text = entrada } } } } }
            };
            // systemInstruction is a separate top-level object that holds only parts. It is added
            // only when a system prompt is given, so test requests carry just the user turn.
            if (sistema != null) payload["systemInstruction"] = new { parts = new[] { new { text = sistema } } };
            // The model name is escaped as a single path segment, so a '/' in it becomes %2F. A
            // null model leaves an empty segment before ":generateContent".
            return new PeticionIA {
                Url = _urlBase + "/v1beta/models/" + Uri.EscapeDataString(Modelo ?? string.Empty) + ":generateContent",
                Payload = payload
            };
        }

        protected override void ConfigurarCliente(HttpClient cliente) {
            cliente.DefaultRequestHeaders.TryAddWithoutValidation("x-goog-api-key", ApiKey);
        }

        protected override string ExtraerTexto(IDictionary<string, object> raiz) {
            // Only the first candidate is read, because the loop returns on its first pass. That
            // candidate's parts are concatenated, and with no candidates the result is null.
            foreach (var candidato in ComoEnumerable(Obtener(raiz, "candidates"))) {
                var partes = new StringBuilder();
                foreach (var parte in ComoEnumerable(Obtener(ComoDiccionario(Obtener(ComoDiccionario(candidato), "content")), "parts")))
                    partes.Append(Obtener(ComoDiccionario(parte), "text") as string);
                return partes.ToString();
            }
            return null;
        }

        protected override void ExtraerUso(IDictionary<string, object> raiz, out int? entrada, out int? salida) {
            var uso = ComoDiccionario(Obtener(raiz, "usageMetadata"));
            entrada = ObtenerEntero(uso, "promptTokenCount");
            salida = ObtenerEntero(uso, "candidatesTokenCount");
        }
    }
}
