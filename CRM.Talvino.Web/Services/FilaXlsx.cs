using System.Collections.Generic;
using System.IO.Compression;

namespace CRM.Talvino.Web.Services
{
    /// <summary>Fila ya leída, sin ninguna conversión de tipos aplicada.</summary>
    public sealed class FilaXlsx
    {
        public int Numero { get; set; }

        /// <summary>Nombre de columna (el encabezado del Excel) -> texto de la celda.</summary>
        public IDictionary<string, string> Valores { get; set; }
    }
}
