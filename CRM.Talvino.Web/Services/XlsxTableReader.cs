/*
 * Reads the first worksheet of an .xlsx package into rows keyed by header text, using ZipArchive
 * and LINQ to XML. Leer opens the package, loads the shared-strings table, finds the first sheet's
 * path through the workbook and its relationships part, and then parses each row's cells by column
 * index. The first non-blank row is used as the header row. Every later row becomes a FilaXlsx
 * whose values are looked up case-insensitively by header, and rows that end up blank are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Lector mínimo de la primera hoja de archivos .xlsx.
    /// Usa solo clases incluidas en .NET Framework 4.8 y no requiere paquetes externos.
    /// </summary>
    public sealed class XlsxTableReader
    {
        /// <summary>
        /// SpreadsheetML element namespace, used for row, c, v, t, si and sheet elements.
        /// </summary>
        private static readonly XNamespace Spreadsheet =
            "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the r:id attribute on sheet elements in workbook.xml.
        /// </summary>
        private static readonly XNamespace RelacionesDocumento =
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Namespace of the Relationship elements inside the .rels part.
        /// </summary>
        private static readonly XNamespace RelacionesPaquete =
            "http://schemas.openxmlformats.org/package/2006/relationships";

        public IList<FilaXlsx> Leer(Stream archivo)
        {
            // leaveOpen keeps the caller's stream open after the archive is disposed, so the
            // caller still owns it.
            using (var zip = new ZipArchive(archivo, ZipArchiveMode.Read, leaveOpen: true))
            {
                var compartidos = LeerTextosCompartidos(zip);
                var hoja = ObtenerEntrada(zip, ObtenerRutaPrimeraHoja(zip));
                if (hoja == null)
                {
                    throw new InvalidDataException("El archivo no contiene una hoja de cálculo válida.");
                }

                XDocument documento;
                using (var stream = hoja.Open())
                {
                    documento = XDocument.Load(stream);
                }

                var filas = new List<Tuple<int, IDictionary<int, string>>>();
                foreach (var rowElement in documento.Descendants(Spreadsheet + "row"))
                {
                    // Uses the row's r attribute when present. Otherwise it falls back to the
                    // count of non-blank rows kept so far plus one, which can differ from the
                    // sheet's row number.
                    int numero = (int?)rowElement.Attribute("r") ?? filas.Count + 1;
                    var celdas = new Dictionary<int, string>();
                    foreach (var cellElement in rowElement.Elements(Spreadsheet + "c"))
                    {
                        int indice = ObtenerIndiceColumna((string)cellElement.Attribute("r"));
                        // A cell with no r attribute gets index -1, and a later cell of the same
                        // row replaces its value.
                        celdas[indice] = LeerValorCelda(cellElement, compartidos);
                    }

                    // Rows with no non-blank cell are skipped here, so the header is the first row
                    // that has any text.
                    if (celdas.Values.Any(v => !string.IsNullOrWhiteSpace(v)))
                    {
                        filas.Add(Tuple.Create(numero, (IDictionary<int, string>)celdas));
                    }
                }

                if (filas.Count == 0)
                {
                    return new List<FilaXlsx>();
                }

                // Header cells that are blank are ignored, and their columns are not exported.
                // Duplicate header text after trimming makes the later ToDictionary throw
                // ArgumentException, which Previsualizar reports as repeated headers.
                var encabezados = filas[0].Item2
                    .Where(x => !string.IsNullOrWhiteSpace(x.Value))
                    .ToDictionary(x => x.Key, x => x.Value.Trim());

                // Each data row gets a value for every header, with an empty string where the cell
                // is missing. Numero keeps the sheet's row number so it can be reported back for
                // that row.
                return filas.Skip(1)
                    .Select(fila => new FilaXlsx
                    {
                        Numero = fila.Item1,
                        Valores = encabezados.ToDictionary(
                            h => h.Value,
                            h => fila.Item2.ContainsKey(h.Key) ? fila.Item2[h.Key].Trim() : string.Empty,
                            StringComparer.OrdinalIgnoreCase)
                    })
                    .Where(f => f.Valores.Values.Any(v => !string.IsNullOrWhiteSpace(v)))
                    .ToList();
            }
        }

        private static IList<string> LeerTextosCompartidos(ZipArchive zip)
        {
            var entrada = ObtenerEntrada(zip, "xl/sharedStrings.xml");
            if (entrada == null)
            {
                return new List<string>();
            }

            XDocument documento;
            using (var stream = entrada.Open())
            {
                documento = XDocument.Load(stream);
            }

            // Rich-text entries split into several t runs are joined back into one string, and
            // their order matches the indexes that s-type cells refer to.
            return documento.Descendants(Spreadsheet + "si")
                .Select(si => string.Concat(si.Descendants(Spreadsheet + "t").Select(t => t.Value)))
                .ToList();
        }

        /// <summary>
        /// Returns a path inside the archive. Example: Target "worksheets/sheet1.xml" becomes
        /// "xl/worksheets/sheet1.xml", and "/xl/worksheets/sheet1.xml" becomes
        /// "xl/worksheets/sheet1.xml".
        /// </summary>
        private static string ObtenerRutaPrimeraHoja(ZipArchive zip)
        {
            var workbookEntry = ObtenerEntrada(zip, "xl/workbook.xml");
            var relsEntry = ObtenerEntrada(zip, "xl/_rels/workbook.xml.rels");
            if (workbookEntry == null || relsEntry == null)
            {
                throw new InvalidDataException("El archivo XLSX no contiene la estructura esperada.");
            }

            XDocument workbook;
            XDocument rels;
            using (var workbookStream = workbookEntry.Open())
                workbook = XDocument.Load(workbookStream);
            using (var relsStream = relsEntry.Open())
                rels = XDocument.Load(relsStream);

            // "First" means the first sheet element in workbook order, which is not necessarily
            // the active sheet.
            var primeraHoja = workbook.Descendants(Spreadsheet + "sheet").FirstOrDefault();
            string relationId = primeraHoja?.Attribute(RelacionesDocumento + "id")?.Value;
            var relacion = rels.Descendants(RelacionesPaquete + "Relationship")
                .FirstOrDefault(r => r.Attribute("Id")?.Value == relationId);

            string target = relacion?.Attribute("Target")?.Value;
            if (string.IsNullOrWhiteSpace(target))
            {
                throw new InvalidDataException("No se pudo localizar la primera hoja del archivo.");
            }

            target = target.Replace('\\', '/');
            if (target.StartsWith("/", StringComparison.Ordinal))
            {
                return target.TrimStart('/');
            }

            // Leading "../" segments are dropped before the "xl/" prefix is added, so "../x.xml"
            // resolves to "xl/x.xml".
            while (target.StartsWith("../", StringComparison.Ordinal))
            {
                target = target.Substring(3);
            }

            return "xl/" + target;
        }

        private static string LeerValorCelda(XElement celda, IList<string> compartidos)
        {
            string tipo = (string)celda.Attribute("t");
            if (tipo == "inlineStr")
            {
                return string.Concat(celda.Descendants(Spreadsheet + "t").Select(t => t.Value));
            }

            // Cells without a v element read as an empty string, not null.
            string raw = (string)celda.Element(Spreadsheet + "v") ?? string.Empty;
            if (tipo == "s")
            {
                int indice;
                // An index that is not a number or is out of range yields an empty string instead
                // of throwing.
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out indice) ||
                    indice < 0 || indice >= compartidos.Count)
                {
                    return string.Empty;
                }

                return compartidos[indice];
            }

            if (tipo == "b")
            {
                return raw == "1" ? "Sí" : "No";
            }

            // Numbers, dates and formula results come back as the raw stored text. No styles are
            // read, so a date appears as its serial number.
            return raw;
        }

        /// <summary>
        /// Converts the letters of a reference to a zero-based column. Example: "AB12" reads "AB"
        /// as 1*26+2 = 28 and returns 27, and "B3" returns 1. A null reference returns -1.
        /// </summary>
        private static int ObtenerIndiceColumna(string referencia)
        {
            int resultado = 0;
            foreach (char letra in (referencia ?? string.Empty).TakeWhile(char.IsLetter))
            {
                resultado = (resultado * 26) + (char.ToUpperInvariant(letra) - 'A' + 1);
            }

            return resultado - 1;
        }

        private static ZipArchiveEntry ObtenerEntrada(ZipArchive zip, string ruta)
        {
            // Part names are matched without regard to case, so packages that vary the case of
            // part names are still found.
            return zip.Entries.FirstOrDefault(e => string.Equals(
                e.FullName,
                ruta,
                StringComparison.OrdinalIgnoreCase));
        }
    }
}
