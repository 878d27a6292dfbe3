using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Base for the HTTP AI providers. It sends the request, reads the JSON answer and turns it
    /// into a result; each adapter only builds the request and reads its own response shape.
    /// Messages never include the API key, the response body or exception texts.
    /// </summary>
    internal abstract class ServicioProveedorIA : IServicioIA
    {
        /// <summary>Connection test prompt of every adapter.</summary>
        protected const string InstruccionPrueba = "Responde solamente con la palabra OK.";

        /// <summary>Lead analysis system prompt of every adapter.</summary>
        protected const string InstruccionSistemaAnalisis = "Actúa como copiloto comercial de Talvino. Analiza solo la información proporcionada. No inventes contactos, compromisos, precios ni hechos. Sugiere una acción concreta. La fecha debe usar yyyy-MM-ddTHH:mm:ss, ser posterior a hoy o quedar vacía si no corresponde. El mensaje debe ser breve, profesional, en español y quedar como borrador, nunca como envío automático. Devuelve exclusivamente un objeto JSON válido con estas propiedades: resumen, prioridad (A, B o C), proxima_accion, fecha_proxima_accion, mensaje_whatsapp, explicacion y confianza (entero de 0 a 100).";

        private const string EstadoExitosa = "Exitosa";
        private const string EstadoError = "Error";
        // Used only when the stored value is not positive, since HttpClient rejects a zero timeout.
        private const int TimeoutPredeterminadoSegundos = 30;

        private readonly int _timeoutSegundos;
        private readonly string _nombreProveedor;

        protected ServicioProveedorIA(string apiKey, string modelo, int timeoutSegundos, string nombreProveedor)
        {
            ApiKey = apiKey;
            Modelo = modelo == null ? null : modelo.Trim();
            _timeoutSegundos = timeoutSegundos > 0 ? timeoutSegundos : TimeoutPredeterminadoSegundos;
            _nombreProveedor = nombreProveedor;
        }

        protected string ApiKey { get; }
        protected string Modelo { get; }

        protected abstract PeticionIA CrearPeticionPrueba();
        protected abstract PeticionIA CrearPeticionAnalisis(string contexto);
        protected abstract void ConfigurarCliente(HttpClient cliente);
        protected abstract string ExtraerTexto(IDictionary<string, object> raiz);
        protected abstract void ExtraerUso(IDictionary<string, object> raiz, out int? entrada, out int? salida);

        public async Task<ResultadoServicioIA> ProbarConexionAsync()
        {
            var reloj = Stopwatch.StartNew();
            var respuesta = await EnviarAsync(CrearPeticionPrueba()).ConfigureAwait(false);
            var exito = respuesta.Error == null;
            return new ResultadoServicioIA
            {
                Exito = exito,
                Estado = exito ? EstadoExitosa : EstadoError,
                Mensaje = exito ? "Conexión exitosa con " + _nombreProveedor + "." : respuesta.Error,
                DuracionMs = (int)reloj.ElapsedMilliseconds
            };
        }

        public async Task<ResultadoAnalisisLeadIA> AnalizarLeadAsync(string contexto)
        {
            var reloj = Stopwatch.StartNew();
            var respuesta = await EnviarAsync(CrearPeticionAnalisis(contexto)).ConfigureAwait(false);
            var resultado = new ResultadoAnalisisLeadIA
            {
                TokensEntrada = respuesta.TokensEntrada,
                TokensSalida = respuesta.TokensSalida
            };

            var error = respuesta.Error;
            if (error == null)
            {
                var analisis = LeerObjetoJson(respuesta.Texto);
                if (analisis == null) error = "La respuesta de " + _nombreProveedor + " no contiene un objeto JSON válido.";
                else CompletarAnalisis(resultado, analisis);
            }

            resultado.Exito = error == null;
            resultado.Estado = error == null ? EstadoExitosa : EstadoError;
            resultado.Mensaje = error ?? "Análisis generado por " + _nombreProveedor + ".";
            resultado.DuracionMs = (int)reloj.ElapsedMilliseconds;
            return resultado;
        }

        private async Task<RespuestaProveedor> EnviarAsync(PeticionIA peticion)
        {
            var resultado = new RespuestaProveedor();
            try
            {
                using (var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(_timeoutSegundos) })
                {
                    ConfigurarCliente(cliente);
                    var json = new JavaScriptSerializer().Serialize(peticion.Payload);
                    using (var contenido = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var respuesta = await cliente.PostAsync(peticion.Url, contenido).ConfigureAwait(false))
                    {
                        if (!respuesta.IsSuccessStatusCode)
                        {
                            // Only the status code is reported: error bodies may echo part of the key.
                            resultado.Error = MensajeErrorHttp((int)respuesta.StatusCode);
                            return resultado;
                        }

                        var cuerpo = await respuesta.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var raiz = DeserializarObjeto(cuerpo);
                        if (raiz == null)
                        {
                            resultado.Error = "La respuesta de " + _nombreProveedor + " no tiene un formato válido.";
                            return resultado;
                        }

                        int? entrada, salida;
                        ExtraerUso(raiz, out entrada, out salida);
                        resultado.TokensEntrada = entrada;
                        resultado.TokensSalida = salida;
                        resultado.Texto = ExtraerTexto(raiz);
                        if (string.IsNullOrWhiteSpace(resultado.Texto))
                            resultado.Error = "La respuesta de " + _nombreProveedor + " no contiene texto.";
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as a cancellation.
                resultado.Error = "El proveedor " + _nombreProveedor + " no respondió dentro de " + _timeoutSegundos + " segundos.";
            }
            catch (HttpRequestException)
            {
                resultado.Error = "No se pudo conectar con " + _nombreProveedor + ". Verifique la conexión y el endpoint.";
            }
            catch (Exception)
            {
                // The exception text is not shown because it could include request details.
                resultado.Error = "Ocurrió un error inesperado al llamar a " + _nombreProveedor + ".";
            }
            return resultado;
        }

        private string MensajeErrorHttp(int codigo)
        {
            var mensaje = "El proveedor " + _nombreProveedor + " respondió con el código HTTP " + codigo.ToString(CultureInfo.InvariantCulture) + ".";
            if (codigo == 401 || codigo == 403) return mensaje + " Verifique la clave API y sus permisos.";
            if (codigo == 404) return mensaje + " Verifique el modelo o el endpoint configurado.";
            if (codigo == 429) return mensaje + " Se superó el límite de uso del proveedor.";
            return mensaje;
        }

        /// <summary>
        /// The model may wrap the JSON in text or in a ```json fence, so the text from the first
        /// "{" to the last "}" is parsed. Returns null when that span is not a JSON object.
        /// </summary>
        private static IDictionary<string, object> LeerObjetoJson(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return null;
            var inicio = texto.IndexOf('{');
            var fin = texto.LastIndexOf('}');
            if (inicio < 0 || fin <= inicio) return null;
            return DeserializarObjeto(texto.Substring(inicio, fin - inicio + 1));
        }

        /// <summary>
        /// Missing or blank fields stay null. A priority other than A, B or C becomes null, and the
        /// controller then keeps the lead's priority. Confianza is a non-nullable int, so a missing or
        /// non-numeric confidence becomes 0 and any other value is rounded and clamped to 0..100.
        /// A date that cannot be parsed becomes null.
        /// </summary>
        private static void CompletarAnalisis(ResultadoAnalisisLeadIA resultado, IDictionary<string, object> analisis)
        {
            resultado.Resumen = ObtenerTexto(analisis, "resumen");
            resultado.ProximaAccion = ObtenerTexto(analisis, "proxima_accion");
            resultado.MensajeWhatsApp = ObtenerTexto(analisis, "mensaje_whatsapp");
            resultado.Explicacion = ObtenerTexto(analisis, "explicacion");

            var prioridad = ObtenerTexto(analisis, "prioridad");
            prioridad = prioridad == null ? null : prioridad.ToUpperInvariant();
            resultado.PrioridadSugerida = prioridad == "A" || prioridad == "B" || prioridad == "C" ? prioridad : null;

            var confianza = ObtenerEntero(analisis, "confianza");
            resultado.Confianza = confianza.HasValue ? Math.Max(0, Math.Min(100, confianza.Value)) : 0;

            DateTime fecha;
            var textoFecha = ObtenerTexto(analisis, "fecha_proxima_accion");
            resultado.FechaProximaAccion = textoFecha != null && DateTime.TryParse(textoFecha, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out fecha)
                ? fecha
                : (DateTime?)null;
        }

        private static IDictionary<string, object> DeserializarObjeto(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return new JavaScriptSerializer { MaxJsonLength = 4194304 }.DeserializeObject(json) as IDictionary<string, object>; }
            catch (InvalidOperationException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// The configured "URL base" (EndpointApi) when set, without a trailing slash; otherwise the
        /// provider's public address.
        /// </summary>
        protected static string UrlBaseODefecto(string urlBase, string publica)
        {
            return string.IsNullOrWhiteSpace(urlBase) ? publica : urlBase.Trim().TrimEnd('/');
        }

        protected static object Obtener(IDictionary<string, object> diccionario, string clave)
        {
            object valor;
            return diccionario != null && diccionario.TryGetValue(clave, out valor) ? valor : null;
        }

        protected static IDictionary<string, object> ComoDiccionario(object valor)
        {
            return valor as IDictionary<string, object>;
        }

        /// <summary>
        /// JSON arrays arrive as object[]; IList is also accepted. Anything else, including null and
        /// strings, yields an empty sequence.
        /// </summary>
        protected static IEnumerable<object> ComoEnumerable(object valor)
        {
            var array = valor as object[];
            if (array != null) return array;
            var lista = valor as IList;
            return lista != null ? lista.Cast<object>() : Enumerable.Empty<object>();
        }

        /// <summary>
        /// Accepts JSON numbers and numeric strings; decimals are rounded. Returns null when the value
        /// is missing, not numeric or outside the int range.
        /// </summary>
        protected static int? ObtenerEntero(IDictionary<string, object> diccionario, string clave)
        {
            var valor = Obtener(diccionario, clave);
            if (valor == null) return null;
            if (valor is int) return (int)valor;
            decimal numero;
            if (!decimal.TryParse(Convert.ToString(valor, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out numero)) return null;
            numero = Math.Round(numero);
            return numero >= int.MinValue && numero <= int.MaxValue ? (int)numero : (int?)null;
        }

        private static string ObtenerTexto(IDictionary<string, object> diccionario, string clave)
        {
            var valor = Obtener(diccionario, clave);
            if (valor == null || valor is IDictionary<string, object> || valor is object[]) return null;
            var texto = Convert.ToString(valor, CultureInfo.InvariantCulture).Trim();
            return texto.Length == 0 ? null : texto;
        }

        private sealed class RespuestaProveedor
        {
            public string Error { get; set; }
            public string Texto { get; set; }
            public int? TokensEntrada { get; set; }
            public int? TokensSalida { get; set; }
        }
    }
}
