using System.Collections.Generic;
using System.Linq;
using System.Web;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Security
{
    /// <summary>
    /// Resuelve los permisos del usuario en la empresa activa: roles activos del usuario en esa
    /// empresa (solo mientras su acceso a ella esté activo), sus concesiones activas y los permisos
    /// activos, comparados por Codigo ("Modulo.Accion"). El rol SuperAdministrador vale en
    /// cualquier empresa.
    /// </summary>
    public static class PermisosUsuario
    {
        public static bool Tiene(HttpContextBase httpContext, string codigoPermiso)
        {
            const string clave = "PermisosUsuario.Codigos";
            var codigos = httpContext.Items[clave] as HashSet<string>;
            if (codigos == null)
            {
                int? usuarioId = TenantContext.ObtenerUsuarioId(httpContext);
                using (var db = new CrmDbContext())
                {
                    codigos = usuarioId.HasValue
                        ? ObtenerCodigos(db, usuarioId.Value, TenantContext.ObtenerEmpresaId(httpContext))
                        : new HashSet<string>();
                }

                httpContext.Items[clave] = codigos;
            }

            return codigos.Contains(codigoPermiso);
        }

        public static HashSet<string> ObtenerCodigos(CrmDbContext db, int usuarioId, int? empresaId)
        {
            bool superAdministrador = TenantContext.EsSuperAdministrador(db, usuarioId);
            bool accesoActivo = db.UsuariosEmpresas.Any(ue => ue.UsuarioId == usuarioId && ue.EmpresaId == empresaId && ue.Activo);
            // A super administrator (by either link table, as EsSuperAdministrador decides) gets that
            // role's grants in every company.
            var rolesIds = db.Roles
                .Where(r => r.Activo
                    && ((superAdministrador && r.Nombre == "SuperAdministrador")
                        || (accesoActivo && r.UsuariosEmpresas.Any(uer => uer.UsuarioId == usuarioId && uer.EmpresaId == empresaId && uer.Activo))))
                .Select(r => r.RolId);

            return new HashSet<string>(db.RolesPermisos
                .Where(rp => rp.Activo && rp.Permiso.Activo && rolesIds.Contains(rp.RolId))
                .Select(rp => rp.Permiso.Codigo)
                .Distinct()
                .ToList());
        }
    }
}
