/*
 * AI service contract: a connection test, and lead analysis from a text context.
 */
using System.Threading.Tasks;

namespace CRM.Talvino.Web.Services
{
    public interface IServicioIA
    {
        Task<ResultadoServicioIA> ProbarConexionAsync();
        Task<ResultadoAnalisisLeadIA> AnalizarLeadAsync(string contexto);
    }
}
