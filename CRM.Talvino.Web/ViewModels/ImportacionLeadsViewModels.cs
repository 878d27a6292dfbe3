using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace CRM.Talvino.Web.ViewModels
{
    /// <summary>Formulario de la etapa 1: técnico elige producto/campaña y sube el XLSX.</summary>
    public class ImportacionLeadsViewModel
    {
        /// <summary>
        /// Producto sobre el que se captan los leads. Requerido igual que en la carga
        /// manual de un lead: sin él la importación ni siquiera muestra vista previa.
        /// </summary>
        [Display(Name = "Producto")]
        [Range(1, int.MaxValue, ErrorMessage = "Seleccione un producto.")]
        public int ProductoId { get; set; }

        /// <summary>
        /// Optional: a lead can be imported without a campaign.
        /// </summary>
        [Display(Name = "Campaña")]
        public int? CampanaId { get; set; }

        [Required(ErrorMessage = "Seleccione un archivo XLSX.")]
        [Display(Name = "Archivo Excel")]
        public HttpPostedFileBase Archivo { get; set; }
    }

    /// <summary>Lote validado que se confirma o cancela en la etapa intermedia.</summary>
    public class LoteImportacionLeadsViewModel
    {
        /// <summary>
        /// Ids are kept so the confirm step imports into the same company, product and campaign as
        /// the preview.
        /// </summary>
        public int EmpresaId { get; set; }

        public int ProductoId { get; set; }

        public int? CampanaId { get; set; }

        public string Producto { get; set; }

        public string Campana { get; set; }

        public string NombreArchivo { get; set; }

        /// <summary>
        /// Validated rows shown for confirmation before anything is saved.
        /// </summary>
        public IList<FilaImportacionLeadViewModel> Filas { get; set; }
    }

    /// <summary>
    /// Una fila del archivo ya validada; Motivo vacío significa que se puede importar.
    /// </summary>
    public class FilaImportacionLeadViewModel
    {
        public int NumeroFila { get; set; }
        public string NombreEmpresa { get; set; }
        public string Rubro { get; set; }
        public string Ciudad { get; set; }
        public string Departamento { get; set; }
        public string Pais { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public string WhatsApp { get; set; }
        public string Email { get; set; }
        public string SitioWeb { get; set; }
        public string Facebook { get; set; }
        public string Instagram { get; set; }
        public string LinkedIn { get; set; }
        public string Fuente { get; set; }
        public string Prioridad { get; set; }
        public int EstadoLeadId { get; set; }
        public string Estado { get; set; }
        public string Observaciones { get; set; }
        public string Motivo { get; set; }
        public bool Importable { get; set; }
    }
}
