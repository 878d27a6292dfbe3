/*
 * Manages the user accounts of the company resolved for the current request: listing them,
 * creating them, editing profile and access, locking, forcing or resetting passwords, and
 * assigning roles. Actions on an existing user first find its UsuarioEmpresa row through
 * ObtenerMembresia, which is limited to the current company, so a user of another company gets a
 * 404. Access and roles are stored per company in UsuarioEmpresa and UsuarioEmpresaRol, while
 * name, email, password and lockout sit on the shared Usuario row. Each change is made on the
 * single _db context, which is handed to AuditoriaSeguridadService.Registrar before SaveChanges is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;

namespace CRM.Talvino.Web.Controllers
{
    /// <summary>
    /// The Permiso value here is on the class; most actions below add a Permiso attribute of their
    /// own.
    /// </summary>
    [Permiso("Usuarios.Ver")]
    public class UsuariosController : Controller
    {
        /// <summary>
        /// Each controller instance has one context, shared by the actions and all private helpers.
        /// Changes made by helpers such as SincronizarRolesLegacy are not saved on their own; the
        /// action's SaveChanges writes them.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        /// <summary>
        /// Lists every membership of the current company, active or not, sorted by user name. Each
        /// row shows the user's roles for this company in one string.
        /// </summary>
        public ActionResult Index()
        {
            int? empresaId = ObtenerEmpresaIdActual();
            if (!empresaId.HasValue)
            {
                // Without a resolved company there is nothing to filter by, so the request is sent
                // to the tenant-selection flow.
                return RedirectToAction("SinEmpresa", "Tenant");
            }

            // One timestamp is taken up front so that every row's EstaBloqueado is judged against
            // the same instant.
            DateTime ahora = DateTime.Now;
            List<UsuarioEmpresa> membresias = _db.UsuariosEmpresas
                .Include(ue => ue.Usuario)
                .Where(ue => ue.EmpresaId == empresaId.Value)
                .OrderBy(ue => ue.Usuario.UserName)
                .ToList();

            // Only role rows that are active, for an active role in this company, are counted. The
            // rows are loaded before grouping because string.Join cannot be translated to SQL by
            // LINQ to Entities. Example: rows Ventas, Administrador and Ventas for one user become
            // "Administrador, Ventas".
            var roles = _db.UsuariosEmpresasRoles
                .Include(uer => uer.Rol)
                .Where(uer => uer.EmpresaId == empresaId.Value && uer.Activo && uer.Rol.Activo)
                .ToList()
                .GroupBy(uer => uer.UsuarioId)
                .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Rol.Nombre).Distinct().OrderBy(n => n)));

            // Users with no active role get an empty Roles string rather than a missing key.
            // Activo is true only when both the company membership and the global account are
            // active.
            List<UsuarioListaViewModel> lista = membresias.Select(ue => new UsuarioListaViewModel
            {
                UsuarioId = ue.UsuarioId,
                UserName = ue.Usuario.UserName,
                NombreCompleto = ue.Usuario.NombreCompleto,
                Email = ue.Usuario.Email,
                Telefono = ue.Usuario.Telefono,
                Roles = roles.ContainsKey(ue.UsuarioId) ? roles[ue.UsuarioId] : string.Empty,
                Activo = ue.Activo && ue.Usuario.Activo,
                DebeCambiarPassword = ue.Usuario.DebeCambiarPassword,
                UltimoLogin = ue.Usuario.UltimoLogin,
                IntentosFallidos = ue.Usuario.IntentosFallidos,
                BloqueadoHasta = ue.Usuario.BloqueadoHasta,
                EstaBloqueado = ue.Usuario.BloqueadoHasta.HasValue && ue.Usuario.BloqueadoHasta.Value > ahora
            }).ToList();

            return View(lista);
        }

        /// <summary>
        /// Shows the empty create form. The new user defaults to active and must change the
        /// password at first login.
        /// </summary>
        [Permiso("Usuarios.Crear")]
        public ActionResult Create()
        {
            PrepararRoles();
            return View(new UsuarioCrearViewModel
            {
                Activo = true,
                DebeCambiarPassword = true
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Usuarios.Crear")]
        public ActionResult Create(UsuarioCrearViewModel model)
        {
            int? empresaId = ObtenerEmpresaIdActual();
            if (!empresaId.HasValue)
            {
                return RedirectToAction("SinEmpresa", "Tenant");
            }

            // This fills ModelState and normalises a null RolesSeleccionados to an empty array,
            // which the role loop further down relies on.
            ValidarUsuarioNuevo(model, empresaId.Value);

            // The plan limit is checked only when the new membership will be active. An inactive
            // new user is created without consulting SaaSLimiteService.
            if (model.Activo)
            {
                var validacionLimite = new SaaSLimiteService(_db).PuedeCrearUsuario(empresaId.Value);
                if (!validacionLimite.Permitido)
                {
                    ModelState.AddModelError(string.Empty, validacionLimite.Mensaje);
                }
            }

            if (!ModelState.IsValid)
            {
                // The role list for the form is rebuilt with the posted selection. Both password
                // fields are cleared, so the form comes back with them empty.
                PrepararRoles(model.RolesSeleccionados);
                model.Password = null;
                model.ConfirmarPassword = null;
                return View(model);
            }

            DateTime ahora = DateTime.Now;
            // The global account is always created active; access to this company is controlled by
            // the membership's Activo flag set below. Telefono goes through Limpiar, so a blank
            // value is stored as null.
            var usuario = new Usuario
            {
                UserName = model.UserName.Trim(),
                Nombre = model.Nombre.Trim(),
                Apellido = model.Apellido.Trim(),
                Email = model.Email.Trim(),
                Telefono = Limpiar(model.Telefono),
                PasswordHash = PasswordHasher.Hash(model.Password),
                DebeCambiarPassword = model.DebeCambiarPassword,
                UltimoCambioPassword = ahora,
                IntentosFallidos = 0,
                Activo = true,
                FechaCreacion = ahora
            };

            _db.Usuarios.Add(usuario);
            // This first save gives usuario.UsuarioId its database value. The membership and role
            // rows below copy that value, so they must come after this call.
            _db.SaveChanges();

            _db.UsuariosEmpresas.Add(new UsuarioEmpresa
            {
                UsuarioId = usuario.UsuarioId,
                EmpresaId = empresaId.Value,
                Activo = model.Activo,
                EsPrincipal = true,
                FechaCreacion = ahora
            });
            _db.SaveChanges();

            // Distinct stops a role id that was posted twice from producing duplicate rows.
            foreach (int rolId in model.RolesSeleccionados.Distinct())
            {
                _db.UsuariosEmpresasRoles.Add(new UsuarioEmpresaRol
                {
                    UsuarioId = usuario.UsuarioId,
                    EmpresaId = empresaId.Value,
                    RolId = rolId,
                    Activo = true,
                    FechaCreacion = ahora
                });

                // The extra global UsuarioRol row is written only for company id 1, matching
                // SincronizarRolesLegacy in the Roles action.
                if (empresaId.Value == 1)
                {
                    // Compatibilidad con vistas que aún usan roles globales.
                    _db.UsuariosRoles.Add(new UsuarioRol
                    {
                        UsuarioId = usuario.UsuarioId,
                        RolId = rolId,
                        Activo = true,
                        FechaCreacion = ahora
                    });
                }
            }

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "UsuarioCreado",
                "Usuario creado en la empresa activa: " + usuario.UserName + ".",
                Request);
            // This last save writes the role rows and whatever Registrar staged on the context.
            _db.SaveChanges();

            TempData["Mensaje"] = "Usuario creado y asignado a la empresa activa.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Loads the edit form. Activo is shown as true only when both the membership and the
        /// account are active.
        /// </summary>
        [Permiso("Usuarios.Editar")]
        public ActionResult Edit(int? id)
        {
            if (!id.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            UsuarioEmpresa membresia = ObtenerMembresia(id.Value);
            if (membresia == null)
            {
                return HttpNotFound();
            }

            Usuario u = membresia.Usuario;
            return View(new UsuarioEditarViewModel
            {
                UsuarioId = u.UsuarioId,
                UserName = u.UserName,
                Nombre = u.Nombre,
                Apellido = u.Apellido,
                Email = u.Email,
                Telefono = u.Telefono,
                Activo = membresia.Activo && u.Activo,
                DebeCambiarPassword = u.DebeCambiarPassword,
                UltimoLogin = u.UltimoLogin,
                UltimoCambioPassword = u.UltimoCambioPassword
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Usuarios.Editar")]
        public ActionResult Edit(UsuarioEditarViewModel model)
        {
            // The posted UsuarioId is checked again against the current company, so a changed
            // hidden field cannot reach another company's user.
            UsuarioEmpresa membresia = ObtenerMembresia(model.UsuarioId);
            if (membresia == null)
            {
                return HttpNotFound();
            }

            Usuario u = membresia.Usuario;
            string userName = Limpiar(model.UserName);
            string email = Limpiar(model.Email);
            int empresaId = membresia.EmpresaId;

            // User names must be unique across all companies. Emails only have to be unique among
            // the members of this company. The user's own row is left out of both checks.
            if (userName != null && _db.Usuarios.Any(x => x.UsuarioId != model.UsuarioId && x.UserName == userName))
            {
                ModelState.AddModelError("UserName", "El nombre de usuario ya existe.");
            }

            if (email != null && _db.UsuariosEmpresas.Any(ue => ue.EmpresaId == empresaId && ue.UsuarioId != model.UsuarioId && ue.Usuario.Email == email))
            {
                ModelState.AddModelError("Email", "El email ya está registrado en esta empresa.");
            }

            // The signed-in user cannot rename themselves, because the session is tied to
            // User.Identity.Name. Every self check compares user names, not ids.
            if (u.UserName == User.Identity.Name && userName != u.UserName)
            {
                ModelState.AddModelError("UserName", "No puede cambiar el nombre del usuario con la sesión activa.");
            }

            if (!model.Activo && u.UserName == User.Identity.Name)
            {
                ModelState.AddModelError("Activo", "No puede quitar su propio acceso a la empresa activa.");
            }

            // EsUltimoAdministrador returns false for users without an active Administrador role,
            // so this rule only stops the removal of the last administrator.
            if (!model.Activo && EsUltimoAdministrador(u.UsuarioId, empresaId))
            {
                ModelState.AddModelError("Activo", "No puede desactivar al último administrador de la empresa.");
            }

            // Re-activating an inactive membership uses up a seat, so the plan limit is checked
            // only on that change from inactive to active.
            if (model.Activo && !membresia.Activo)
            {
                var validacionLimite = new SaaSLimiteService(_db).PuedeCrearUsuario(empresaId);
                if (!validacionLimite.Permitido)
                {
                    ModelState.AddModelError(string.Empty, validacionLimite.Mensaje);
                }
            }

            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // UserName and Email are stored as Limpiar returned them, trimmed, or null when blank.
            u.UserName = userName;
            u.Nombre = model.Nombre.Trim();
            u.Apellido = model.Apellido.Trim();
            u.Email = email;
            u.Telefono = Limpiar(model.Telefono);
            u.DebeCambiarPassword = model.DebeCambiarPassword;
            u.FechaModificacion = DateTime.Now;

            // Only the membership's Activo changes here. Usuario.Activo is left alone, so the
            // account keeps its access to any other company.
            membresia.Activo = model.Activo;
            membresia.FechaModificacion = DateTime.Now;

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "UsuarioEmpresaEditado",
                "Usuario actualizado dentro de la empresa activa: " + u.UserName + ".",
                Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Usuario actualizado correctamente.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Flips the user's access to the current company. The guards below depend on the direction
        /// of the flip.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Usuarios.Editar")]
        public ActionResult CambiarEstado(int id)
        {
            UsuarioEmpresa membresia = ObtenerMembresia(id);
            if (membresia == null)
            {
                return HttpNotFound();
            }

            // The signed-in user may not deactivate themselves, but this check does not stop them
            // from activating their own membership.
            if (membresia.Usuario.UserName == User.Identity.Name && membresia.Activo)
            {
                TempData["Error"] = "No puede quitar su propio acceso a la empresa activa.";
                return RedirectToAction("Index");
            }

            // The limit check runs only when the flip will activate the membership. Here the
            // user's id is also passed to SaaSLimiteService.
            if (!membresia.Activo)
            {
                var validacionLimite = new SaaSLimiteService(_db).PuedeCrearUsuario(membresia.EmpresaId, membresia.UsuarioId);
                if (!validacionLimite.Permitido)
                {
                    TempData["Error"] = validacionLimite.Mensaje;
                    return RedirectToAction("Index");
                }
            }

            if (membresia.Activo && EsUltimoAdministrador(id, membresia.EmpresaId))
            {
                TempData["Error"] = "No puede desactivar al último administrador de la empresa.";
                return RedirectToAction("Index");
            }

            // The flipped value chooses both the audit event name and the message shown
            // afterwards.
            membresia.Activo = !membresia.Activo;
            membresia.FechaModificacion = DateTime.Now;
            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                membresia.Activo ? "AccesoEmpresaActivado" : "AccesoEmpresaDesactivado",
                "Cambio de acceso empresarial para " + membresia.Usuario.UserName + ".",
                Request);
            _db.SaveChanges();

            TempData["Mensaje"] = membresia.Activo ? "Acceso activado." : "Acceso desactivado.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Toggles a manual lock on the global account. The lock therefore applies across every
        /// company the user belongs to.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Usuarios.Editar")]
        public ActionResult CambiarBloqueo(int id)
        {
            UsuarioEmpresa membresia = ObtenerMembresia(id);
            if (membresia == null)
            {
                return HttpNotFound();
            }
            Usuario u = membresia.Usuario;

            if (u.UserName == User.Identity.Name)
            {
                TempData["Error"] = "No puede bloquear su propio usuario.";
                return RedirectToAction("Index");
            }

            // Example: BloqueadoHasta set to yesterday counts as not locked, so this request locks
            // the user. A null value is treated the same way.
            bool estaBloqueado = u.BloqueadoHasta.HasValue && u.BloqueadoHasta.Value > DateTime.Now;
            // Locking sets a far-future BloqueadoHasta and sets IntentosFallidos to 5. Unlocking
            // clears the date and resets the counter to 0, as a successful reset does.
            u.BloqueadoHasta = estaBloqueado ? (DateTime?)null : new DateTime(2099, 12, 31, 23, 59, 59);
            u.IntentosFallidos = estaBloqueado ? 0 : 5;
            u.FechaModificacion = DateTime.Now;

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                estaBloqueado ? "UsuarioDesbloqueado" : "UsuarioBloqueado",
                "Cambio manual de bloqueo para " + u.UserName + ".",
                Request);
            _db.SaveChanges();

            TempData["Mensaje"] = estaBloqueado ? "Usuario desbloqueado." : "Usuario bloqueado.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Sets only the DebeCambiarPassword flag on the global account. The password and lockout
        /// state are not touched.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Usuarios.Editar")]
        public ActionResult ForzarCambioPassword(int id)
        {
            UsuarioEmpresa membresia = ObtenerMembresia(id);
            if (membresia == null)
            {
                return HttpNotFound();
            }

            membresia.Usuario.DebeCambiarPassword = true;
            membresia.Usuario.FechaModificacion = DateTime.Now;
            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "CambioPasswordForzado",
                "Se exigió cambio de contraseña a " + membresia.Usuario.UserName + ".",
                Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "El usuario deberá cambiar su contraseña al iniciar.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// The form starts with DebeCambiarPassword checked, so by default the user must choose a
        /// new password after an administrator reset.
        /// </summary>
        [Permiso("Usuarios.Editar")]
        public ActionResult ResetPassword(int id)
        {
            UsuarioEmpresa membresia = ObtenerMembresia(id);
            if (membresia == null)
            {
                return HttpNotFound();
            }

            return View(new ResetPasswordViewModel
            {
                UsuarioId = id,
                Usuario = membresia.Usuario.UserName,
                DebeCambiarPassword = true
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Usuarios.Editar")]
        public ActionResult ResetPassword(ResetPasswordViewModel model)
        {
            UsuarioEmpresa membresia = ObtenerMembresia(model.UsuarioId);
            if (membresia == null)
            {
                return HttpNotFound();
            }
            Usuario u = membresia.Usuario;

            // The display name is reloaded from the database, so the form shows the real user name
            // if it is shown again, whatever was posted.
            model.Usuario = u.UserName;
            string mensajeValidacion;
            // ValidadorPassword returns both a pass/fail result and the message shown when the
            // check fails.
            if (!ValidadorPassword.EsValida(model.NuevaPassword, out mensajeValidacion))
            {
                ModelState.AddModelError("NuevaPassword", mensajeValidacion);
            }

            // The password is global: an account that also belongs to another company, or a
            // SuperAdministrador, is reset only by a super administrator.
            if (!TenantContext.EsSuperAdministrador(HttpContext)
                && (TenantContext.EsSuperAdministrador(_db, u.UsuarioId) || _db.UsuariosEmpresas.Any(ue => ue.UsuarioId == u.UsuarioId && ue.EmpresaId != membresia.EmpresaId)))
            {
                // The rule checks whether the target belongs to any other company, active or not,
                // and whether the caller is a super administrator.
                ModelState.AddModelError(string.Empty, "Solo un SuperAdministrador puede restablecer la contraseña de un usuario que también accede a otras empresas.");
            }

            if (!ModelState.IsValid)
            {
                // Both password fields are cleared before the form is shown again after an error.
                model.NuevaPassword = null;
                model.ConfirmarPassword = null;
                return View(model);
            }

            // A successful reset also clears the lockout and the failed-attempt counter, so the
            // user can sign in at once with the new password.
            u.PasswordHash = PasswordHasher.Hash(model.NuevaPassword);
            u.DebeCambiarPassword = model.DebeCambiarPassword;
            u.UltimoCambioPassword = DateTime.Now;
            u.IntentosFallidos = 0;
            u.BloqueadoHasta = null;
            u.FechaModificacion = DateTime.Now;

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "ResetPassword",
                "Contraseña restablecida para " + u.UserName + ".",
                Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Contraseña restablecida correctamente.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Shows every assignable role, with the user's current active roles for this company
        /// already ticked.
        /// </summary>
        [Permiso("Usuarios.Editar")]
        public ActionResult Roles(int id)
        {
            UsuarioEmpresa membresia = ObtenerMembresia(id);
            if (membresia == null)
            {
                return HttpNotFound();
            }
            Usuario usuario = membresia.Usuario;
            return View(CrearModeloRoles(usuario, membresia.EmpresaId));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Usuarios.Editar")]
        public ActionResult Roles(int id, int[] rolesSeleccionados)
        {
            UsuarioEmpresa membresia = ObtenerMembresia(id);
            if (membresia == null)
            {
                return HttpNotFound();
            }

            int empresaId = membresia.EmpresaId;
            // When a form posts no checked boxes, the array arrives as null, so it is turned into
            // an empty array before the checks below.
            rolesSeleccionados = rolesSeleccionados ?? new int[0];
            if (rolesSeleccionados.Length == 0)
            {
                ModelState.AddModelError(string.Empty, "Seleccione al menos un rol.");
            }

            // Only active roles other than SuperAdministrador may be assigned here. Any other id,
            // including one that does not exist, fails validation.
            int[] rolesValidos = _db.Roles.Where(r => r.Activo && r.Nombre != "SuperAdministrador").Select(r => r.RolId).ToArray();
            if (rolesSeleccionados.Any(rolId => !rolesValidos.Contains(rolId)))
            {
                ModelState.AddModelError(string.Empty, "La selección contiene roles no válidos.");
            }

            // If no role is named Administrador, the last-administrator guard is skipped.
            int? adminId = _db.Roles.Where(r => r.Nombre == "Administrador").Select(r => (int?)r.RolId).FirstOrDefault();
            if (adminId.HasValue && !rolesSeleccionados.Contains(adminId.Value) && EsUltimoAdministrador(id, empresaId))
            {
                ModelState.AddModelError(string.Empty, "No puede quitar el rol al último administrador de la empresa.");
            }

            if (!ModelState.IsValid)
            {
                // On error the form is rebuilt from the posted selection rather than from the
                // stored roles, so the user's choices are kept.
                return View(CrearModeloRoles(membresia.Usuario, empresaId, rolesSeleccionados));
            }

            // SuperAdministrador rows are left out, so this screen never deactivates or
            // reactivates them.
            List<UsuarioEmpresaRol> existentes = _db.UsuariosEmpresasRoles
                .Where(uer => uer.EmpresaId == empresaId && uer.UsuarioId == id && uer.Rol.Nombre != "SuperAdministrador")
                .ToList();

            // Rows are kept and their Activo flag is set, not deleted. Example: stored roles 2 and
            // 3 active, selection 3 and 4 gives 2 inactive, 3 active, and a new row for 4 added by
            // the next loop.
            foreach (UsuarioEmpresaRol rol in existentes)
            {
                rol.Activo = rolesSeleccionados.Contains(rol.RolId);
            }

            // Only ids with no existing row for this company are added; an earlier inactive row is
            // reused by the loop above.
            foreach (int rolId in rolesSeleccionados.Where(rolId => !existentes.Any(e => e.RolId == rolId)))
            {
                _db.UsuariosEmpresasRoles.Add(new UsuarioEmpresaRol
                {
                    EmpresaId = empresaId,
                    UsuarioId = id,
                    RolId = rolId,
                    Activo = true,
                    FechaCreacion = DateTime.Now
                });
            }

            if (empresaId == 1)
            {
                // Se mantiene la tabla existente para compatibilidad con pantallas previas.
                SincronizarRolesLegacy(id, rolesSeleccionados);
            }

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "CambioRolesEmpresa",
                "Roles empresariales actualizados para " + membresia.Usuario.UserName + ".",
                Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Roles actualizados correctamente.";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Collects every validation error for a new user in ModelState, so all problems can be
        /// shown at once. It saves nothing.
        /// </summary>
        private void ValidarUsuarioNuevo(UsuarioCrearViewModel model, int empresaId)
        {
            // A null role selection is replaced here; Create later loops over RolesSeleccionados
            // and would fail on null.
            model.RolesSeleccionados = model.RolesSeleccionados ?? new int[0];

            // The user name is trimmed before the uniqueness check, matching the trimmed value
            // that Create stores.
            if (!string.IsNullOrWhiteSpace(model.UserName) && _db.Usuarios.Any(u => u.UserName == model.UserName.Trim()))
            {
                ModelState.AddModelError("UserName", "El nombre de usuario ya existe.");
            }

            if (!string.IsNullOrWhiteSpace(model.Email) && _db.UsuariosEmpresas.Any(ue => ue.EmpresaId == empresaId && ue.Usuario.Email == model.Email.Trim()))
            {
                ModelState.AddModelError("Email", "El email ya está registrado en esta empresa.");
            }

            if (model.RolesSeleccionados.Length == 0)
            {
                ModelState.AddModelError("RolesSeleccionados", "Seleccione al menos un rol.");
            }

            string mensaje;
            if (!ValidadorPassword.EsValida(model.Password, out mensaje))
            {
                ModelState.AddModelError("Password", mensaje);
            }

            // These are the same assignable roles that PrepararRoles shows: active, and not
            // SuperAdministrador.
            List<int> rolesValidos = _db.Roles.Where(r => r.Activo && r.Nombre != "SuperAdministrador").Select(r => r.RolId).ToList();
            if (model.RolesSeleccionados.Any(id => !rolesValidos.Contains(id)))
            {
                ModelState.AddModelError("RolesSeleccionados", "La selección de roles no es válida.");
            }
        }

        /// <summary>
        /// When seleccionados is given, as after a failed post, it decides which boxes are ticked.
        /// Otherwise the user's active, non-SuperAdministrador role rows for this company are read.
        /// </summary>
        private UsuarioRolesViewModel CrearModeloRoles(Usuario usuario, int empresaId, int[] seleccionados = null)
        {
            int[] activos = seleccionados ?? _db.UsuariosEmpresasRoles
                .Where(uer => uer.EmpresaId == empresaId && uer.UsuarioId == usuario.UsuarioId && uer.Activo && uer.Rol.Nombre != "SuperAdministrador")
                .Select(uer => uer.RolId)
                .ToArray();
            return new UsuarioRolesViewModel
            {
                UsuarioId = usuario.UsuarioId,
                Usuario = usuario.UserName + " — " + usuario.NombreCompleto,
                Roles = _db.Roles
                    .Where(r => r.Activo && r.Nombre != "SuperAdministrador")
                    .OrderBy(r => r.Nombre)
                    .ToList()
                    .Select(r => new OpcionRolViewModel
                    {
                        RolId = r.RolId,
                        Nombre = r.Nombre,
                        Descripcion = r.Descripcion,
                        Seleccionado = activos.Contains(r.RolId)
                    }).ToList()
            };
        }

        /// <summary>
        /// Fills ViewBag for the Create view: the assignable roles in name order, plus the ids to
        /// tick, which is empty when none are given.
        /// </summary>
        private void PrepararRoles(int[] seleccionados = null)
        {
            ViewBag.Roles = _db.Roles.Where(r => r.Activo && r.Nombre != "SuperAdministrador").OrderBy(r => r.Nombre).ToList();
            ViewBag.RolesSeleccionados = seleccionados ?? new int[0];
        }

        /// <summary>
        /// Returns null when no company is resolved or the user has no membership in it. Callers
        /// turn that null into a 404.
        /// </summary>
        private UsuarioEmpresa ObtenerMembresia(int usuarioId)
        {
            int? empresaId = ObtenerEmpresaIdActual();
            if (!empresaId.HasValue)
            {
                return null;
            }

            // The Usuario is included because every caller reads or changes the linked account.
            return _db.UsuariosEmpresas
                .Include(ue => ue.Usuario)
                .FirstOrDefault(ue => ue.EmpresaId == empresaId.Value && ue.UsuarioId == usuarioId);
        }

        /// <summary>
        /// Returns true only if this user holds an active Administrador role row in the company and
        /// at most one distinct user has such a row with an active membership and an active
        /// account.
        /// </summary>
        private bool EsUltimoAdministrador(int usuarioId, int empresaId)
        {
            int? adminId = _db.Roles.Where(r => r.Nombre == "Administrador" && r.Activo).Select(r => (int?)r.RolId).FirstOrDefault();
            // If no active role is named Administrador, or the user does not hold it in this
            // company, nobody is treated as the last administrator.
            if (!adminId.HasValue || !_db.UsuariosEmpresasRoles.Any(uer => uer.EmpresaId == empresaId && uer.UsuarioId == usuarioId && uer.RolId == adminId && uer.Activo))
            {
                return false;
            }

            // The join on EmpresaId and UsuarioId checks membership and account state for each
            // admin row. Example: admins A and B, with B's membership inactive, gives a count of
            // 1, so A is the last administrator.
            return _db.UsuariosEmpresasRoles
                .Join(_db.UsuariosEmpresas, uer => new { uer.EmpresaId, uer.UsuarioId }, ue => new { ue.EmpresaId, ue.UsuarioId }, (uer, ue) => new { uer, ue })
                .Where(x => x.uer.EmpresaId == empresaId && x.uer.RolId == adminId && x.uer.Activo && x.ue.Activo && x.ue.Usuario.Activo)
                .Select(x => x.uer.UsuarioId)
                .Distinct()
                .Count() <= 1;
        }

        /// <summary>
        /// Mirrors the company role change into the global UsuariosRoles table. Rows are matched by
        /// user only, not by company.
        /// </summary>
        private void SincronizarRolesLegacy(int usuarioId, int[] rolesSeleccionados)
        {
            // If no SuperAdministrador role exists, superId is null and no rows are excluded.
            int? superId = _db.Roles.Where(r => r.Nombre == "SuperAdministrador").Select(r => (int?)r.RolId).FirstOrDefault();
            List<UsuarioRol> existentes = _db.UsuariosRoles
                .Where(ur => ur.UsuarioId == usuarioId && (superId == null || ur.RolId != superId.Value))
                .ToList();

            // As with the company rows, existing rows are switched on or off by Activo rather than
            // deleted.
            foreach (UsuarioRol rol in existentes)
            {
                rol.Activo = rolesSeleccionados.Contains(rol.RolId);
            }

            foreach (int rolId in rolesSeleccionados.Where(rolId => !existentes.Any(e => e.RolId == rolId)))
            {
                _db.UsuariosRoles.Add(new UsuarioRol
                {
                    UsuarioId = usuarioId,
                    RolId = rolId,
                    Activo = true,
                    FechaCreacion = DateTime.Now
                });
            }
        }

        /// <summary>
        /// The company id comes from TenantContext for the current HttpContext. A null result means
        /// no company is selected.
        /// </summary>
        private int? ObtenerEmpresaIdActual()
        {
            return TenantContext.ObtenerEmpresaId(HttpContext);
        }

        /// <summary>
        /// Finds the acting user's id by user name, for the audit entry. The result is null if no
        /// account has that name.
        /// </summary>
        private int? ObtenerUsuarioActualId()
        {
            return _db.Usuarios.Where(u => u.UserName == User.Identity.Name).Select(u => (int?)u.UsuarioId).FirstOrDefault();
        }

        /// <summary>
        /// Example: "  555 " becomes "555", while null, "" and "   " all become null.
        /// </summary>
        private static string Limpiar(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
        }

        /// <summary>
        /// Disposes the shared context when MVC disposes the controller, which releases its
        /// database connection.
        /// </summary>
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
