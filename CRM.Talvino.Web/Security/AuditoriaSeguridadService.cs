using System;
using System.Linq;
using System.Web;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Security
{
    /// <summary>
    /// Agrega una fila de auditoría de seguridad al contexto sin guardarla: el llamador la guarda
    /// junto con sus propios cambios.
    /// </summary>
    public static class AuditoriaSeguridadService
    {
        /// <summary>
        /// The company is the active tenant of the request; before there is one (a login), it is
        /// the user's main company, and company 1 when no user is known.
        /// </summary>
        public static void Registrar(CrmDbContext db, int? usuarioId, string evento, string descripcion, HttpRequestBase request)
        {
            int? empresaId = request == null ? null : TenantContext.ObtenerEmpresaId(request.RequestContext.HttpContext);
            if (!empresaId.HasValue && usuarioId.HasValue)
            {
                empresaId = db.UsuariosEmpresas
                    .Where(ue => ue.UsuarioId == usuarioId.Value)
                    .OrderByDescending(ue => ue.Activo)
                    .ThenByDescending(ue => ue.EsPrincipal)
                    .Select(ue => (int?)ue.EmpresaId)
                    .FirstOrDefault();
            }

            Registrar(db, empresaId ?? 1, usuarioId, evento, descripcion, request);
        }

        public static void Registrar(CrmDbContext db, int empresaId, int? usuarioId, string evento, string descripcion, HttpRequestBase request = null)
        {
            db.AuditoriasSeguridad.Add(new AuditoriaSeguridad
            {
                EmpresaId = empresaId,
                UsuarioId = usuarioId,
                Evento = evento,
                Descripcion = Recortar(descripcion, 1000),
                Fecha = DateTime.Now,
                Ip = Recortar(request?.UserHostAddress, 64),
                UserAgent = Recortar(request?.UserAgent, 500)
            });
        }

        private static string Recortar(string valor, int largo)
        {
            return valor != null && valor.Length > largo ? valor.Substring(0, largo) : valor;
        }
    }
}
