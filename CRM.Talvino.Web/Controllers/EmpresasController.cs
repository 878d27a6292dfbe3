/*
 * Manages the CRM's tenant companies: listing, creating and editing them, changing their SaaS
 * state and active flag, and controlling which users belong to each company and with which roles.
 * Every action works through one CrmDbContext owned by the controller. Write actions change
 * tracked entities, add an audit entry through AuditoriaSeguridadService, call SaveChanges and
 * redirect to Details. Access is checked twice: by attributes on the actions, and by private
 * helpers that let a super administrator act on any company and limit everyone else to the company
 * TenantContext reports as current. Failed form posts collect errors in ModelState, refill the
 * ViewBag catalogs and return the same view.
 */
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Web.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web.Mvc;

namespace CRM.Talvino.Web.Controllers
{
    public class EmpresasController : Controller
    {
        /// <summary>
        /// Allowed SaaS states. They fill the state drop-down, validate posted forms with a
        /// case-sensitive Contains in ValidarCatalogos, and give CambiarEstado the canonical
        /// spelling after a case-insensitive match.
        /// </summary>
        private static readonly string[] EstadosSaaS = { "Activa", "Prueba", "Suspendida", "Vencida", "Cancelada" };
        /// <summary>
        /// Allowed values for how a company was registered. They fill a drop-down and
        /// ValidarCatalogos checks posted values against them with an exact, case-sensitive match.
        /// </summary>
        private static readonly string[] OrigenesAlta = { "ManualTalvino", "RegistroWeb", "Invitacion", "Migracion" };

        /// <summary>
        /// One context per controller instance, shared by every action and helper, so entities
        /// loaded in a helper are saved by the action's SaveChanges. Dispose releases it.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        [Permiso("Empresas.Ver")]
        public ActionResult Index()
        {
            // Starts from all companies; a super administrator keeps the whole set.
            IQueryable<Empresa> query = _db.Empresas;

            if (!TenantContext.EsSuperAdministrador(HttpContext))
            {
                // Other users see only the company TenantContext reports as current. Without one
                // they are sent to the Tenant controller's SinEmpresa page instead of getting an
                // empty list.
                int? empresaId = TenantContext.ObtenerEmpresaId(HttpContext);
                if (!empresaId.HasValue)
                {
                    return RedirectToAction("SinEmpresa", "Tenant");
                }

                query = query.Where(e => e.EmpresaId == empresaId.Value);
            }

            // ToList runs the SQL, with the plan joined and the rows ordered by commercial name,
            // before Select. The projection therefore runs in memory: the "Sin plan" fallback is
            // plain C#, and UsuariosActivos runs a separate Count query for each company. That
            // count includes only relations where both the relation and the user itself are
            // active.
            List<EmpresaListaViewModel> empresas = query
                .Include(e => e.PlanSaaS)
                .OrderBy(e => e.NombreComercial)
                .ToList()
                .Select(e => new EmpresaListaViewModel
                {
                    EmpresaId = e.EmpresaId,
                    NombreComercial = e.NombreComercial,
                    RazonSocial = e.RazonSocial,
                    RUC = e.RUC,
                    EstadoSaaS = e.EstadoSaaS,
                    PlanNombre = e.PlanSaaS == null ? "Sin plan" : e.PlanSaaS.Nombre,
                    LimiteUsuarios = e.LimiteUsuarios,
                    LimiteLeads = e.LimiteLeads,
                    WhatsAppEnabled = e.WhatsAppEnabled,
                    IAEnabled = e.IAEnabled,
                    Activo = e.Activo,
                    UsuariosActivos = _db.UsuariosEmpresas.Count(ue => ue.EmpresaId == e.EmpresaId && ue.Activo && ue.Usuario.Activo)
                })
                .ToList();

            return View(empresas);
        }

