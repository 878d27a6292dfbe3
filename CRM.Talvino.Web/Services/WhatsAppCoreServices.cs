/*
 * Gathers the WhatsApp logic used by the web layer: building wa.me links for Paraguayan numbers
 * from a lead's contact data, sending text through the Cloud API with per-company settings, and
 * checking webhook subscription challenges and HMAC signatures. Sending and the webhook checks
 * each open a new CrmDbContext and ask EmpresaIntegracionService for the company configuration, so
 * each call sees the settings stored at that moment. Static helpers parse Cloud API replies:
 * ExtraerMessageId reads the id of an accepted send, and CrearDiagnosticoError turns a rejection
 * into a user-facing message. The last two classes only hold data for webhook events and batch
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Servicio de enlaces wa.me para Paraguay. Normaliza locales y mantiene el
    /// borrador estrictamente en la URL: no realiza envíos ni registra actividades.
    /// </summary>
    public static class WhatsAppLinkService
    {
        /// <summary>
        /// Devuelve el contacto principal activo: preferencia explícita, modificación más reciente
        /// y finalmente creación más reciente.
        /// </summary>
        public static ContactoLead ObtenerContactoPrincipal(Lead lead)
        {
            // Only active contacts count; a true EsPrincipal sorts first, then the latest
            // modification, then the latest creation. A null lead or a null contact list returns
            // null without sorting.
            return lead?.Contactos?
                .Where(c => c.Activo)
                .OrderByDescending(c => c.EsPrincipal)
                .ThenByDescending(c => c.FechaModificacion)
                .ThenByDescending(c => c.FechaCreacion)
                .FirstOrDefault();
        }

        /// <summary>Devuelve el primer número disponible sin modificar el registro.</summary>
        public static string ObtenerNumeroContacto(Lead lead)
        {
            if (lead == null) return null;
            var principal = ObtenerContactoPrincipal(lead);
            // Lead fields come before the main contact, with WhatsApp before Telefono at each
            // level. Blank strings are skipped, so a lead whose WhatsApp is blank falls through to
            // its Telefono.
            return PrimerValor(lead.WhatsApp, lead.Telefono, principal?.WhatsApp, principal?.Telefono);
        }

        /// <summary>
        /// Normaliza solamente números compatibles con Paraguay (+595).
        /// </summary>
        public static bool TryNormalizarNumeroParaguay(string numero, out string normalizado)
        {
            normalizado = null;
            if (string.IsNullOrWhiteSpace(numero)) return false;

            // All formatting such as spaces, dashes, plus signs and parentheses is dropped before
            // the prefix rules run.
            var digitos = new string(numero.Where(char.IsDigit).ToArray());

            // Identificadores locales: 095 y 95 son equivalentes.
            if (digitos.StartsWith("00")) digitos = digitos.Substring(2);
            // Examples: "0981 123456" becomes 595981123456, "981123456" gets 595 prepended, and
            // "+595 981 123 456" already starts with 595 and is left alone. A leading 00 is
            // removed first, so "00595981123456" also ends as 595981123456.
            if (digitos.StartsWith("0")) digitos = "595" + digitos.Substring(1);
            else if (digitos.StartsWith("9")) digitos = "595" + digitos;

            // Anything that does not start with 595 after the rewrites, or is outside 10 to 15
            // digits, is rejected and normalizado stays null.
            if (!digitos.StartsWith("595") || digitos.Length < 10 || digitos.Length > 15) return false;
            normalizado = digitos;
            return true;
        }

        /// <summary>Construye wa.me con texto ya codificado; devuelve null si el número no es válido.</summary>
        public static string CrearUrl(string numero, string mensaje)
        {
            if (!TryNormalizarNumeroParaguay(numero, out var normalizado)) return null;
            // A blank message adds no text parameter; otherwise UrlEncode escapes the draft
            // (spaces become +), so the text lives only in the query string.
            return "https://wa.me/" + normalizado + (string.IsNullOrWhiteSpace(mensaje) ? string.Empty : "?text=" + HttpUtility.UrlEncode(mensaje));
        }

        private static string PrimerValor(params string[] valores)
        {
            // Returns null when every value is null or blank.
            return valores.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }
    }

    /// <summary>Cliente pequeño de WhatsApp Cloud API: solo envía borradores aprobados.</summary>
    public class WhatsAppCloudApiService
    {
        // Reutilizamos el cliente para evitar agotamiento de conexiones en IIS.
        private static readonly HttpClient HttpClient = CrearHttpClient();

        /// <summary>
        /// Each call reads the configuration from the database again; IsEnabled checks only the
        /// Enabled flag, while IsConfigured depends on CompletaParaEnvio.
        /// </summary>
        public bool IsEnabled(int empresaId)
        {
            var config = ObtenerConfiguracion(empresaId);
            return config != null && config.Enabled;
        }

        public bool IsConfigured(int empresaId)
        {
            var config = ObtenerConfiguracion(empresaId);
            return config != null && config.CompletaParaEnvio;
        }

        /// <summary>Envía un texto con el endpoint oficial de WhatsApp Cloud API.</summary>
        public async Task<string> SendTextMessageAsync(int empresaId, string to, string message)
        {
            // The configuration is read once per send, and validation runs before the number and
            // message checks, so a missing or disabled configuration is reported first.
            var configuracion = ObtenerConfiguracion(empresaId);

            ValidarConfiguracion(configuracion);
            var destino = NormalizarDestino(to);
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("No hay mensaje para enviar. Genere una sugerencia o escriba un mensaje antes de continuar.", nameof(message));
            // Messages longer than 3000 characters are rejected here, before any network call.
            if (message.Length > 3000)
                throw new ArgumentException("El mensaje no puede superar 3000 caracteres.", nameof(message));

            // WhatsAppCloudApi:GraphBaseUrl en Web.config cambia el host; por defecto es el público.
            var baseGraph = System.Configuration.ConfigurationManager.AppSettings["WhatsAppCloudApi:GraphBaseUrl"] ?? "https://graph.facebook.com/";
            var uri = baseGraph.TrimEnd('/') + "/" + LimpiarRuta(configuracion.ApiVersion) + "/" + configuracion.PhoneNumberId + "/messages";
            var cuerpo = new
            {
                messaging_product = "whatsapp",
                to = destino,
                type = "text",
                text = new { body = message }
            };
            // The anonymous object's property names become the JSON keys, so they must stay in the
            // snake_case the Cloud API expects.
            var json = new JavaScriptSerializer().Serialize(cuerpo);

            using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
            {
                // The token is set on this request only, not on the shared client's defaults, so
                // sends for different companies over the same HttpClient each carry their own
                // credential.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", configuracion.AccessToken);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var response = await HttpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is returned whatever the HTTP status and no exception is raised for
                    // an error reply, so callers must inspect it, for instance with
                    // ExtraerMessageId. Only a network failure or the 30-second client timeout
                    // raises an exception.
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>Extrae el message id del objeto messages respetando distintos serializadores.</summary>
        public static string ExtraerMessageId(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // The serializer errors caught below are turned into null, so a malformed body never
            // propagates out of this method.
            try
            {
                var raiz = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
                if (raiz == null || !raiz.TryGetValue("messages", out var mensajes)) return null;
                // The array may arrive as object[] or as another IList, so both are tried; an
                // empty array yields null.
                var primero = (mensajes as object[])?.FirstOrDefault() ?? (mensajes as IList)?.Cast<object>().FirstOrDefault();
                var mensaje = primero as IDictionary<string, object>;
                // Example: {"messages":[{"id":"abc"}]} returns "abc"; a first item without an id
                // returns null.
                return mensaje != null && mensaje.TryGetValue("id", out var id) ? Convert.ToString(id) : null;
            }
            catch (InvalidOperationException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Extrae códigos técnicos para diagnóstico sin registrar tokens ni respuestas completas.
        /// </summary>
        public static string CrearDiagnosticoError(string json)
        {
            // Every message returned here ends by stating that no activity was recorded and the
            // lead was not changed.
            if (string.IsNullOrWhiteSpace(json)) return "Meta no devolvió un message id ni una respuesta de error. No se registró ninguna actividad ni se modificó el lead.";
            try
            {
                var raiz = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
                if (!(raiz != null && raiz.TryGetValue("error", out var valorError))) return "Meta no devolvió un message id. No se registró ninguna actividad ni se modificó el lead.";
                var error = valorError as IDictionary<string, object>;
                if (error == null) return "Meta no devolvió un message id. No se registró ninguna actividad ni se modificó el lead.";
                // The code is compared as text, so a numeric 190 from the serializer and the
                // string "190" both match the special cases below.
                var code = error.TryGetValue("code", out var valorCode) ? Convert.ToString(valorCode) : null;
                var mensaje = error.TryGetValue("message", out var valorMensaje) ? Convert.ToString(valorMensaje) : null;
                if (string.Equals(code, "190", StringComparison.Ordinal)) return "Meta rechazó el AccessToken (OAuth, código 190). Reemplace la credencial en la integración WhatsApp de la empresa. No se registró ninguna actividad ni se modificó el lead.";
                if (string.Equals(code, "131030", StringComparison.Ordinal)) return "Meta rechazó el destinatario (código 131030). En modo de prueba, agregue el número a la lista autorizada de Meta. No se registró ninguna actividad ni se modificó el lead.";
                var detalle = string.IsNullOrWhiteSpace(mensaje) ? string.Empty : " Detalle: " + mensaje + ".";
                var codigo = string.IsNullOrWhiteSpace(code) ? string.Empty : " (código " + code + ")";
                // Example: {"error":{"code":100,"message":"Invalid parameter"}} yields "Meta
                // rechazó el envío (código 100). Detalle: Invalid parameter. No se registró…"; a
                // missing code or message drops that segment.
                return "Meta rechazó el envío" + codigo + "." + detalle + " No se registró ninguna actividad ni se modificó el lead.";
            }
            catch (InvalidOperationException) { return "Meta devolvió una respuesta técnica no válida. No se registró ninguna actividad ni se modificó el lead."; }
            catch (ArgumentException) { return "Meta devolvió una respuesta técnica no válida. No se registró ninguna actividad ni se modificó el lead."; }
        }

        /// <summary>
        /// Throws InvalidOperationException at the first failing rule; the version and
        /// PhoneNumberId are inserted into the request path unescaped, so the rules allow only a
        /// leading "v" with letters, digits and dots, and digits only.
        /// </summary>
        private static void ValidarConfiguracion(WhatsAppEmpresaConfiguration configuracion)
        {
            if (configuracion == null || !configuracion.Enabled) throw new InvalidOperationException("La empresa actual todavía no tiene WhatsApp Cloud API configurado.");
            if (string.IsNullOrWhiteSpace(configuracion.ApiVersion) || !configuracion.ApiVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase) || configuracion.ApiVersion.Any(c => !char.IsLetterOrDigit(c) && c != '.'))
                throw new InvalidOperationException("La versión de WhatsApp Cloud API no tiene un formato válido.");
            if (string.IsNullOrWhiteSpace(configuracion.PhoneNumberId) || configuracion.PhoneNumberId.Any(c => !char.IsDigit(c)))
                throw new InvalidOperationException("El PhoneNumberId de la empresa no está configurado correctamente.");
            // A blank token produces the same message as a missing configuration.
            if (string.IsNullOrWhiteSpace(configuracion.AccessToken)) throw new InvalidOperationException("La empresa actual todavía no tiene WhatsApp Cloud API configurado.");
        }

        private static WhatsAppEmpresaConfiguration ObtenerConfiguracion(int empresaId)
        {
            // A new context is opened and disposed for every lookup, so callers making several
            // checks hit the database each time.
            using (var db = new CrmDbContext())
            {
                return new EmpresaIntegracionService(db, new SecretEncryptionService()).ObtenerWhatsApp(empresaId);
            }
        }

        private static string NormalizarDestino(string to)
        {
            if (string.IsNullOrWhiteSpace(to)) throw new ArgumentException("Ingrese el número destino.", nameof(to));
            // Example: "+595 981-123-456" becomes "595981123456" (12 digits). Unlike the wa.me
            // helper, no country prefix is added, so the caller must include it.
            var digitos = new string(to.Where(char.IsDigit).ToArray());
            // 8 to 15 digits are accepted; 15 is the E.164 maximum length.
            if (digitos.Length < 8 || digitos.Length > 15) throw new ArgumentException("El número destino debe incluir código de país y contener entre 8 y 15 dígitos.", nameof(to));
            return digitos;
        }

        private static HttpClient CrearHttpClient()
        {
            // One client with a 30-second timeout is shared by all instances and all companies.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Blank input gives null; otherwise surrounding spaces and slashes are removed.
        /// </summary>
        private static string LimpiarRuta(string valor) => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim().Trim('/');
    }

    /// <summary>
    /// Valida la suscripción y la firma HMAC de los webhooks de WhatsApp por empresa.
    /// </summary>
    public sealed class WhatsAppWebhookConfiguration
    {
        /// <summary>Indica si existe alguna empresa activa capaz de recibir webhooks nativos.</summary>
        public bool Enabled
        {
            get
            {
                using (var db = new CrmDbContext())
                {
                    // True as soon as any active company configuration exists.
                    return new EmpresaIntegracionService(db, new SecretEncryptionService()).ObtenerWhatsAppActivas().Any();
                }
            }
        }

        /// <summary>Valida el reto de verificación con la credencial de la empresa destino.</summary>
        public bool VerificarSuscripcion(string mode, string verifyToken)
        {
            // Only mode "subscribe" (case-sensitive) with a non-blank token is accepted. Because
            // only mode and token are given, the token passes if it equals the verify token of any
            // active company.
            if (!string.Equals(mode, "subscribe", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(verifyToken)) return false;
            using (var db = new CrmDbContext())
            {
                return new EmpresaIntegracionService(db, new SecretEncryptionService()).ObtenerWhatsAppActivas()
                    .Any(c => !string.IsNullOrWhiteSpace(c.WebhookVerifyToken) && CompararSeguro(c.WebhookVerifyToken, verifyToken));
            }
        }

        /// <summary>Compara de forma constante el SHA256 recibido con el HMAC de cada empresa configurada.</summary>
        public bool VerificarFirma(byte[] payload, string payloadTexto, string firmaRecibida)
        {
            if (payload == null) return false;

            // Formato oficial: X-Hub-Signature-256: sha256=<lowercase-hex>.
            byte[] firmaBytes = null;
            // A header without the sha256= prefix is treated like a missing one and leaves
            // firmaBytes null; a prefixed value that is not valid hex fails at once.
            if (!string.IsNullOrWhiteSpace(firmaRecibida) && firmaRecibida.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryHexadecimal(firmaRecibida.Substring("sha256=".Length).Trim(), out firmaBytes)) return false;
            }

            // The text form is used only to find the target company; the HMAC below is computed
            // over the raw payload bytes.
            ExtraerRuta(payloadTexto, out var phoneNumberId, out var wabaId);

            using (var db = new CrmDbContext())
            {
                var servicio = new EmpresaIntegracionService(db, new SecretEncryptionService());
                var empresaId = servicio.ResolverEmpresaWhatsApp(phoneNumberId, wabaId);
                // When the payload resolves to a company, only its configuration is checked;
                // otherwise every active company's configuration is tried.
                var configuraciones = empresaId.HasValue ? new[] { servicio.ObtenerWhatsApp(empresaId.Value) }.Where(c => c != null).ToList() : servicio.ObtenerWhatsAppActivas();

                // Se acepta omitir firma únicamente en modo de prueba y con la credencial en blanco.
                if (firmaBytes == null) return configuraciones.Any(c => c.ModoPrueba && string.IsNullOrWhiteSpace(c.AppSecret));

                // A secret shared by several companies is hashed only once.
                var secretos = configuraciones.Where(c => !string.IsNullOrWhiteSpace(c.AppSecret)).Select(c => c.AppSecret).Distinct().ToList();
                // With no secret stored the signature cannot be checked, so acceptance depends
                // only on some configuration being in test mode.
                if (!secretos.Any()) return configuraciones.Any(c => c.ModoPrueba);
                foreach (var secreto in secretos)
                {
                    using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secreto)))
                    {
                        var calculada = hmac.ComputeHash(payload);
                        if (CompararSeguro(calculada, firmaBytes)) return true;
                    }
                }

                // Reached when no stored secret reproduces the received signature.
                return false;
            }
        }

        private static void ExtraerRuta(string payload, out string phoneNumberId, out string wabaId)
        {
            // Both outputs stay null when the text is blank, is not a JSON object, or fails to
            // parse; with several entries or changes the last match overwrites earlier ones.
            phoneNumberId = null; wabaId = null;
            if (string.IsNullOrWhiteSpace(payload)) return;
            try
            {
                var raiz = new JavaScriptSerializer().DeserializeObject(payload) as IDictionary<string, object>;
                if (raiz == null || !raiz.TryGetValue("entry", out var entradas)) return;
                foreach (var entrada in ComoLista(entradas))
                {
                    if (!(entrada is IDictionary<string, object> item)) continue;
                    if (item.TryGetValue("id", out var waba)) wabaId = Convert.ToString(waba, CultureInfo.InvariantCulture);
                    if (item.TryGetValue("changes", out var cambios))
                        foreach (var cambio in ComoLista(cambios))
                            if (cambio is IDictionary<string, object> c && c.TryGetValue("value", out var valor) && valor is IDictionary<string, object> v)
                                if (v.TryGetValue("metadata", out var metadata) && metadata is IDictionary<string, object> m && m.TryGetValue("phone_number_id", out var phone))
                                    phoneNumberId = Convert.ToString(phone, CultureInfo.InvariantCulture);
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Handles the two array shapes the serializer may produce; any other value, including a
        /// single object, gives an empty sequence.
        /// </summary>
        private static IEnumerable<object> ComoLista(object valor)
        {
            if (valor == null) return Array.Empty<object>();
            if (valor is object[] arreglo) return arreglo;
            if (valor is IList lista) return lista.Cast<object>();
            return Array.Empty<object>();
        }

        private static bool TryHexadecimal(string valor, out byte[] bytes)
        {
            bytes = null;
            // Each byte needs two hex digits, so blank or odd-length input is rejected; example:
            // "0aff" gives {0x0A, 0xFF}.
            if (string.IsNullOrWhiteSpace(valor) || valor.Length % 2 != 0) return false;
            try
            {
                bytes = new byte[valor.Length / 2];
                for (var i = 0; i < bytes.Length; i++)
                    bytes[i] = byte.Parse(valor.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }

        private static bool CompararSeguro(string esperado, string recibido)
            => CompararSeguro(Encoding.UTF8.GetBytes(esperado ?? string.Empty), Encoding.UTF8.GetBytes(recibido ?? string.Empty));

        private static bool CompararSeguro(byte[] esperado, byte[] recibido)
        {
            if (esperado == null || recibido == null) return false;

            // Comparación de tiempo constante: no interrumpe con la primera diferencia.
            // Se comparan a la misma longitud para no revelar por tiempo la longitud de la credencial.
            var maxLength = Math.Max(esperado.Length, recibido.Length);
            // Different lengths already make diferencia non-zero. Example: "abc" against "abd" has
            // equal lengths, and the last bytes 0x63 ^ 0x64 = 0x07 set a bit, so the result is
            // false.
            var diferencia = esperado.Length ^ recibido.Length;
            for (var i = 0; i < maxLength; i++)
            {
                var valorEsperado = i < esperado.Length ? esperado[i] : (byte)0;
                var valorRecibido = i < recibido.Length ? recibido[i] : (byte)0;
                diferencia |= valorEsperado ^ valorRecibido;
            }

            // True only when the lengths match and every byte pair is identical.
            return diferencia == 0;
        }

        private static string Limpiar(string valor) => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
    }

    /// <summary>Evento individual extraído de un webhook.</summary>
    internal sealed class WhatsAppWebhookItem
    {
        public string EventId { get; set; }
        public string TipoEvento { get; set; }
        public string WaId { get; set; }
        public string PhoneNumberId { get; set; }
        public string WabaId { get; set; }
        public string MetaMessageId { get; set; }
        public string Status { get; set; }
        public string FromNumber { get; set; }
        public string ToNumber { get; set; }
        public string TextoMensaje { get; set; }
        public string TipoMensaje { get; set; }
        public string ErrorCodigo { get; set; }
        public string ErrorDetalle { get; set; }
        public DateTime? FechaEventoUtc { get; set; }
        /// <summary>
        /// Joins four fields with "|" and turns nulls into empty strings; example: EventId "e1", no
        /// MetaMessageId, TipoEvento "status", Status "read" gives "e1||status|read".
        /// </summary>
        public string Clave => (EventId ?? string.Empty) + "|" + (MetaMessageId ?? string.Empty) + "|" + (TipoEvento ?? string.Empty) + "|" + (Status ?? string.Empty);
    }

    /// <summary>Resumen simple del procesamiento de un lote webhook.</summary>
    public sealed class WhatsAppWebhookProcessResult
    {
        /// <summary>
        /// Count of events received in the batch; the other counters split them into processed,
        /// duplicate and failed.
        /// </summary>
        public int Recibidos { get; set; }
        public int Procesados { get; set; }
        public int Duplicados { get; set; }
        public int ConError { get; set; }
    }
}
