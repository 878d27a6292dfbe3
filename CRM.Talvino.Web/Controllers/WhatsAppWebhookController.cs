/*
 * Receives Meta WhatsApp Cloud API webhooks anonymously. The GET answers the subscription
 * handshake by echoing the challenge, and the POST accepts event payloads; both return 404 while
 * the webhook configuration is disabled. The POST reads the whole body, rejects oversized, empty
 * or wrongly signed payloads, then hands the JSON to WhatsAppWebhookService under a process-wide
 * lock. Processing failures are recorded through that same service.
 */
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.Security;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    // Receiver técnico de Meta WhatsApp Cloud API.
    public class WhatsAppWebhookController : Controller
    {
        /// <summary>
        /// Body limit of 4 × 1024 × 1024 bytes, checked after the body has been copied into memory.
        /// </summary>
        private const int MaximoPayloadBytes = 4194304; // 4 MB
        /// <summary>
        /// Static with a count of one, so it is shared by every controller instance in the process
        /// and lets only one payload be processed at a time.
        /// </summary>
        private static readonly SemaphoreSlim BloqueoProcesamiento = new SemaphoreSlim(1, 1);
        private readonly WhatsAppWebhookConfiguration _configuracion = new WhatsAppWebhookConfiguration();

        // GET ?hub.mode=subscribe&hub.verify_token=...&hub.challenge=...
        [AllowAnonymous]
        [HttpGet]
        public ActionResult Index()
        {
            if (!_configuracion.Enabled)
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);

            var mode = Request.QueryString["hub.mode"];
            var verifyToken = Request.QueryString["hub.verify_token"];
            var challenge = Request.QueryString["hub.challenge"];

            // The challenge is echoed only when mode and token pass verification and a challenge
            // is present; otherwise the answer is 403.
            if (!_configuracion.VerificarSuscripcion(mode, verifyToken) || string.IsNullOrWhiteSpace(challenge))
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            return Content(challenge, "text/plain", Encoding.UTF8);
        }

        // POST — recepción de eventos
        [AllowAnonymous]
        [HttpPost]
        [ActionName("Index")]
        [ValidateInput(false)]
        public ActionResult Recibir()
        {
            if (!_configuracion.Enabled)
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);

            byte[] rawPayload;
            using (var buffer = new MemoryStream())
            {
                Request.InputStream.CopyTo(buffer);
                if (buffer.Length > MaximoPayloadBytes)
                    return new HttpStatusCodeResult(413); // Payload Too Large
                rawPayload = buffer.ToArray();
            }

            // The raw bytes are kept because the signature check receives them alongside the
            // decoded text.
            var json = Encoding.UTF8.GetString(rawPayload);
            if (string.IsNullOrWhiteSpace(json))
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);

            if (!_configuracion.VerificarFirma(rawPayload, json, Request.Headers["X-Hub-Signature-256"]))
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            // Wait blocks the request thread until the lock is free; the finally releases it on
            // every return path, early error responses included.
            BloqueoProcesamiento.Wait();
            try
            {
                using (var db = new CrmDbContext())
                {
                    var service = new WhatsAppWebhookService(db);
                    try
                    {
                        // An ArgumentException from processing is logged as an invalid payload and
                        // answered with 400.
                        service.Procesar(json);
                    }
                    catch (ArgumentException ex)
                    {
                        service.RegistrarPayloadInvalido(json, ex.Message);
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                    }
                    catch (Exception ex)
                    {
                        // Other failures are logged with only the exception type name, and the
                        // request still falls through to EVENT_RECEIVED; the response is 500 only
                        // when this logging itself throws.
                        try
                        {
                            service.RegistrarPayloadInvalido(json, "Error interno: " + ex.GetType().Name);
                        }
                        catch
                        {
                            return new HttpStatusCodeResult(HttpStatusCode.InternalServerError);
                        }
                    }
                }
                return Content("EVENT_RECEIVED", "text/plain", Encoding.UTF8);
            }
            finally
            {
                BloqueoProcesamiento.Release();
            }
        }
    }
}
