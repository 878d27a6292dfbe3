/*
 * Handles sign-in, sign-out and password changes for Forms-authenticated users, recording each
 * outcome through AuditoriaSeguridadService followed by SaveChanges on the shared context. The
 * POST Login checks the user record in a fixed order: existence, Activo, a lock that is still
 * running, then the password, with failures counting toward a timed lock. A successful login
 * resets those counters, writes the auth cookie and sets up the company through TenantContext. It
 * then routes to the forced password change, a no-company or non-operative-company page, the local
 * return URL or the start page. Both password-change actions share ProcesarCambioPassword, which
 * varies only the view name and the audit text.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using System.Web.Security;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.ViewModels;

namespace CRM.Talvino.Web.Controllers
{
    public partial class AccountController : Controller
    {
        /// <summary>
        /// One context per controller instance; every action reads and saves through it, and
        /// Dispose releases it.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();
        /// <summary>
        /// Worked example: the fifth wrong password at 10:00 sets BloqueadoHasta to 10:15. A try at
        /// 10:10 is refused without counting. A try at 10:20 first clears the expired lock, so a
        /// wrong password then counts as attempt 1.
        /// </summary>
        private const int MaximoIntentos = 5;
        private static readonly TimeSpan DuracionBloqueo = TimeSpan.FromMinutes(15);

        [AllowAnonymous]
        public ActionResult Login(string returnUrl)
        {
            // An already signed-in visitor is sent on instead of being shown the form, but only
            // while the cookie's name still matches a user row.
            if (User.Identity.IsAuthenticated)
            {
                var usuarioActual = _db.Usuarios.FirstOrDefault(u => u.UserName == User.Identity.Name);
                if (usuarioActual != null && usuarioActual.DebeCambiarPassword)
                {
                    return RedirectToAction("CambiarPasswordObligatorio");
                }

                if (usuarioActual != null)
                {
                    TenantContext.InicializarEmpresa(HttpContext, usuarioActual.UsuarioId);
                    return RedirigirInicio(usuarioActual.UsuarioId);
                }

                // The cookie names no existing user, so it is dropped and the login form is shown.
                FormsAuthentication.SignOut();
            }

            ViewBag.ReturnUrl = returnUrl;
            return View(new LoginViewModel());
        }

        [AllowAnonymous]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Login(LoginViewModel model, string returnUrl)
        {
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // Null becomes empty and surrounding spaces are removed before the lookup, so "
            // usuario1 " finds the same row as "usuario1".
            var nombreUsuario = (model.UserName ?? string.Empty).Trim();
            var usuario = _db.Usuarios.FirstOrDefault(u => u.UserName == nombreUsuario);

            // Mensaje genérico: no revela si el usuario existe o no
            if (usuario == null)
            {
                // The typed name goes into the audit text because there is no user id to record.
                AuditoriaSeguridadService.Registrar(_db, null, "LoginFallido", "Intento con usuario inexistente: " + nombreUsuario, Request);
                _db.SaveChanges();
                return LoginIncorrecto(model);
            }

            if (!usuario.Activo)
            {
                AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "LoginFallido", "Intento de acceso de un usuario inactivo.", Request);
                _db.SaveChanges();
                return LoginIncorrecto(model);
            }

            var ahora = DateTime.Now;

            // Usuario bloqueado y todavía vigente
            if (usuario.BloqueadoHasta.HasValue && usuario.BloqueadoHasta.Value > ahora)
            {
                // This branch leaves IntentosFallidos untouched, so tries made during the lock
                // neither extend it nor count toward the next one.
                AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "LoginBloqueado", "Intento durante el período de bloqueo.", Request);
                _db.SaveChanges();
                ModelState.AddModelError(string.Empty, "El usuario está bloqueado temporalmente. Intente nuevamente después de " + usuario.BloqueadoHasta.Value.ToString("dd/MM/yyyy HH:mm") + ".");
                return View(model);
            }

            // Bloqueo vencido: se reinician los intentos
            if (usuario.BloqueadoHasta.HasValue)
            {
                usuario.BloqueadoHasta = null;
                usuario.IntentosFallidos = 0;
            }

            // The password is checked only after the lock checks, so a correct password cannot get
            // past an active lock.
            if (!PasswordHasher.Verify(model.Password, usuario.PasswordHash))
            {
                usuario.IntentosFallidos++;
                AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "LoginFallido", "Contraseña incorrecta. Intento " + usuario.IntentosFallidos + " de " + MaximoIntentos + ".", Request);

                // The audit entry above already records the attempt number; reaching
                // MaximoIntentos adds a second entry for the lock itself.
                if (usuario.IntentosFallidos >= MaximoIntentos)
                {
                    usuario.BloqueadoHasta = ahora.Add(DuracionBloqueo);
                    AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "UsuarioBloqueado", "Bloqueo automático por intentos fallidos hasta " + usuario.BloqueadoHasta.Value.ToString("dd/MM/yyyy HH:mm") + ".", Request);
                }

                // The counter, the lock and the audit rows are all stored by this one SaveChanges
                // before the generic error is shown.
                usuario.FechaModificacion = ahora;
                _db.SaveChanges();
                return LoginIncorrecto(model);
            }

            // Credenciales correctas: se migra el hash si venía en un formato antiguo
            if (PasswordHasher.RequiereActualizacion(usuario.PasswordHash))
            {
                // Rehashing needs the plain password, which is only at hand right after a
                // successful Verify.
                usuario.PasswordHash = PasswordHasher.Hash(model.Password);
                usuario.UltimoCambioPassword = ahora;
            }

            // Clears any partial failure count, so the next wrong password starts again at 1.
            usuario.IntentosFallidos = 0;
            usuario.BloqueadoHasta = null;
            usuario.UltimoLogin = ahora;
            usuario.FechaModificacion = ahora;

            AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "LoginCorrecto", "Inicio de sesión correcto.", Request);
            _db.SaveChanges();

            // Recordarme decides whether the cookie outlives the browser session. The cookie is
            // set before the DebeCambiarPassword check so that the forced-change page can find the
            // user by User.Identity.Name.
            FormsAuthentication.SetAuthCookie(usuario.UserName, model.Recordarme);
            // Returns the chosen company id, or null when none is available; that value decides
            // the next two redirects.
            var empresaId = TenantContext.InicializarEmpresa(HttpContext, usuario.UsuarioId);

            if (usuario.DebeCambiarPassword)
            {
                return RedirectToAction("CambiarPasswordObligatorio");
            }

            // Sin empresa operativa disponible
            if (!empresaId.HasValue)
            {
                return RedirectToAction("SinEmpresa", "Tenant");
            }

            // Empresa Cancelada o Suspendida: solo entra el Super Administrador
            var empresaActual = _db.Empresas.FirstOrDefault(e => e.EmpresaId == empresaId.Value);
            // A missing company row lets the login through; only a company that is found and is
            // not operative turns away users who are not super administrators.
            if (empresaActual != null && !empresaActual.EstaOperativa && !TenantContext.EsSuperAdministrador(_db, usuario.UsuarioId))
            {
                return RedirectToAction("EmpresaNoOperativa", "Tenant");
            }

            // Only local URLs are followed, so returnUrl cannot send the user to another site.
            if (Url.IsLocalUrl(returnUrl))
            {
                return Redirect(returnUrl);
            }

            return RedirigirInicio(usuario.UsuarioId);
        }

        // ---------------------------------------------------------------
        // Cambio de contraseña
        // ---------------------------------------------------------------
        public ActionResult CambiarPassword()
        {
            ViewBag.Accion = "CambiarPassword";
            return View(new CambiarPasswordViewModel());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult CambiarPassword(CambiarPasswordViewModel model)
        {
            return ProcesarCambioPassword(model, false);
        }

        public ActionResult CambiarPasswordObligatorio()
        {
            ViewBag.Accion = "CambiarPasswordObligatorio";
            return View(new CambiarPasswordViewModel());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult CambiarPasswordObligatorio(CambiarPasswordViewModel model)
        {
            return ProcesarCambioPassword(model, true);
        }

        public ActionResult AccesoDenegado(string permiso)
        {
            // Sets a 403 status while still rendering the page, which names the missing
            // permission.
            Response.StatusCode = 403;
            ViewBag.Permiso = permiso;
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Logout()
        {
            // The user row may be missing, in which case the logout is audited with a null id.
            var usuario = _db.Usuarios.FirstOrDefault(u => u.UserName == User.Identity.Name);
            AuditoriaSeguridadService.Registrar(_db, usuario == null ? (int?)null : usuario.UsuarioId, "Logout", "Cierre de sesión.", Request);
            _db.SaveChanges();

            // Both the tenant state and the auth cookie are cleared before returning to the login
            // page.
            TenantContext.Limpiar(HttpContext);
            FormsAuthentication.SignOut();
            return RedirectToAction("Login");
        }

        // ---------------------------------------------------------------
        // Auxiliares
        // ---------------------------------------------------------------
        private ActionResult ProcesarCambioPassword(CambiarPasswordViewModel model, bool obligatorio)
        {
            // Set again here because a failed POST re-renders the form, which needs the same
            // action name as the GET.
            ViewBag.Accion = obligatorio ? "CambiarPasswordObligatorio" : "CambiarPassword";

            // Only an active user with the cookie's name may change the password; otherwise the
            // session is ended.
            var usuario = _db.Usuarios.FirstOrDefault(u => u.UserName == User.Identity.Name && u.Activo);
            if (usuario == null)
            {
                FormsAuthentication.SignOut();
                return RedirectToAction("Login");
            }

            // Replaces a null model so the property reads below do not dereference null.
            if (model == null)
            {
                model = new CambiarPasswordViewModel();
            }

            string mensajeComplejidad;
            // All three checks run before ModelState is tested, so the form shows every problem at
            // once.
            if (!ValidadorPassword.EsValida(model.NuevaPassword, out mensajeComplejidad))
            {
                ModelState.AddModelError("NuevaPassword", mensajeComplejidad);
            }

            if (!PasswordHasher.Verify(model.PasswordActual, usuario.PasswordHash))
            {
                ModelState.AddModelError("PasswordActual", "La contraseña actual no es correcta.");
            }

            // Verifying the new password against the current hash rejects reusing the same
            // password.
            if (PasswordHasher.Verify(model.NuevaPassword, usuario.PasswordHash))
            {
                ModelState.AddModelError("NuevaPassword", "La nueva contraseña debe ser diferente de la actual.");
            }

            if (!ModelState.IsValid)
            {
                return View(obligatorio ? "CambiarPasswordObligatorio" : "CambiarPassword", model);
            }

            // A successful change also lifts the forced-change flag and clears any lock or failure
            // count.
            usuario.PasswordHash = PasswordHasher.Hash(model.NuevaPassword);
            usuario.DebeCambiarPassword = false;
            usuario.UltimoCambioPassword = DateTime.Now;
            usuario.IntentosFallidos = 0;
            usuario.BloqueadoHasta = null;
            usuario.FechaModificacion = DateTime.Now;

            AuditoriaSeguridadService.Registrar(_db, usuario.UsuarioId, "CambioPassword", obligatorio ? "Cambio obligatorio de contraseña completado." : "Contraseña cambiada por el usuario.", Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Contraseña actualizada correctamente.";
            return RedirigirInicio(usuario.UsuarioId);
        }

        private ActionResult LoginIncorrecto(LoginViewModel model)
        {
            // El mensaje es el mismo exista o no el usuario
            ModelState.AddModelError(string.Empty, "Usuario o contraseña incorrectos.");
            // The password is blanked so the re-rendered form does not carry it back.
            model.Password = null;
            // The view is named explicitly because this helper is called from the POST Login
            // action.
            return View("Login", model);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