        [SuperAdministrador]
        [Permiso("Empresas.Crear")]
        public ActionResult Create()
        {
            // Preselects the active plan whose code is "FREE". The cast to int? makes the result
            // null rather than 0 when no such plan exists.
            int? planId = _db.PlanesSaaS
                .Where(p => p.Codigo == "FREE" && p.Activo)
                .Select(p => (int?)p.PlanSaaSId)
                .FirstOrDefault();

            PrepararCatalogos(planId);
            // Only super administrators reach Create, so the SaaS fields are always editable here.
            ViewBag.PuedeEditarSaaS = true;

            return View(new EmpresaEditarViewModel
            {
                EstadoSaaS = "Activa",
                OrigenAlta = "ManualTalvino",
                PlanSaaSId = planId,
                Activo = true
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [SuperAdministrador]
        [Permiso("Empresas.Crear")]
        public ActionResult Create(EmpresaEditarViewModel model)
        {
            // All three validations run before the single IsValid check, so every field error
            // appears together on one form.
            ValidarCatalogos(model);
            // No current plan id is passed, so a new company can be given only an active plan.
            PlanSaaS plan = ObtenerPlanParaEmpresa(model.PlanSaaSId);
            ValidarPlanEmpresa(model, plan);

            if (!ModelState.IsValid)
            {
                PrepararCatalogos(model.PlanSaaSId);
                ViewBag.PuedeEditarSaaS = true;
                return View(model);
            }

            var empresa = new Empresa { FechaCreacion = DateTime.Now };
            AplicarCamposBasicos(empresa, model);
            // plan cannot be null here. ValidarPlanEmpresa adds a model error whenever PlanSaaSId
            // is missing or the lookup returned null, so passing the IsValid check means a plan
            // was found.
            AplicarCamposSaaS(empresa, model, plan!);

            _db.Empresas.Add(empresa);
            // Saved before auditing so that empresa.EmpresaId in the audit text is the key of the
            // stored row.
            _db.SaveChanges();

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "EmpresaCreada",
                "EmpresaId " + empresa.EmpresaId + " creada desde la administración SaaS.",
                Request);
            // A second save stores the audit entry that Registrar added to the same context.
            _db.SaveChanges();

            TempData["Mensaje"] = "Empresa creada correctamente.";
            return RedirectToAction("Details", new { id = empresa.EmpresaId });
        }

        /// <summary>
        /// Access is decided inside the action by PuedeVerEmpresa. That check also admits users who
        /// hold only EmpresaUsuarios.Ver for their own company.
        /// </summary>
        public ActionResult Details(int? id)
        {
            if (!id.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // Rights are checked before the lookup, so a caller outside the company gets
            // AccesoDenegado even for an id that does not exist.
            if (!PuedeVerEmpresa(id.Value))
            {
                return AccesoDenegado("Empresas.Ver");
            }

            Empresa? empresa = _db.Empresas
                .Include(e => e.PlanSaaS)
                .FirstOrDefault(e => e.EmpresaId == id.Value);
            if (empresa == null)
            {
                return HttpNotFound();
            }

            EmpresaDetalleViewModel viewModel = CrearDetalle(empresa);

            // The role drop-down is loaded only when the viewer may change roles in this company.
            if (viewModel.PuedeEditarRoles)
            {
                PrepararRoles();
            }

            return View(viewModel);
        }

        [Permiso("Empresas.Editar")]
        public ActionResult Edit(int? id)
        {
            if (!id.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            if (!PuedeEditarEmpresa(id.Value))
            {
                return AccesoDenegado("Empresas.Editar");
            }

            Empresa? empresa = _db.Empresas
                .Include(e => e.PlanSaaS)
                .FirstOrDefault(e => e.EmpresaId == id.Value);
            if (empresa == null)
            {
                return HttpNotFound();
            }

            PrepararCatalogos(empresa.PlanSaaSId);
            // Company-level editors can open the form, but the SaaS fields are editable only for
            // super administrators. The posted Edit also ignores those fields for anyone else.
            ViewBag.PuedeEditarSaaS = TenantContext.EsSuperAdministrador(HttpContext);

            return View(MapearEmpresa(empresa));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("Empresas.Editar")]
        public ActionResult Edit(EmpresaEditarViewModel model)
        {
            // The posted EmpresaId is checked again against the caller's rights, because the form
            // can carry any id.
            if (!PuedeEditarEmpresa(model.EmpresaId))
            {
                return AccesoDenegado("Empresas.Editar");
            }

            Empresa? empresa = _db.Empresas
                .Include(e => e.PlanSaaS)
                .FirstOrDefault(e => e.EmpresaId == model.EmpresaId);
            if (empresa == null)
            {
                return HttpNotFound();
            }

            bool esSuperAdmin = TenantContext.EsSuperAdministrador(HttpContext);
            // Stays null for callers who are not super administrators. For them, SaaS validation
            // and AplicarCamposSaaS are skipped, so plan, limits, state, origin and Activo keep
            // their stored values.
            PlanSaaS? planSeleccionado = null;

            if (esSuperAdmin)
            {
                ValidarCatalogos(model);
                // The company's current plan id is passed so that an inactive plan the company
                // already has can be kept. Switching to a different inactive plan fails.
                planSeleccionado = ObtenerPlanParaEmpresa(model.PlanSaaSId, empresa.PlanSaaSId);
                ValidarPlanEmpresa(model, planSeleccionado);
            }

            // The company with EmpresaId 1 must stay active with state "Activa", as its error
            // message says. A super administrator who posts Activo false or any other state gets a
            // form error; the state is compared ignoring case.
            if (esSuperAdmin && empresa.EmpresaId == 1 && (!model.Activo || !StringComparer.OrdinalIgnoreCase.Equals(model.EstadoSaaS, "Activa")))
            {
                ModelState.AddModelError(string.Empty, "La empresa principal de Talvino debe permanecer activa.");
            }

            if (!ModelState.IsValid)
            {
                // Falls back to the stored plan when none was posted, so the plan list still
                // contains it even if that plan is inactive.
                PrepararCatalogos(model.PlanSaaSId ?? empresa.PlanSaaSId);
                ViewBag.PuedeEditarSaaS = esSuperAdmin;
                return View(model);
            }

            AplicarCamposBasicos(empresa, model);

            if (esSuperAdmin)
            {
                // Non-null for the same reason as in Create: for a super administrator,
                // ValidarPlanEmpresa has already failed the form if no plan was found.
                AplicarCamposSaaS(empresa, model, planSeleccionado!);
            }

            // A single SaveChanges below stores both the company changes and the audit entry.
            empresa.FechaModificacion = DateTime.Now;

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "EmpresaEditada",
                "EmpresaId " + empresa.EmpresaId + " actualizada.",
                Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Empresa actualizada correctamente.";
            return RedirectToAction("Details", new { id = empresa.EmpresaId });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [SuperAdministrador]
        [Permiso("Empresas.Suspender")]
        public ActionResult CambiarEstado(int id, string estado)
        {
            Empresa? empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == id);
            if (empresa == null)
            {
                return HttpNotFound();
            }

            // This check runs before the state is normalized and ignores case. "activa" on company
            // 1 passes and is stored as "Activa"; any other value is refused with an error
            // message.
            if (empresa.EmpresaId == 1 && !StringComparer.OrdinalIgnoreCase.Equals(estado, "Activa"))
            {
                TempData["Error"] = "La empresa principal de Talvino no puede suspenderse ni cancelarse.";
                return RedirectToAction("Details", new { id });
            }

            // Maps the posted text to the catalog spelling, so "suspendida" becomes "Suspendida".
            // Any value outside EstadosSaaS, including null, returns a 400.
            string? estadoNormalizado = EstadosSaaS.FirstOrDefault(x => StringComparer.OrdinalIgnoreCase.Equals(x, estado));
            if (estadoNormalizado == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            empresa.EstadoSaaS = estadoNormalizado;
            empresa.FechaModificacion = DateTime.Now;

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "EstadoEmpresaCambiado",
                "EmpresaId " + id + " cambió a " + estadoNormalizado + ".",
                Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Estado de la empresa actualizado.";
            return RedirectToAction("Details", new { id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [SuperAdministrador]
        [Permiso("Empresas.Desactivar")]
        public ActionResult CambiarActivo(int id)
        {
            Empresa? empresa = _db.Empresas.FirstOrDefault(e => e.EmpresaId == id);
            if (empresa == null)
            {
                return HttpNotFound();
            }

            // Company 1 can never be toggled, in either direction.
            if (empresa.EmpresaId == 1)
            {
                TempData["Error"] = "La empresa principal de Talvino no puede desactivarse.";
                return RedirectToAction("Details", new { id });
            }

            // Flips the flag. The audit action name and the message further down read the flag
            // after the flip.
            empresa.Activo = !empresa.Activo;

            // Reactivating a cancelled company also moves its state back to "Activa". Deactivating
            // leaves EstadoSaaS unchanged.
            if (empresa.Activo && empresa.EstadoSaaS == "Cancelada")
            {
                empresa.EstadoSaaS = "Activa";
            }

            empresa.FechaModificacion = DateTime.Now;

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                empresa.Activo ? "EmpresaReactivada" : "EmpresaDesactivada",
                "Cambio de Activo para EmpresaId " + id + ".",
                Request);
            _db.SaveChanges();
            TempData["Mensaje"] = empresa.Activo ? "Empresa reactivada." : "Empresa desactivada.";
            return RedirectToAction("Details", new { id });
        }

        [Permiso("EmpresaUsuarios.Editar")]
        public ActionResult AsignarUsuario(int id)
        {
            // Rights are checked before existence, so an unknown id that is not the caller's
            // company gives AccesoDenegado rather than 404.
            if (!PuedeAdministrarUsuarios(id))
            {
                return AccesoDenegado("EmpresaUsuarios.Editar");
            }

            bool existeEmpresa = _db.Empresas.Any(e => e.EmpresaId == id);
            if (!existeEmpresa)
            {
                return HttpNotFound();
            }

            PrepararUsuariosYRoles(id);
            // The view uses this flag to show either a user list (super administrator) or a
            // user-name field.
            ViewBag.EsSuperAdministrador = TenantContext.EsSuperAdministrador(HttpContext);
            return View(new EmpresaAsignarUsuarioViewModel { EmpresaId = id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaUsuarios.Editar")]
        public ActionResult AsignarUsuario(EmpresaAsignarUsuarioViewModel model)
        {
            if (!PuedeAdministrarUsuarios(model.EmpresaId))
            {
                return AccesoDenegado("EmpresaUsuarios.Editar");
            }

            bool esSuperAdmin = TenantContext.EsSuperAdministrador(HttpContext);
            Usuario? usuario = null;
            // Super administrators pick by UsuarioId. If none was posted, or for any other caller,
            // the trimmed UserName is used. Either way only active users are found.
            if (esSuperAdmin && model.UsuarioId.HasValue)
            {
                usuario = _db.Usuarios.FirstOrDefault(u => u.UsuarioId == model.UsuarioId.Value && u.Activo);
            }
            else if (!string.IsNullOrWhiteSpace(model.UserName))
            {
                string userName = model.UserName.Trim();
                usuario = _db.Usuarios.FirstOrDefault(u => u.UserName == userName && u.Activo);
            }

            // The SuperAdministrador role can never be granted through this form, and inactive
            // roles are rejected.
            Rol? rol = _db.Roles.FirstOrDefault(r =>
                r.RolId == model.RolId && r.Activo && r.Nombre != "SuperAdministrador");

            if (usuario == null)
            {
                // The error is attached to whichever field the view showed this caller.
                ModelState.AddModelError(esSuperAdmin ? "UsuarioId" : "UserName", "El usuario no existe o está inactivo.");
            }

            if (rol == null)
            {
                ModelState.AddModelError("RolId", "El rol seleccionado no es válido.");
            }

            if (usuario != null)
            {
                // Checks the company's user limit with this user's id. It runs only when a user
                // was found, because it needs that id.
                var validacion = new SaaSLimiteService(_db).PuedeCrearUsuario(model.EmpresaId, usuario.UsuarioId);
                if (!validacion.Permitido)
                {
                    ModelState.AddModelError(string.Empty, validacion.Mensaje);
                }
            }

            if (!ModelState.IsValid)
            {
                PrepararUsuariosYRoles(model.EmpresaId);
                ViewBag.EsSuperAdministrador = esSuperAdmin;
                return View(model);
            }

            var ahora = DateTime.Now;
            // usuario is not null here, because a missing user added a model error above.
            int usuarioId = usuario!.UsuarioId;

            UsuarioEmpresa? relacion = _db.UsuariosEmpresas.FirstOrDefault(ue =>
                ue.EmpresaId == model.EmpresaId && ue.UsuarioId == usuarioId);

            // A new relation takes EsPrincipal from the form. An existing relation is reactivated
            // instead of duplicated.
            if (relacion == null)
            {
                relacion = new UsuarioEmpresa
                {
                    EmpresaId = model.EmpresaId,
                    UsuarioId = usuarioId,
                    Activo = true,
                    EsPrincipal = model.EsPrincipal,
                    FechaCreacion = ahora
                };
                _db.UsuariosEmpresas.Add(relacion);
                // The new relation is stored by its own SaveChanges, before the role row and the
                // audit entry are added.
                _db.SaveChanges();
            }
            else
            {
                relacion.Activo = true;
                // EsPrincipal can be turned on here but never off. Stored false with form true
                // gives true; stored true with form false stays true.
                relacion.EsPrincipal = relacion.EsPrincipal || model.EsPrincipal;
                relacion.FechaModificacion = ahora;
            }

            // Only the exact role is looked up. Other roles the user holds in this company are
            // left as they are, so this can give the user a second active role, unlike
            // ActualizarRol.
            UsuarioEmpresaRol? relacionRol = _db.UsuariosEmpresasRoles.FirstOrDefault(uer =>
                uer.EmpresaId == model.EmpresaId && uer.UsuarioId == usuarioId && uer.RolId == model.RolId);

            if (relacionRol == null)
            {
                _db.UsuariosEmpresasRoles.Add(new UsuarioEmpresaRol
                {
                    EmpresaId = model.EmpresaId,
                    UsuarioId = usuarioId,
                    RolId = model.RolId,
                    Activo = true,
                    FechaCreacion = ahora
                });
            }
            else
            {
                relacionRol.Activo = true;
            }

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "UsuarioAsignadoEmpresa",
                "UsuarioId " + usuarioId + " asignado a EmpresaId " + model.EmpresaId + ".",
                Request);
            _db.SaveChanges();

            TempData["Mensaje"] = "Usuario asignado correctamente.";
            return RedirectToAction("Details", new { id = model.EmpresaId });
        }

        [Permiso("EmpresaUsuarios.Editar")]
        public ActionResult CrearUsuario(int id)
        {
            if (!PuedeAdministrarUsuarios(id))
            {
                return AccesoDenegado("EmpresaUsuarios.Editar");
            }

            if (!_db.Empresas.Any(e => e.EmpresaId == id))
            {
                return HttpNotFound();
            }

            PrepararRoles();
            // The form starts with the new user marked as principal and with DebeCambiarPassword
            // set.
            return View(new EmpresaCrearUsuarioViewModel { EmpresaId = id, EsPrincipal = true, DebeCambiarPassword = true });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaUsuarios.Editar")]
        public ActionResult CrearUsuario(EmpresaCrearUsuarioViewModel model)
        {
            if (!PuedeAdministrarUsuarios(model.EmpresaId))
            {
                return AccesoDenegado("EmpresaUsuarios.Editar");
            }

            if (!_db.Empresas.Any(e => e.EmpresaId == model.EmpresaId))
            {
                return HttpNotFound();
            }

            // User names must be unique across all users, compared against the trimmed posted
            // value.
            if (_db.Usuarios.Any(u => u.UserName == model.UserName.Trim()))
            {
                ModelState.AddModelError("UserName", "El nombre de usuario ya existe.");
            }

            // Emails need only be unique among users already linked to this company.
            if (_db.UsuariosEmpresas.Any(ue => ue.EmpresaId == model.EmpresaId && ue.Usuario.Email == model.Email.Trim()))
            {
                ModelState.AddModelError("Email", "El email ya está registrado en esta empresa.");
            }

            if (!_db.Roles.Any(r => r.RolId == model.RolId && r.Activo && r.Nombre != "SuperAdministrador"))
            {
                ModelState.AddModelError("RolId", "El rol seleccionado no es válido.");
            }

            // ValidadorPassword supplies the message shown under the password field when the
            // password fails its rules.
            if (!ValidadorPassword.EsValida(model.Password, out string? errorPassword))
            {
                ModelState.AddModelError("Password", errorPassword);
            }

            // Called without a user id, so it checks whether the company has room for one more
            // user.
            var validacionUsuario = new SaaSLimiteService(_db).PuedeCrearUsuario(model.EmpresaId);
            if (!validacionUsuario.Permitido)
            {
                ModelState.AddModelError(string.Empty, validacionUsuario.Mensaje);
            }

            if (!ModelState.IsValid)
            {
                PrepararRoles();
                // The typed passwords are cleared so they are not sent back in the re-rendered
                // form.
                model.Password = null;
                model.ConfirmarPassword = null;
                return View(model);
            }

            DateTime ahora = DateTime.Now;
            // Only the hash from PasswordHasher is stored, and UltimoCambioPassword starts at the
            // creation time. Optional phone text goes through Limpiar; the required fields are
            // trimmed directly.
            var usuario = new Usuario
            {
                UserName = model.UserName.Trim(),
                Nombre = model.Nombre.Trim(),
                Apellido = model.Apellido.Trim(),
                Email = model.Email.Trim(),
                Telefono = Limpiar(model.Telefono),
                PasswordHash = PasswordHasher.Hash(model.Password!),
                DebeCambiarPassword = model.DebeCambiarPassword,
                UltimoCambioPassword = ahora,
                Activo = true,
                FechaCreacion = ahora
            };

            _db.Usuarios.Add(usuario);
            // Saved first so that usuario.UsuarioId holds the stored key before it is copied into
            // the company relation and the role row.
            _db.SaveChanges();

            _db.UsuariosEmpresas.Add(new UsuarioEmpresa
            {
                EmpresaId = model.EmpresaId,
                UsuarioId = usuario.UsuarioId,
                Activo = true,
                EsPrincipal = model.EsPrincipal,
                FechaCreacion = ahora
            });
            // The company relation is saved on its own before the role row is added.
            _db.SaveChanges();

            _db.UsuariosEmpresasRoles.Add(new UsuarioEmpresaRol
            {
                EmpresaId = model.EmpresaId,
                UsuarioId = usuario.UsuarioId,
                RolId = model.RolId,
                Activo = true,
                FechaCreacion = ahora
            });

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "UsuarioEmpresaCreado",
                "UsuarioId " + usuario.UsuarioId + " creado para EmpresaId " + model.EmpresaId + ".",
                Request);
            // The final save stores the role row and the audit entry together.
            _db.SaveChanges();

            TempData["Mensaje"] = "Usuario creado y asignado correctamente.";
            return RedirectToAction("Details", new { id = model.EmpresaId });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaUsuarios.Editar")]
        public ActionResult CambiarAccesoUsuario(int empresaId, int usuarioId)
        {
            if (!PuedeAdministrarUsuarios(empresaId))
            {
                return AccesoDenegado("EmpresaUsuarios.Editar");
            }

            UsuarioEmpresa? relacion = _db.UsuariosEmpresas
                .Include(ue => ue.Usuario)
                .FirstOrDefault(ue => ue.EmpresaId == empresaId && ue.UsuarioId == usuarioId);
            if (relacion == null)
            {
                return HttpNotFound();
            }

            // Stops callers from removing their own access, matching the relation's UserName to
            // the authenticated name. It blocks only the active-to-inactive direction.
            if (relacion.Usuario.UserName == User.Identity.Name && relacion.Activo)
            {
                TempData["Error"] = "No puede quitar su propio acceso a la empresa activa.";
                return RedirectToAction("Details", new { id = empresaId });
            }

            // Reactivating a relation takes a user seat again, so it is checked against the
            // company's user limit. Deactivating is never limited.
            if (!relacion.Activo)
            {
                var validacion = new SaaSLimiteService(_db).PuedeCrearUsuario(empresaId, usuarioId);
                if (!validacion.Permitido)
                {
                    TempData["Error"] = validacion.Mensaje;
                    return RedirectToAction("Details", new { id = empresaId });
                }
            }

            // Toggles the relation. The audit action name and the message read the new value.
            relacion.Activo = !relacion.Activo;
            relacion.FechaModificacion = DateTime.Now;

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                relacion.Activo ? "AccesoEmpresaActivado" : "AccesoEmpresaDesactivado",
                "UsuarioId " + usuarioId + ", EmpresaId " + empresaId + ".",
                Request);
            _db.SaveChanges();
            TempData["Mensaje"] = relacion.Activo ? "Acceso activado." : "Acceso desactivado.";
            return RedirectToAction("Details", new { id = empresaId });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaUsuarios.Editar")]
        public ActionResult MarcarPrincipal(int empresaId, int usuarioId)
        {
            if (!PuedeAdministrarUsuarios(empresaId))
            {
                return AccesoDenegado("EmpresaUsuarios.Editar");
            }

            UsuarioEmpresa? relacion = _db.UsuariosEmpresas.FirstOrDefault(ue =>
                ue.EmpresaId == empresaId && ue.UsuarioId == usuarioId);
            if (relacion == null)
            {
                return HttpNotFound();
            }

            // Only this relation changes. The same user's relations with other companies keep
            // their own EsPrincipal value.
            relacion.EsPrincipal = true;
            relacion.FechaModificacion = DateTime.Now;

            _db.SaveChanges();
            TempData["Mensaje"] = "Empresa marcada como principal para el usuario.";
            return RedirectToAction("Details", new { id = empresaId });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permiso("EmpresaRoles.Editar")]
        public ActionResult ActualizarRol(int empresaId, int usuarioId, int rolId)
        {
            // Uses role-editing rights, which are separate from the user-editing rights used by
            // the actions above.
            if (!PuedeAdministrarRoles(empresaId))
            {
                return AccesoDenegado("EmpresaRoles.Editar");
            }

            // The user must be linked to the company, active or not, or the action returns 404.
            bool usuarioAsignado = _db.UsuariosEmpresas.Any(ue =>
                ue.EmpresaId == empresaId && ue.UsuarioId == usuarioId);
            if (!usuarioAsignado)
            {
                return HttpNotFound();
            }

            Rol? rol = _db.Roles.FirstOrDefault(r =>
                r.RolId == rolId && r.Activo && r.Nombre != "SuperAdministrador");
            if (rol == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // Loads every role row of the user in this company except SuperAdministrador rows,
            // whether active or not, so the loop can leave exactly one of them active.
            List<UsuarioEmpresaRol> roles = _db.UsuariosEmpresasRoles
                .Where(uer => uer.EmpresaId == empresaId && uer.UsuarioId == usuarioId && uer.Rol.Nombre != "SuperAdministrador")
                .ToList();

            // Example: the user has rows for roles 3 (active) and 5 (inactive) and rolId is 5, so
            // role 3 becomes inactive and role 5 active. With rolId 7, both rows become inactive
            // and a new row for 7 is added below.
            foreach (UsuarioEmpresaRol item in roles)
            {
                item.Activo = item.RolId == rolId;
            }

            // Reuses an existing row for the chosen role rather than adding a duplicate.
            if (!roles.Any(e => e.RolId == rolId))
            {
                _db.UsuariosEmpresasRoles.Add(new UsuarioEmpresaRol
                {
                    EmpresaId = empresaId,
                    UsuarioId = usuarioId,
                    RolId = rolId,
                    Activo = true,
                    FechaCreacion = DateTime.Now
                });
            }

            AuditoriaSeguridadService.Registrar(
                _db,
                ObtenerUsuarioActualId(),
                "RolEmpresaActualizado",
                "UsuarioId " + usuarioId + " recibió RolId " + rolId + " en EmpresaId " + empresaId + ".",
                Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Rol empresarial actualizado.";
            return RedirectToAction("Details", new { id = empresaId });
        }

        private EmpresaDetalleViewModel CrearDetalle(Empresa empresa)
        {
            // Loads all of the company's relations, active or not, ordered by user name.
            List<UsuarioEmpresa> relaciones = _db.UsuariosEmpresas
                .Include(ue => ue.Usuario)
                .Where(ue => ue.EmpresaId == empresa.EmpresaId)
                .OrderBy(ue => ue.Usuario.UserName)
                .ToList();

            // Maps each user id to a sorted, de-duplicated, comma-separated list of role names.
            // Only rows where both the assignment and the role are active count, so active rows
            // Ventas, Admin, Ventas give "Admin, Ventas". ToList runs the query first, so grouping
            // and string.Join happen in memory.
            Dictionary<int, string> roles = _db.UsuariosEmpresasRoles
                .Include(uer => uer.Rol)
                .Where(uer => uer.EmpresaId == empresa.EmpresaId && uer.Activo && uer.Rol.Activo)
                .ToList()
                .GroupBy(uer => uer.UsuarioId)
                .ToDictionary(
                    g => g.Key,
                    g => string.Join(", ", g.Select(x => x.Rol.Nombre).Distinct().OrderBy(x => x)));

            // Users with no active role get an empty string for Roles. A user shows as active only
            // when both the relation and the user account are active.
            return new EmpresaDetalleViewModel
            {
                Empresa = MapearEmpresa(empresa),
                ResumenConsumo = new SaaSLimiteService(_db).ObtenerResumenConsumo(empresa.EmpresaId),
                EsSuperAdministrador = TenantContext.EsSuperAdministrador(HttpContext),
                PuedeEditarUsuarios = PuedeAdministrarUsuarios(empresa.EmpresaId),
                PuedeEditarRoles = PuedeAdministrarRoles(empresa.EmpresaId),
                Usuarios = relaciones.Select(ue => new EmpresaUsuarioViewModel
                {
                    UsuarioId = ue.UsuarioId,
                    UserName = ue.Usuario.UserName,
                    NombreCompleto = ue.Usuario.NombreCompleto,
                    Email = ue.Usuario.Email,
                    Roles = roles.ContainsKey(ue.UsuarioId) ? roles[ue.UsuarioId] : string.Empty,
                    Activo = ue.Activo && ue.Usuario.Activo,
                    EsPrincipal = ue.EsPrincipal
                }).ToList()
            };
        }

        /// <summary>
        /// Super administrators need Empresas.Ver to see any company. Others need the company to be
        /// their current one plus either Empresas.Ver or EmpresaUsuarios.Ver. A super administrator
        /// without Empresas.Ver falls through to the same-company rule.
        /// </summary>
        private bool PuedeVerEmpresa(int empresaId)
        {
            if (TenantContext.EsSuperAdministrador(HttpContext) && PermisosUsuario.Tiene(HttpContext, "Empresas.Ver"))
            {
                return true;
            }

            int? empresaActualId = TenantContext.ObtenerEmpresaId(HttpContext);
            return empresaActualId.HasValue &&
                empresaActualId.Value == empresaId &&
                (PermisosUsuario.Tiene(HttpContext, "Empresas.Ver") || PermisosUsuario.Tiene(HttpContext, "EmpresaUsuarios.Ver"));
        }

        /// <summary>
        /// The permission is required first, even for super administrators. Then super
        /// administrators pass for any company and others only for their current one. The next two
        /// helpers follow the same pattern with their own permission.
        /// </summary>
        private bool PuedeEditarEmpresa(int empresaId)
        {
            if (!PermisosUsuario.Tiene(HttpContext, "Empresas.Editar"))
            {
                return false;
            }

            if (TenantContext.EsSuperAdministrador(HttpContext))
            {
                return true;
            }

            int? empresaActualId = TenantContext.ObtenerEmpresaId(HttpContext);
            return empresaActualId.HasValue && empresaActualId.Value == empresaId;
        }

        private bool PuedeAdministrarUsuarios(int empresaId)
        {
            if (!PermisosUsuario.Tiene(HttpContext, "EmpresaUsuarios.Editar"))
            {
                return false;
            }

            if (TenantContext.EsSuperAdministrador(HttpContext))
            {
                return true;
            }

            int? empresaActualId = TenantContext.ObtenerEmpresaId(HttpContext);
            return empresaActualId.HasValue && empresaActualId.Value == empresaId;
        }

        private bool PuedeAdministrarRoles(int empresaId)
        {
            if (!PermisosUsuario.Tiene(HttpContext, "EmpresaRoles.Editar"))
            {
                return false;
            }

            if (TenantContext.EsSuperAdministrador(HttpContext))
            {
                return true;
            }

            int? empresaActualId = TenantContext.ObtenerEmpresaId(HttpContext);
            return empresaActualId.HasValue && empresaActualId.Value == empresaId;
        }

        private void PrepararCatalogos(int? planSeleccionado)
        {
            // The catalogs are rebuilt on every call, so each path that renders the edit form
            // calls this first.
            ViewBag.EstadosSaaS = new SelectList(EstadosSaaS);
            ViewBag.OrigenesAlta = new SelectList(OrigenesAlta);
            // Active plans, plus the given plan even if inactive, so a company on a retired plan
            // still sees its plan selected. Ordered by Orden, then Nombre.
            ViewBag.PlanesSaaS = _db.PlanesSaaS
                .Where(p => p.Activo || (planSeleccionado.HasValue && p.PlanSaaSId == planSeleccionado.Value))
                .OrderBy(p => p.Orden)
                .ThenBy(p => p.Nombre)
                .Select(p => new PlanSaaSResumenViewModel
                {
                    PlanSaaSId = p.PlanSaaSId,
                    Codigo = p.Codigo,
                    Nombre = p.Nombre,
                    LimiteUsuarios = p.LimiteUsuarios,
                    LimiteLeads = p.LimiteLeads,
                    WhatsAppModo = p.WhatsAppModo,
                    WhatsAppEnabled = p.WhatsAppEnabled,
                    IAEnabled = p.IAEnabled,
                    PermiteLimitesPersonalizados = p.PermiteLimitesPersonalizados,
                    Activo = p.Activo
                })
                .ToList();
        }

        private void PrepararRoles()
        {
            // Grantable roles: the active ones except SuperAdministrador, sorted by name, with
            // RolId as the value.
            ViewBag.Roles = new SelectList(
                _db.Roles.Where(r => r.Activo && r.Nombre != "SuperAdministrador").OrderBy(r => r.Nombre).ToList(),
                "RolId",
                "Nombre");
        }

        private void PrepararUsuariosYRoles(int empresaId)
        {
            // Callers who are not super administrators get an empty list and enter a user name
            // instead.
            List<Usuario> usuarios = new List<Usuario>();
            if (TenantContext.EsSuperAdministrador(HttpContext))
            {
                // Kept as an IQueryable so that Contains becomes a subquery in the same SQL. Users
                // already linked to the company, even inactively, are left out of the list.
                IQueryable<int> asignados = _db.UsuariosEmpresas
                    .Where(ue => ue.EmpresaId == empresaId)
                    .Select(ue => ue.UsuarioId);

                usuarios = _db.Usuarios
                    .Where(u => u.Activo && !asignados.Contains(u.UsuarioId))
                    .OrderBy(u => u.UserName)
                    .ToList();
            }

            // The display text joins the user name with the first and last name.
            ViewBag.Usuarios = new SelectList(
                usuarios.Select(u => new { u.UsuarioId, Nombre = u.UserName + " — " + u.Nombre + " " + u.Apellido }),
                "UsuarioId",
                "Nombre");
            PrepararRoles();
        }

        /// <summary>
        /// Copies every editable field, plus the plan name or "Sin plan". The result feeds both the
        /// edit form and the company section of the details view.
        /// </summary>
        private static EmpresaEditarViewModel MapearEmpresa(Empresa e)
        {
            return new EmpresaEditarViewModel
            {
                EmpresaId = e.EmpresaId,
                NombreComercial = e.NombreComercial,
                RazonSocial = e.RazonSocial,
                RUC = e.RUC,
                Email = e.Email,
                Telefono = e.Telefono,
                WhatsApp = e.WhatsApp,
                Dominio = e.Dominio,
                Subdominio = e.Subdominio,
                UrlBase = e.UrlBase,
                LogoUrl = e.LogoUrl,
                EstadoSaaS = e.EstadoSaaS,
                OrigenAlta = e.OrigenAlta,
                PlanSaaSId = e.PlanSaaSId,
                PlanNombre = e.PlanSaaS == null ? "Sin plan" : e.PlanSaaS.Nombre,
                LimiteUsuarios = e.LimiteUsuarios,
                LimiteLeads = e.LimiteLeads,
                LimiteMensajesWhatsAppMensual = e.LimiteMensajesWhatsAppMensual,
                IAEnabled = e.IAEnabled,
                WhatsAppEnabled = e.WhatsAppEnabled,
                PermiteAutoservicio = e.PermiteAutoservicio,
                RequiereVerificacion = e.RequiereVerificacion,
                Activo = e.Activo
            };
        }

        /// <summary>
        /// Fields any editor may change. NombreComercial is trimmed directly; the rest go through
        /// Limpiar, so blank values are stored as null.
        /// </summary>
        private static void AplicarCamposBasicos(Empresa e, EmpresaEditarViewModel m)
        {
            e.NombreComercial = m.NombreComercial.Trim();
            e.RazonSocial = Limpiar(m.RazonSocial);
            e.RUC = Limpiar(m.RUC);
            e.Email = Limpiar(m.Email);
            e.Telefono = Limpiar(m.Telefono);
            e.WhatsApp = Limpiar(m.WhatsApp);
            e.Dominio = Limpiar(m.Dominio);
            e.Subdominio = Limpiar(m.Subdominio);
            e.UrlBase = Limpiar(m.UrlBase);
            e.LogoUrl = Limpiar(m.LogoUrl);
        }

        /// <summary>
        /// Plan-bound values come from the plan unless it allows custom limits, in which case the
        /// posted values are used. A plan with LimiteUsuarios 5 and no custom limits stores 5
        /// whatever was posted. The monthly WhatsApp limit, autoservice, verification, state,
        /// origin and Activo always come from the form.
        /// </summary>
        private static void AplicarCamposSaaS(Empresa e, EmpresaEditarViewModel m, PlanSaaS plan)
        {
            e.EstadoSaaS = m.EstadoSaaS;
            e.OrigenAlta = m.OrigenAlta;
            e.PlanSaaSId = plan.PlanSaaSId;
            e.PlanCodigo = plan.Codigo;
            e.LimiteUsuarios = plan.PermiteLimitesPersonalizados ? m.LimiteUsuarios : plan.LimiteUsuarios;
            e.LimiteLeads = plan.PermiteLimitesPersonalizados ? m.LimiteLeads : plan.LimiteLeads;
            e.LimiteMensajesWhatsAppMensual = m.LimiteMensajesWhatsAppMensual;
            e.IAEnabled = plan.PermiteLimitesPersonalizados ? m.IAEnabled : plan.IAEnabled;
            e.WhatsAppEnabled = plan.PermiteLimitesPersonalizados ? m.WhatsAppEnabled : plan.WhatsAppEnabled;
            e.PermiteAutoservicio = m.PermiteAutoservicio;
            e.RequiereVerificacion = m.RequiereVerificacion;
            e.Activo = m.Activo;
        }

        private void ValidarCatalogos(EmpresaEditarViewModel model)
        {
            // Exact, case-sensitive match against the catalogs, so a null or differently cased
            // value fails.
            if (!EstadosSaaS.Contains(model.EstadoSaaS))
            {
                ModelState.AddModelError("EstadoSaaS", "Seleccione un estado válido.");
            }

            if (!OrigenesAlta.Contains(model.OrigenAlta))
            {
                ModelState.AddModelError("OrigenAlta", "Seleccione un origen válido.");
            }
        }

        /// <summary>
        /// Returns null when no id was posted, or when the plan is missing or inactive. An inactive
        /// plan is accepted only when it is the company's current plan, passed in planActualId.
        /// </summary>
        private PlanSaaS? ObtenerPlanParaEmpresa(int? planSaaSId, int? planActualId = null)
        {
            if (!planSaaSId.HasValue)
            {
                return null;
            }

            return _db.PlanesSaaS.FirstOrDefault(p =>
                p.PlanSaaSId == planSaaSId.Value &&
                (p.Activo || (planActualId.HasValue && p.PlanSaaSId == planActualId.Value)));
        }

        private void ValidarPlanEmpresa(EmpresaEditarViewModel model, PlanSaaS? plan)
        {
            // Each failure returns early, so the later checks always have a plan.
            if (!model.PlanSaaSId.HasValue)
            {
                ModelState.AddModelError("PlanSaaSId", "Seleccione un plan contratado.");
                return;
            }

            if (plan == null)
            {
                ModelState.AddModelError("PlanSaaSId", "El plan no existe o no está disponible para nuevas asignaciones.");
                return;
            }

            // With custom limits, an empty limit means unlimited, and zero or negative values are
            // rejected.
            if (plan.PermiteLimitesPersonalizados)
            {
                if (model.LimiteUsuarios.HasValue && model.LimiteUsuarios.Value <= 0)
                {
                    ModelState.AddModelError("LimiteUsuarios", "El límite debe ser mayor a cero o quedar vacío como ilimitado.");
                }

                if (model.LimiteLeads.HasValue && model.LimiteLeads.Value <= 0)
                {
                    ModelState.AddModelError("LimiteLeads", "El límite debe ser mayor a cero o quedar vacío como ilimitado.");
                }
            }

            // Counts relations whose own Activo flag is set, without checking the user's flag, and
            // counts the company's active leads.
            int usuariosActuales = _db.UsuariosEmpresas.Count(ue => ue.EmpresaId == model.EmpresaId && ue.Activo);
            int leadsActuales = _db.Leads.Count(l => l.EmpresaId == model.EmpresaId && l.Activo);

            // Enterprise plans skip both usage checks.
            if (!plan.EsEnterprise)
            {
                if (plan.PermiteLimitesPersonalizados)
                {
                    // Example: with 5 active users, a custom limit of 3 is rejected, while 5 or an
                    // empty limit is accepted.
                    if (model.LimiteUsuarios.HasValue && model.LimiteUsuarios.Value < usuariosActuales)
                    {
                        ModelState.AddModelError(
                            "LimiteUsuarios",
                            "La empresa ya tiene " + usuariosActuales + " usuarios activos, por lo que el límite no puede ser menor.");
                    }

                    if (model.LimiteLeads.HasValue && model.LimiteLeads.Value < leadsActuales)
                    {
                        ModelState.AddModelError(
                            "LimiteLeads",
                            "La empresa ya tiene " + leadsActuales + " leads activos, por lo que el límite no puede ser menor.");
                    }

                    // Returns here because the posted limits replace the plan's own limits, which
                    // are therefore not checked.
                    return;
                }

                // Without custom limits, the plan's fixed limits must fit current usage, and a
                // null plan limit counts as unlimited. These errors are attached to the plan
                // field.
                if (plan.LimiteUsuarios.HasValue && plan.LimiteUsuarios.Value < usuariosActuales)
                {
                    ModelState.AddModelError(
                        "PlanSaaSId",
                        "El plan seleccionado no puede aplicarse porque la empresa ya tiene " + usuariosActuales + " usuarios activos.");
                }

                if (plan.LimiteLeads.HasValue && plan.LimiteLeads.Value < leadsActuales)
                {
                    ModelState.AddModelError(
                        "PlanSaaSId",
                        "El plan seleccionado no puede aplicarse porque la empresa ya tiene " + leadsActuales + " leads activos.");
                }
            }
        }

        private ActionResult AccesoDenegado(string permiso)
        {
            // Passes the missing permission's name to the Account controller's AccesoDenegado
            // action as a route value.
            return RedirectToAction("AccesoDenegado", "Account", new { permiso });
        }

        private int? ObtenerUsuarioActualId()
        {
            // Finds the signed-in user's id by user name for audit entries. Returns null when no
            // user row matches.
            return _db.Usuarios.Where(u => u.UserName == User.Identity.Name).Select(u => (int?)u.UsuarioId).FirstOrDefault();
        }

        private static string? Limpiar(string? valor)
        {
            // Blank or whitespace-only input becomes null, and anything else is trimmed, so "  abc
            // " gives "abc".
            return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the controller's context only when managed resources are being
                // released.
                _db.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
