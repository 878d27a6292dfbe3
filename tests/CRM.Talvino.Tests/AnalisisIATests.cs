/*
 * Runs AnalizarLeadAsync against a local HttpListener on a free port. Each test starts the service
 * call, accepts its single request, and answers with a chat-completions-shaped body whose message
 * content is the given model text. The cases check three things: JSON surrounded by prose and a
 * fence is still read, invalid or out-of-range fields are normalized, and failures set Estado to
 * "Error" without echoing the key.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CRM.Talvino.Web.Services;
using Xunit;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Runs ServicioProveedorIA through ServicioOpenAICompatibleIA against a one-shot local HTTP
    /// listener that answers with the given model text.
    /// </summary>
    public class AnalisisIATests
    {
        private static async Task<ResultadoAnalisisLeadIA> Analizar(string textoModelo, int estadoHttp = 200)
        {
            int puerto = PuertoLibre.Obtener();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
                listener.Start();
                var servicio = new ServicioOpenAICompatibleIA("clave-secreta-123", "modelo", 10, "http://127.0.0.1:" + puerto + "/v1/chat/completions", "Bearer", null);
                // Not awaited yet: the request is only answered below, so awaiting here would
                // block until the service's 10-second timeout.
                var tarea = servicio.AnalizarLeadAsync("Lead: Ferretería Sol");

                var contexto = await listener.GetContextAsync();
                var cuerpo = new JavaScriptSerializer().Serialize(new
                {
                    choices = new[] { new { message = new { role = "assistant", content = textoModelo } } },
                    usage = new { prompt_tokens = 120, completion_tokens = 45 }
                });
                byte[] bytes = Encoding.UTF8.GetBytes(cuerpo);
                // The status is set before the body is written. With 401 the body is still a valid
                // success shape, so the failure can only come from the status check.
                contexto.Response.StatusCode = estadoHttp;
                contexto.Response.ContentType = "application/json";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
                return await tarea;
            }
        }

        [Fact]
        public async Task RespuestaEnvueltaEnTexto_SeLeeCompleta()
        {
            // The text has prose and a fence around the object. Only the span from the first "{"
            // to the last "}" is parsed.
            var r = await Analizar("Aquí va el análisis:\n```json\n{\"resumen\":\"Interesado en rollos\",\"prioridad\":\"a\",\"proxima_accion\":\"Llamar\",\"fecha_proxima_accion\":\"2030-05-10T09:30:00\",\"mensaje_whatsapp\":\"Hola\",\"explicacion\":\"Pidió precio\",\"confianza\":80}\n```\nSaludos");

            Assert.True(r.Exito);
            Assert.Equal("Exitosa", r.Estado);
            Assert.Equal("Interesado en rollos", r.Resumen);
            // The model sent "a"; it is upper-cased before the A/B/C check.
            Assert.Equal("A", r.PrioridadSugerida);
            Assert.Equal("Llamar", r.ProximaAccion);
            Assert.Equal(new DateTime(2030, 5, 10, 9, 30, 0), r.FechaProximaAccion);
            Assert.Equal("Hola", r.MensajeWhatsApp);
            Assert.Equal(80, r.Confianza);
            // Token counts come from the usage block of the body, not from the model text.
            Assert.Equal(120, r.TokensEntrada);
            Assert.Equal(45, r.TokensSalida);
        }

        [Fact]
        public async Task CampoFaltanteYValoresFueraDeRango()
        {
            // "Z" is not A, B or C. 250 is above the range. "mañana" does not parse with the
            // invariant culture. mensaje_whatsapp is absent.
            var r = await Analizar("{\"resumen\":\"Sin datos\",\"prioridad\":\"Z\",\"confianza\":250,\"fecha_proxima_accion\":\"mañana\"}");

            Assert.True(r.Exito);
            Assert.Null(r.PrioridadSugerida);
            // 250 is clamped by Math.Min(100, 250) to 100.
            Assert.Equal(100, r.Confianza);
            Assert.Null(r.FechaProximaAccion);
            Assert.Null(r.MensajeWhatsApp);
        }

        [Fact]
        public async Task TextoSinJsonYErrorHttp_FallanSinMostrarLaClave()
        {
            // The text has no "{", so no JSON object is found and the call fails even though HTTP
            // succeeded.
            var sinJson = await Analizar("No puedo ayudar con eso.");
            Assert.False(sinJson.Exito);
            Assert.Equal("Error", sinJson.Estado);

            var http = await Analizar("{}", 401);
            Assert.False(http.Exito);
            Assert.Contains("401", http.Mensaje);
            // Only the status code reaches the message, so the key passed to the constructor must
            // not appear.
            Assert.DoesNotContain("clave-secreta-123", http.Mensaje);
        }
    }
}
