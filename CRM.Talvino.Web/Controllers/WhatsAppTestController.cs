/*
 * Serves a test screen that sends one WhatsApp text message for the current company and shows
 * Meta's reply. Both GET and POST first require the company's Cloud API to be configured and the
 * SaaS limit service to allow WhatsApp use for the signed-in active user. If either check fails,
 * they redirect home with a TempData error. Only then does the POST validate the form, call the
 * send service and show either the response or a readable error.
 */
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;
using CRM.Talvino.Web.Security;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    // Pantalla de prueba de envío de mensajes WhatsApp.
    // Permite enviar un mensaje de texto a cualquier número para verificar
    // que WhatsAppCloudApiService funciona correctamente.
    [Permiso("IA.Configurar")]
    public class WhatsAppTestController : TenantControllerBase
    {
        /// <summary>
        /// Created per controller instance and released in Dispose; the same context is handed to
        /// SaaSLimiteService in each action.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();
        private readonly WhatsAppCloudApiService _whatsAppCloudApi = new WhatsAppCloudApiService();

        // GET — muestra el formulario con datos de prueba pre-cargados
        public ActionResult Index()
        {
            if (!_whatsAppCloudApi.IsConfigured(EmpresaIdActual))
            {
                TempData["Error"] = "La empresa actual todavía no tiene WhatsApp Cloud API configurado.";
                return RedirectToAction("Index", "Home");
            }

            // Looks up the signed-in user among active users only; if none matches, FirstOrDefault
            // yields the default value, which goes to the limit check unchanged.
            var usuarioId = _db.Usuarios.Where(u => u.UserName == User.Identity.Name && u.Activo).Select(u => u.UsuarioId).FirstOrDefault();
            var validacionSaaS = new SaaSLimiteService(_db).PuedeUsarWhatsApp(EmpresaIdActual, usuarioId);
            if (!validacionSaaS.Permitido)
            {
                TempData["Error"] = validacionSaaS.Mensaje;
                return RedirectToAction("Index", "Home");
            }

            ViewBag.ApiConfigured = _whatsAppCloudApi.IsConfigured(EmpresaIdActual);
            // Pre-fills a placeholder number and message so the page opens ready to submit.
            return View(new WhatsAppTestViewModel
            {
                To = "595000000000",
                Message = "Mensaje de prueba desde CRM Talvino."
            });
        }

        // POST — procesa el envío y muestra la respuesta de Meta
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Index(WhatsAppTestViewModel model)
        {
            // The POST repeats both GET checks because the form can be posted without loading the
            // page first.
            if (!_whatsAppCloudApi.IsConfigured(EmpresaIdActual))
            {
                TempData["Error"] = "La empresa actual todavía no tiene WhatsApp Cloud API configurado.";
                return RedirectToAction("Index", "Home");
            }

            var usuarioId = _db.Usuarios.Where(u => u.UserName == User.Identity.Name && u.Activo).Select(u => u.UsuarioId).FirstOrDefault();
            var validacionSaaS = new SaaSLimiteService(_db).PuedeUsarWhatsApp(EmpresaIdActual, usuarioId);
            if (!validacionSaaS.Permitido)
            {
                TempData["Error"] = validacionSaaS.Mensaje;
                return RedirectToAction("Index", "Home");
            }

            ViewBag.ApiConfigured = _whatsAppCloudApi.IsConfigured(EmpresaIdActual);

            // Invalid input redisplays the form with its errors and sends nothing.
            if (!ModelState.IsValid)
                return View(model);

            // Only these four exception types become a model error, and a timeout shows a fixed
            // message instead of the exception text; any other exception leaves the action.
            try
            {
                model.MetaResponse = await _whatsAppCloudApi.SendTextMessageAsync(
                    EmpresaIdActual, model.To, model.Message);
                // Set only after the send returns, so the view can tell a completed call from a
                // failed or untried one.
                model.ResponseReceived = true;
            }
            catch (Exception ex) when (
                ex is InvalidOperationException ||
                ex is ArgumentException ||
                ex is HttpRequestException ||
                ex is TaskCanceledException)
            {
                // Error controlado de Meta o red — se muestra en pantalla
                // sin exponer el stack trace
                ModelState.AddModelError(string.Empty,
                    ex is TaskCanceledException
                        ? "La solicitud a Meta superó el tiempo máximo de espera."
                        : ex.Message);
            }

            return View(model);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _db.Dispose();
            base.Dispose(disposing);
        }
    }
}
