using System.Collections.Generic;
using System.Linq;
using System.Web;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Security
{
    /// <summary>
    /// Empresa activa (tenant) del usuario autenticado. Se guarda en la sesión; si la sesión se
    /// perdió con la cookie todavía vigente, se vuelve a elegir la empresa principal.
    /// </summary>
    public static class TenantContext
    {
        private const string ClaveEmpresa = "TenantContext.EmpresaId";

        /// <summary>
        /// Elige la empresa inicial: la principal entre las membresías activas, o la primera.
        /// Devuelve null cuando el usuario no tiene ninguna empresa activa asignada.
        /// </summary>
        public static int? InicializarEmpresa(HttpContextBase httpContext, int usuarioId)
        {
            int? empresaId;
            using (var db = new CrmDbContext())
            {
                empresaId = db.UsuariosEmpresas
                    .Where(ue => ue.UsuarioId == usuarioId && ue.Activo)
                    .OrderByDescending(ue => ue.EsPrincipal)
                    .ThenBy(ue => ue.EmpresaId)
                    .Select(ue => (int?)ue.EmpresaId)
                    .FirstOrDefault();
            }

            Guardar(httpContext, empresaId);
            return empresaId;
        }

        /// <summary>
        /// Cambia a una empresa en la que el usuario tiene acceso activo; un super administrador
        /// puede entrar en cualquier empresa existente.
        /// </summary>
        public static bool CambiarEmpresa(HttpContextBase httpContext, int empresaId)
        {
            int? usuarioId = ObtenerUsuarioId(httpContext);
            if (!usuarioId.HasValue) return false;

            using (var db = new CrmDbContext())
            {
                bool permitido = db.UsuariosEmpresas.Any(ue => ue.UsuarioId == usuarioId.Value && ue.EmpresaId == empresaId && ue.Activo)
                    || (EsSuperAdministrador(db, usuarioId.Value) && db.Empresas.Any(e => e.EmpresaId == empresaId));
                if (!permitido) return false;
            }

            Guardar(httpContext, empresaId);
            // Los permisos ya leídos en esta petición son los de la empresa anterior.
            httpContext.Items.Remove("PermisosUsuario.Codigos");
            return true;
        }

        public static int? ObtenerEmpresaId(HttpContextBase httpContext)
        {
            if (httpContext.Session != null && httpContext.Session[ClaveEmpresa] is int empresaId)
            {
                return empresaId;
            }

            int? usuarioId = ObtenerUsuarioId(httpContext);
            return usuarioId.HasValue ? InicializarEmpresa(httpContext, usuarioId.Value) : null;
        }

        /// <summary>
        /// Estado del tenant para la petición actual; null cuando no hay usuario autenticado.
        /// </summary>
        public static EstadoTenant ObtenerEstado(HttpContextBase httpContext)
        {
            if (!ObtenerUsuarioId(httpContext).HasValue) return null;

            int? empresaId = ObtenerEmpresaId(httpContext);
            using (var db = new CrmDbContext())
            {
                return new EstadoTenant
                {
                    EmpresaActual = empresaId.HasValue ? db.Empresas.FirstOrDefault(e => e.EmpresaId == empresaId.Value) : null,
                    EsSuperAdministrador = EsSuperAdministrador(httpContext)
                };
            }
        }

        public static bool EsSuperAdministrador(HttpContextBase httpContext)
        {
            const string clave = "TenantContext.EsSuperAdministrador";
            if (httpContext.Items[clave] is bool valor) return valor;

            int? usuarioId = ObtenerUsuarioId(httpContext);
            using (var db = new CrmDbContext())
            {
                valor = usuarioId.HasValue && EsSuperAdministrador(db, usuarioId.Value);
            }

            httpContext.Items[clave] = valor;
            return valor;
        }

        /// <summary>
        /// The role counts when it is active and linked to the user in any company, or through the
        /// legacy global user-role table.
        /// </summary>
        public static bool EsSuperAdministrador(CrmDbContext db, int usuarioId)
        {
            return db.UsuariosEmpresasRoles.Any(uer => uer.UsuarioId == usuarioId && uer.Activo && uer.Rol.Activo && uer.Rol.Nombre == "SuperAdministrador")
                || db.UsuariosRoles.Any(ur => ur.UsuarioId == usuarioId && ur.Activo && ur.Rol.Activo && ur.Rol.Nombre == "SuperAdministrador");
        }

        public static void Limpiar(HttpContextBase httpContext)
        {
            httpContext.Session?.Remove(ClaveEmpresa);
        }

        /// <summary>
        /// Empresas que el usuario puede elegir en el selector del menú.
        /// </summary>
        public static IList<Empresa> EmpresasDisponibles(HttpContextBase httpContext)
        {
            int? usuarioId = ObtenerUsuarioId(httpContext);
            if (!usuarioId.HasValue) return new List<Empresa>();

            bool superAdministrador = EsSuperAdministrador(httpContext);
            using (var db = new CrmDbContext())
            {
                return db.Empresas
                    .Where(e => superAdministrador || e.Usuarios.Any(ue => ue.UsuarioId == usuarioId.Value && ue.Activo))
                    .OrderBy(e => e.EmpresaId)
                    .ToList();
            }
        }

        /// <summary>
        /// Id of the active user named by the authentication cookie, looked up once per request.
        /// </summary>
        public static int? ObtenerUsuarioId(HttpContextBase httpContext)
        {
            const string clave = "TenantContext.UsuarioActual";
            if (httpContext.User == null || !httpContext.User.Identity.IsAuthenticated) return null;
            if (httpContext.Items.Contains(clave)) return (int?)httpContext.Items[clave];

            string nombre = httpContext.User.Identity.Name;
            int? usuarioId;
            using (var db = new CrmDbContext())
            {
                usuarioId = db.Usuarios.Where(u => u.Activo && u.UserName == nombre).Select(u => (int?)u.UsuarioId).FirstOrDefault();
            }

            httpContext.Items[clave] = usuarioId;
            return usuarioId;
        }

        private static void Guardar(HttpContextBase httpContext, int? empresaId)
        {
            if (httpContext.Session == null) return;
            if (empresaId.HasValue)
            {
                httpContext.Session[ClaveEmpresa] = empresaId.Value;
            }
            else
            {
                httpContext.Session.Remove(ClaveEmpresa);
            }
        }
    }

    /// <summary>
    /// Estado del tenant de la petición: la empresa elegida (null si no hay) y si el usuario es
    /// super administrador.
    /// </summary>
    public class EstadoTenant
    {
        public Empresa EmpresaActual { get; set; }
        public bool EsSuperAdministrador { get; set; }
    }
}
