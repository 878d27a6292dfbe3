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
}
