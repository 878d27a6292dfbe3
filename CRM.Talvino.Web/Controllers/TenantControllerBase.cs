using System.Web.Mvc;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Web.Controllers
{
    /// <summary>
    /// Base de los controladores que trabajan sobre la empresa activa. EmpresaActivaFilter
    /// redirige antes de la acción cuando no hay empresa, así que aquí siempre existe.
    /// </summary>
    public abstract class TenantControllerBase : Controller
    {
        protected int EmpresaIdActual
        {
            get { return TenantContext.ObtenerEmpresaId(HttpContext).Value; }
        }
    }
}
