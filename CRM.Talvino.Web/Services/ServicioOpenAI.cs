/*
 * Adapts the generic AI provider base to Chat Completions. Requests carry only the model and a
 * message list, and the key goes in a Bearer Authorization header. The reply and token counts come
 * from the first choice and from usage.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Adaptador para OpenAI Chat Completions con autenticación Bearer.
    /// </summary>
    internal sealed class ServicioOpenAI : ServicioProveedorIA
    {
        private readonly string _endpoint;

        public ServicioOpenAI(string apiKey, string modelo, int timeoutSegundos, string urlBase)
            : base(apiKey, modelo, timeoutSegundos, "OpenAI") {
            _endpoint = UrlBaseODefecto(urlBase, "https://api.openai.com") + "/v1/chat/completions";
        }

        protected override PeticionIA CrearPeticionPrueba() {
            return Crear(InstruccionPrueba, null);
        }

        protected override PeticionIA CrearPeticionAnalisis(string contexto) {
            return Crear(contexto, InstruccionSistemaAnalisis);
        }

        // Sin límite de tokens: en los modelos de razonamiento el límite incluye el razonamiento
        // y uno bajo deja la respuesta vacía; además rechazan max_tokens.
        private PeticionIA Crear(string entrada, string sistema) {
            // A given system prompt is sent as a system message ahead of the user message. Both
            // elements share one anonymous type, so the two branches produce the same array type.
            var mensajes = sistema == null
                ? new[] { new { role = "user", content = entrada } }
                : new[] { new { role = "system", content = sistema }, new { role = "user", content = entrada } };
            return new PeticionIA { Url = _endpoint, Payload = new { model = Modelo, messages = mensajes } };
        }

        protected override void ConfigurarCliente(HttpClient cliente) {
            // Assigning Authorization replaces any earlier value instead of adding a second
            // header.
            cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
        }

        protected override string ExtraerTexto(IDictionary<string, object> raiz) {
            // Returns the first choice's message content. Content that is not a string, or an
            // empty choices list, gives null.
            foreach (var elemento in ComoEnumerable(Obtener(raiz, "choices")))
                return Obtener(ComoDiccionario(Obtener(ComoDiccionario(elemento), "message")), "content") as string;
            return null;
        }

        protected override void ExtraerUso(IDictionary<string, object> raiz, out int? entrada, out int? salida) {
            var usage = ComoDiccionario(Obtener(raiz, "usage"));
            entrada = ObtenerEntero(usage, "prompt_tokens");
            salida = ObtenerEntero(usage, "completion_tokens");
        }
    }
}
