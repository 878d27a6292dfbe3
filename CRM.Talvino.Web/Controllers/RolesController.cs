/*
 * Manages roles and their permissions, with every action reading and writing one database context
 * per controller. Create and Edit check that the trimmed name is unique. Permisos shows active
 * permissions grouped by module and, on post, switches or adds role-permission rows to match the
 * submitted checkboxes. Each write queues a security audit entry on the same context, so one
 * SaveChanges stores both. The Administrador role stays active, keeps its name and receives every
 * active permission.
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
using CRM.Talvino.Web.ViewModels;

namespace CRM.Talvino.Web.Controllers
{
    [Permiso("Roles.Ver")]
    [SuperAdministrador]
    public class RolesController : Controller
    {
        private readonly CrmDbContext _db = new CrmDbContext();

        public ActionResult Index()
        {
            // Roles are loaded first and then projected in memory, so each role's two counts run
            // as separate queries. Users count only when both the assignment and the user are
            // active; permissions count only when both the link and the permission are active.
            var roles = _db.Roles
                .OrderBy(r => r.Nombre)
                .ToList()
                .Select(r => new RolListaViewModel
                {
                    RolId = r.RolId,
                    Nombre = r.Nombre,
                    Descripcion = r.Descripcion,
                    Activo = r.Activo,
                    Usuarios = _db.UsuariosEmpresasRoles.Count(ur => ur.RolId == r.RolId && ur.Activo && ur.Usuario.Activo),
                    Permisos = _db.RolesPermisos.Count(rp => rp.RolId == r.RolId && rp.Activo && rp.Permiso.Activo)
                })
                .ToList();
            return View(roles);
        }

        [Permiso("Roles.Crear")]
        public ActionResult Create()
        {
            return View(new RolEditarViewModel { Activo = true });
        }

        [HttpPost, ValidateAntiForgeryToken, Permiso("Roles.Crear")]
        public ActionResult Create(RolEditarViewModel model)
        {
            // The duplicate check compares the trimmed name, the same form that is stored below,
            // so "Ventas " collides with an existing "Ventas".
            if (!string.IsNullOrWhiteSpace(model.Nombre) && _db.Roles.Any(r => r.Nombre == model.Nombre.Trim()))
            {
                ModelState.AddModelError(nameof(model.Nombre), "El rol ya existe.");
            }
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            var rol = new Rol
            {
                Nombre = model.Nombre.Trim(),
                Descripcion = Limpiar(model.Descripcion),
                Activo = model.Activo,
                FechaCreacion = DateTime.Now
            };
            _db.Roles.Add(rol);

            // The audit entry is queued before SaveChanges so the role and its record are written
            // together. RolId is filled in only by that save, which is why the redirect comes
            // after it.
            AuditoriaSeguridadService.Registrar(_db, ObtenerUsuarioActualId(), "RolCreado", "Rol creado: " + rol.Nombre + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Rol creado. Ahora asigne sus permisos.";
            return RedirectToAction("Permisos", new { id = rol.RolId });
        }

        [Permiso("Roles.Editar")]
        public ActionResult Edit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            Rol rol = _db.Roles.Find(id.Value);
            if (rol == null)
            {
                return HttpNotFound();
            }
            return View(new RolEditarViewModel
            {
                RolId = rol.RolId,
                Nombre = rol.Nombre,
                Descripcion = rol.Descripcion,
                Activo = rol.Activo
            });
        }

        [HttpPost, ValidateAntiForgeryToken, Permiso("Roles.Editar")]
        public ActionResult Edit(RolEditarViewModel model)
        {
            Rol rol = _db.Roles.Find(model.RolId);
            if (rol == null)
            {
                return HttpNotFound();
            }

            // Limpiar turns a blank name into null, which skips the duplicate check. The query
            // excludes the role's own id, so a role can keep its current name.
            string nombre = Limpiar(model.Nombre);
            if (nombre != null && _db.Roles.Any(r => r.RolId != model.RolId && r.Nombre == nombre))
            {
                ModelState.AddModelError(nameof(model.Nombre), "El rol ya existe.");
            }
            // The guard tests the stored name, so a role already called Administrador can be
            // neither deactivated nor renamed. Because the new name is trimmed first, submitting "
            // Administrador " still passes.
            if (rol.Nombre == "Administrador" && (!model.Activo || nombre != "Administrador"))
            {
                ModelState.AddModelError(string.Empty, "El rol Administrador no puede desactivarse ni renombrarse.");
            }
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            rol.Nombre = nombre;
            rol.Descripcion = Limpiar(model.Descripcion);
            rol.Activo = model.Activo;
            rol.FechaModificacion = DateTime.Now;
            AuditoriaSeguridadService.Registrar(_db, ObtenerUsuarioActualId(), "RolEditado", "Rol actualizado: " + rol.Nombre + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Rol actualizado correctamente.";
            return RedirectToAction("Index");
        }

        [Permiso("Roles.Editar")]
        public ActionResult Permisos(int id)
        {
            var rol = _db.Roles.Find(id);
            if (rol == null)
            {
                return HttpNotFound();
            }
            return View(CrearModeloPermisos(rol));
        }

        [HttpPost, ValidateAntiForgeryToken, Permiso("Roles.Editar")]
        public ActionResult Permisos(int id, int[] permisosSeleccionados)
        {
            var rol = _db.Roles.Find(id);
            if (rol == null)
            {
                return HttpNotFound();
            }

            // An empty submission arrives as null. Treating it as an empty array means saving
            // deactivates every link of the role.
            permisosSeleccionados = permisosSeleccionados ?? new int[0];
            var permisosValidos = _db.Permisos
                .Where(p => p.Activo)
                .Select(p => p.PermisoId)
                .ToArray();
            // Any id that is not an active permission makes the whole request fail rather than
            // being silently dropped.
            if (permisosSeleccionados.Any(p => !permisosValidos.Contains(p)))
            {
                ModelState.AddModelError(string.Empty, "La selección contiene permisos no válidos.");
            }
            // Administrador is forced to the full set of active permissions after validation, so
            // its checkboxes are ignored but invalid ids still report an error.
            if (rol.Nombre == "Administrador")
            {
                permisosSeleccionados = permisosValidos;
            }
            if (!ModelState.IsValid)
            {
                // On error the view is rebuilt from the submitted ids, so the user's ticks are
                // kept.
                return View(CrearModeloPermisos(rol, permisosSeleccionados));
            }

            // Existing links are switched on or off rather than deleted, and only ids with no row
            // get a new one. For example, rows for 1 (active) and 2 (inactive) with the selection
            // {2, 3} leave 1 inactive, reactivate 2 and insert 3.
            List<RolPermiso> existentes = _db.RolesPermisos
                .Where(rp => rp.RolId == id)
                .ToList();
            foreach (RolPermiso rel in existentes)
            {
                rel.Activo = permisosSeleccionados.Contains(rel.PermisoId);
            }
            foreach (int permisoId in permisosSeleccionados.Where(p => existentes.All(e => e.PermisoId != p)))
            {
                _db.RolesPermisos.Add(new RolPermiso
                {
                    RolId = id,
                    PermisoId = permisoId,
                    Activo = true,
                    FechaCreacion = DateTime.Now
                });
            }
            AuditoriaSeguridadService.Registrar(_db, ObtenerUsuarioActualId(), "CambioPermisos", "Permisos actualizados para el rol " + rol.Nombre + ".", Request);
            _db.SaveChanges();
            TempData["Mensaje"] = "Permisos actualizados correctamente.";
            return RedirectToAction("Index");
        }

        private RolPermisosViewModel CrearModeloPermisos(Rol rol, int[] seleccionados = null)
        {
            // Without an explicit selection, the role's currently active links decide which
            // options are ticked; with one, the submitted ids decide.
            var activos = seleccionados ?? _db.RolesPermisos
                .Where(rp => rp.RolId == rol.RolId && rp.Activo)
                .Select(rp => rp.PermisoId)
                .ToArray();
            var permisos = _db.Permisos
                .Where(p => p.Activo)
                .OrderBy(p => p.Modulo)
                .ThenBy(p => p.Accion)
                .ToList();
            return new RolPermisosViewModel
            {
                RolId = rol.RolId,
                Rol = rol.Nombre,
                Modulos = permisos.GroupBy(p => p.Modulo).Select(g => new ModuloPermisosViewModel
                {
                    Modulo = g.Key,
                    Permisos = g.Select(p => new OpcionPermisoViewModel
                    {
                        PermisoId = p.PermisoId,
                        Codigo = p.Codigo,
                        Accion = p.Accion,
                        Descripcion = p.Descripcion,
                        Seleccionado = activos.Contains(p.PermisoId)
                    }).ToList()
                }).ToList()
            };
        }

        private int? ObtenerUsuarioActualId()
        {
            // The int? cast makes FirstOrDefault return null instead of 0 when no user has the
            // signed-in name, and that null is what the audit entry receives.
            return _db.Usuarios
                .Where(u => u.UserName == User.Identity.Name)
                .Select(u => (int?)u.UsuarioId)
                .FirstOrDefault();
        }

        private static string Limpiar(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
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
