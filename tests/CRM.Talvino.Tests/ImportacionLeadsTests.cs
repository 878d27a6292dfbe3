/*
 * Tests sign in a fresh company administrator through Preparar and build workbooks in memory with
 * Xlsx and Libro. Subir uploads them to Previsualizar. The preview page's token is then posted
 * through Enviar to Confirmar or Cancelar, and the tests check the HTML, the redirects and the
 * lead counts in the database. The upload and the confirmation share state in the session, which
 * is why a second confirm or a confirm after cancelling reports an expired preview. Filas reads
 * the preview table back into cells, and XlsxTableReader is also called directly on workbooks that
 * mix shared and inline strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CRM.Talvino.Web.Services;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Lead import from .xlsx files through the running site (template download, preview, confirm,
    /// cancel, form refusals), plus XlsxTableReader on workbooks built in memory.
    /// </summary>
    [Collection("Sitio")]
    public class ImportacionLeadsTests
    {
        /// <summary>
        /// The common upload header. It leaves out the template's Email and Observaciones columns,
        /// and such uploads are still read.
        /// </summary>
        private const string Encabezados = "Nombre empresa|Ciudad|Teléfono|WhatsApp|Prioridad|Estado";
        /// <summary>
        /// The SpreadsheetML main namespace, used by the workbook, sheet and shared strings parts
        /// that Libro writes.
        /// </summary>
        private const string Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private readonly SitioFixture _sitio;

        public ImportacionLeadsTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public async Task DescargarPlantilla_EsUnXlsxConLosEncabezadosQueSeLeen()
        {
            // Only the signed-in browser is needed, so the company and product ids are discarded.
            var (navegador, _, _) = Preparar();

            var respuesta = await navegador.Cliente.GetAsync("ImportacionLeads/DescargarPlantilla");
            byte[] bytes = await respuesta.Content.ReadAsByteArrayAsync();

            Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", respuesta.Content.Headers.ContentType.MediaType);
            // Only the header row: the reader opens it and finds no data rows.
            Assert.Empty(new XlsxTableReader().Leer(new MemoryStream(bytes)));
            // The header texts are searched in the shared strings part, and all eight columns must
            // appear there, including Email and Observaciones.
            using (var zip = new ZipArchive(new MemoryStream(bytes)))
            using (var lector = new StreamReader(zip.GetEntry("xl/sharedStrings.xml").Open()))
            {
                string textos = lector.ReadToEnd();
                foreach (string columna in new[] { "Nombre empresa", "Ciudad", "Teléfono", "WhatsApp", "Email", "Prioridad", "Estado", "Observaciones" })
                {
                    Assert.Contains("<t>" + columna + "</t>", textos);
                }
            }
        }

        [Fact]
        public void Previsualizar_MuestraImportablesYOmitidasConSuMotivo()
        {
            var (navegador, empresa, producto) = Preparar();
            int campana = CrearCampana(empresa, producto, "Otoño");
            // The existing WhatsApp 0981 222 333 matches the third row's +595 981 222 333 once
            // formatting and the prefix are set aside.
            _sitio.CrearLead(empresa, producto, "Existente", whatsApp: "0981 222 333");

            // Row 1 imports. Row 2 has no name. Row 3 repeats the existing number, and row 4
            // repeats row 1's company and city in other letter case, giving 1 importable and 3
            // omitted.
            var pagina = Subir(navegador, producto, campana, Xlsx(
                Encabezados,
                "Vet Centro|Luque|0971 100 200||A|",
                "|Luque|0971 999 888|||",
                "Vet Copia|Itá|+595 981 222 333|||",
                "VET CENTRO|luque||||")).Html;

            Assert.Contains("<tr><th>Campaña</th><td>Otoño</td></tr>", pagina);
            Assert.Contains("<tr><th>Importables</th><td>1</td></tr>", pagina);
            Assert.Contains("<tr><th>Omitidas</th><td>3</td></tr>", pagina);
            Assert.Contains("Falta el nombre de la empresa.", pagina);
            Assert.Contains("Teléfono o WhatsApp duplicado.", pagina);
            Assert.Contains("Empresa y ciudad duplicadas.", pagina);
        }

        [Fact]
        public void Confirmar_CreaLosLeadsEnEstadoNuevoDentroDelLimite_YVaciaLaSesion()
        {
            var (navegador, empresa, producto) = Preparar();
            int campana = CrearCampana(empresa, producto, "Invierno");
            // 600 rows: the upload and the preview are larger than nginx keeps in memory, so they pass
            // through the temporary folder that start.sh gives it.
            byte[] archivo = Xlsx(new[] { Encabezados }.Concat(Enumerable.Range(1, 600).Select(i => "Vet " + i + "|Luque|0971 " + i + "|||")).Concat(new[] { "|Luque||||" }).ToArray());

            // 599 is one below the 600 named rows, so the whole import is refused. The final
            // nameless row is omitted and does not count.
            _sitio.Sql("UPDATE Empresas SET LimiteLeads = 599 WHERE EmpresaId = @e", ("@e", empresa));
            Assert.Contains("La importación supera el límite de leads del plan.", Subir(navegador, producto, campana, archivo).Html);

            // Exactly 600 fits the limit.
            _sitio.Sql("UPDATE Empresas SET LimiteLeads = 600 WHERE EmpresaId = @e", ("@e", empresa));
            var pagina = Subir(navegador, producto, campana, archivo);
            // Confirmar answers with a redirect to /Leads, which is not followed.
            Assert.Equal("/Leads", Enviar(navegador, "ImportacionLeads/Confirmar", pagina).Redireccion);

            // Every imported lead carries the company, product, campaign, state Nuevo, source
            // Importación Excel and Activo 1.
            Assert.Equal(600L, _sitio.SqlEntero(
                "SELECT COUNT(*) FROM Leads l JOIN EstadosLead e ON e.EstadoLeadId = l.EstadoLeadId " +
                "WHERE l.EmpresaId = @e AND l.ProductoId = @p AND l.CampanaId = @c AND e.Nombre = 'Nuevo' AND l.Fuente = 'Importación Excel' AND l.Activo = 1",
                ("@e", empresa), ("@p", producto), ("@c", campana)));
            // The batch left the session: confirming again asks for a new upload.
            Assert.Contains("La previsualización venció.", Enviar(navegador, "ImportacionLeads/Confirmar", pagina, seguir: true).Html);
        }

        [Fact]
        public void Cancelar_NoEscribeNada()
        {
            var (navegador, empresa, producto) = Preparar();
            // No campaign is given, so CampanaId is posted empty.
            var pagina = Subir(navegador, producto, null, Xlsx(Encabezados, "Vet Uno|Luque||||"));
            Assert.Contains("<tr><th>Importables</th><td>1</td></tr>", pagina.Html);

            // Cancelar redirects back to the import page.
            Assert.Equal("/ImportacionLeads", Enviar(navegador, "ImportacionLeads/Cancelar", pagina).Redireccion);

            Assert.Contains("La previsualización venció.", Enviar(navegador, "ImportacionLeads/Confirmar", pagina, seguir: true).Html);
            // Cancelling wrote no lead for the company.
            Assert.Equal(0L, _sitio.SqlEntero("SELECT COUNT(*) FROM Leads WHERE EmpresaId = @e", ("@e", empresa)));
        }

        [Fact]
        public void Formulario_RechazaArchivoQueNoEsXlsx_EncabezadosRepetidosYCampanaDeOtroProducto()
        {
            var (navegador, empresa, producto) = Preparar();
            // The campaign belongs to the same company but to another product.
            int campanaAjena = CrearCampana(empresa, _sitio.CrearProducto(empresa, "Otro"), "Ajena");
            byte[] archivo = Xlsx(Encabezados, "Vet Uno|Luque||||");

            // The CSV content is refused, and the page still offers the upload form.
            var csv = Subir(navegador, producto, null, Encoding.UTF8.GetBytes("Nombre empresa\nVet Uno\n"), "leads.csv");
            Assert.Contains("El archivo debe estar en formato .xlsx.", csv.Html);
            Assert.Contains("<form action=\"/ImportacionLeads/Previsualizar\"", csv.Html);
            // Teléfono and Telefono count as the same header, so header comparison ignores
            // accents.
            Assert.Contains("El archivo tiene encabezados repetidos.", Subir(navegador, producto, null, Xlsx("Nombre empresa|Teléfono|Telefono", "Vet Uno|0971 1|0971 2")).Html);

            var ajena = Subir(navegador, producto, campanaAjena, archivo);
            Assert.Contains("La campaña no corresponde al producto seleccionado.", ajena.Html);
            // A refused campaign shows no preview section at all.
            Assert.DoesNotContain("Importables", ajena.Html);
        }

        [Fact]
        public void Previsualizar_ReglasDeDuplicadosYValores()
        {
            var (navegador, empresa, producto) = Preparar();
            int inactivo = _sitio.CrearLead(empresa, producto, "Dormida", whatsApp: "0991 000 111");
            // An inactive lead whose number the first upload row reuses.
            _sitio.Sql("UPDATE Leads SET Activo = 0 WHERE LeadId = @id", ("@id", inactivo));
            int otra = _sitio.CrearEmpresa(Unico("Otra "));
            // A lead of another company whose number the second upload row reuses.
            _sitio.CrearLead(otra, _sitio.CrearProducto(otra, "Ajeno"), "Ajena", whatsApp: "0992 000 222");

            var filas = Filas(Subir(navegador, producto, null, Xlsx(
                Encabezados,
                "Vet Ángel|San José|0991 000 111|||",  // an inactive lead's number is free
                "Vet Otra|Luque|0992 000 222|||",      // so is another company's
                "  |Luque|0971 555 000|||",            // blank name: rejected, its phone stays free
                "Vet Libre|Limpio|+595 0971 555 000|0981 7|x|contactado",
                "Vet Cruce|Capiatá||0981-7||",          // WhatsApp equal to an earlier row's WhatsApp
                "vet angel!|SAN JOSE||||",              // same company and city after normalising
                "Vet Ángel|||||")).Html);               // no city: never a company-and-city duplicate

            // Cell 10 of each row holds the status, cell 7 the state and cell 8 the priority.
            Assert.Equal(new[] { "Importable", "Importable", "Omitida: Falta el nombre de la empresa.", "Importable",
                "Omitida: Teléfono o WhatsApp duplicado.", "Omitida: Empresa y ciudad duplicadas.", "Importable" }, filas.Select(f => f[10]));
            // Unknown priority falls back to B; the state is matched without case, blank means Nuevo.
            Assert.Equal(new[] { "Contactado", "B" }, new[] { filas[3][7], filas[3][8] });
            Assert.Equal(new[] { "Nuevo", "B" }, new[] { filas[0][7], filas[0][8] });
        }

        [Fact]
        public void XlsxTableReader_LeeTextosCompartidosEnLineaYCeldasVacias()
        {
            byte[] libro = Libro(
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"inlineStr\"><is><t>Ciudad</t></is></c><c r=\"C1\" t=\"s\"><v>1</v></c></row>" +
                "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>2</v></c><c r=\"C2\"><v>981123456</v></c></row>" +
                "<row r=\"3\"><c r=\"A3\" t=\"inlineStr\"><is><t> </t></is></c></row>" +
                "<row r=\"4\"><c r=\"A4\" t=\"inlineStr\"><is><t> Vet Sur </t></is></c><c r=\"B4\" t=\"s\"><v>3</v></c><c r=\"C4\"/></row>",
                "<t>Nombre</t>", "<t>Teléfono</t>", "<r><t>Vet </t></r><r><t>Centro</t></r>", "<t>Luque</t>");

            // Row 1 builds the headers: shared string 0 Nombre, inline Ciudad and shared string 1
            // Teléfono. In row 2, shared string 2 joins its two runs into Vet Centro, and the
            // plain number in C2 stays text.
            var filas = new XlsxTableReader().Leer(new MemoryStream(libro));

            // The blank row 3 is dropped; headers are matched without case.
            Assert.Equal(new[] { 2, 4 }, filas.Select(f => f.Numero));
            Assert.Equal(new[] { "Vet Centro", "", "981123456" }, new[] { filas[0].Valores["NOMBRE"], filas[0].Valores["ciudad"], filas[0].Valores["Teléfono"] });
            // Spaces around " Vet Sur " are trimmed. B4 is shared string 3, and the empty C4
            // element gives an empty value.
            Assert.Equal(new[] { "Vet Sur", "Luque", "" }, new[] { filas[1].Valores["Nombre"], filas[1].Valores["Ciudad"], filas[1].Valores["Teléfono"] });
        }

        [Fact]
        public void XlsxTableReader_HojaSoloConEncabezados_NoDevuelveFilas()
        {
            // A sheet with only the header row yields an empty list rather than an error.
            Assert.Empty(new XlsxTableReader().Leer(new MemoryStream(Xlsx(Encabezados))));
        }

        /// <summary>A fresh company with one product, and a browser signed in as its administrator.</summary>
        private (Navegador, int, int) Preparar()
        {
            int empresa = _sitio.CrearEmpresa(Unico("Importa "));
            string usuario = Unico("importa");
            // Each test has its own company and administrator, so counts and duplicates start from
            // nothing.
            _sitio.CrearUsuario(usuario, "Clave1234", "Administrador", empresa);
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(usuario, "Clave1234");
            return (navegador, empresa, _sitio.CrearProducto(empresa, "Vetsoft"));
        }

        private int CrearCampana(int empresa, int producto, string nombre)
        {
            return (int)_sitio.SqlEntero(
                "INSERT INTO Campanas (EmpresaId, ProductoId, Nombre, Estado, Activo, FechaCreacion) VALUES (@e, @p, @n, 'Activa', 1, @ahora); SELECT last_insert_rowid();",
                ("@e", empresa), ("@p", producto), ("@n", nombre), ("@ahora", DateTime.Now));
        }

        /// <summary>Posts the upload form as multipart/form-data with the token of the Index page.</summary>
        private static Respuesta Subir(Navegador navegador, int productoId, int? campanaId, byte[] archivo, string nombreArchivo = "leads.xlsx")
        {
            // The upload is posted as multipart/form-data like a browser form.
            var contenido = new MultipartFormDataContent();
            void Campo(HttpContent parte, string nombre, string archivoNombre = null)
            {
                // Name and FileName are quoted explicitly, and FileName is set only for the file
                // part, so the other parts arrive as plain fields.
                parte.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + nombre + "\"", FileName = archivoNombre == null ? null : "\"" + archivoNombre + "\"" };
                contenido.Add(parte);
            }

            // The Index page is opened before every upload to get a current antiforgery token.
            Campo(new StringContent(navegador.Abrir("ImportacionLeads/Index").Token()), "__RequestVerificationToken");
            Campo(new StringContent(productoId.ToString()), "ProductoId");
            Campo(new StringContent(campanaId?.ToString() ?? ""), "CampanaId");
            Campo(new ByteArrayContent(archivo), "Archivo", nombreArchivo);
            // .Result blocks until the post finishes, because these tests run synchronously.
            return new Respuesta(navegador.Cliente.PostAsync("ImportacionLeads/Previsualizar", contenido).Result);
        }

        /// <summary>Posts a token-only form of the preview page; follows the redirect only when asked.</summary>
        private static Respuesta Enviar(Navegador navegador, string accion, Respuesta pagina, bool seguir = false)
        {
            // Only the token is posted: Confirmar and Cancelar work from the preview kept by the
            // site, not from data sent in the form.
            var campos = new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = pagina.Token() });
            var respuesta = new Respuesta(navegador.Cliente.PostAsync(accion, campos).Result);
            // With seguir set, a redirect is followed so the message on the target page can be
            // read.
            return seguir && respuesta.Redireccion != null ? navegador.Abrir(respuesta.Redireccion) : respuesta;
        }

        /// <summary>The cells of each data row of the preview table.</summary>
        private static List<string[]> Filas(string html)
        {
            // LastIndexOf picks the preview table, which is the last table on the page.
            string tabla = html.Substring(html.LastIndexOf("<table>", StringComparison.Ordinal));
            // Skip(1) drops the header row. Each cell has its markup stripped and is trimmed, so a
            // status inside tags compares as plain text.
            return Regex.Matches(tabla, "<tr>(.*?)</tr>", RegexOptions.Singleline)
                .Cast<Match>().Skip(1)
                .Select(m => Regex.Matches(m.Groups[1].Value, "<td>(.*?)</td>", RegexOptions.Singleline)
                    .Cast<Match>()
                    .Select(c => Regex.Replace(c.Groups[1].Value, "<[^>]+>", "").Trim()).ToArray())
                .ToList();
        }

        /// <summary>An .xlsx whose first sheet holds the rows ("|" between cells) as inline strings; empty cells are left out.</summary>
        private static byte[] Xlsx(params string[] filas)
        {
            var hoja = new StringBuilder();
            for (int f = 0; f < filas.Length; f++)
            {
                // Empty cells are skipped, so "Vet Uno|Luque||||" writes only A and B. Column
                // letters are 'A' plus the index, so the third cell is C.
                string[] celdas = filas[f].Split('|');
                hoja.Append("<row r=\"" + (f + 1) + "\">");
                for (int c = 0; c < celdas.Length; c++)
                {
                    if (celdas[c].Length > 0)
                        hoja.Append("<c r=\"" + (char)('A' + c) + (f + 1) + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(celdas[c]) + "</t></is></c>");
                }

                hoja.Append("</row>");
            }

            return Libro(hoja.ToString());
        }

        /// <summary>A minimal workbook: one sheet with the given rows and, if given, the shared strings (inner XML of each si).</summary>
        private static byte[] Libro(string filasXml, params string[] compartidos)
        {
            var partes = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>",
                ["xl/workbook.xml"] = "<workbook xmlns=\"" + Ns + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Hoja1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                ["xl/worksheets/sheet1.xml"] = "<worksheet xmlns=\"" + Ns + "\"><sheetData>" + filasXml + "</sheetData></worksheet>"
            };
            // The shared strings part is written only when strings are given, because Xlsx uses
            // inline strings.
            if (compartidos.Length > 0)
                partes["xl/sharedStrings.xml"] = "<sst xmlns=\"" + Ns + "\">" + string.Concat(compartidos.Select(s => "<si>" + s + "</si>")) + "</sst>";

            var memoria = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing
            // writes the zip directory, so ToArray has to come after this block.
            using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, true))
            {
                foreach (var parte in partes)
                {
                    // UTF-8 without a byte order mark is used for every part.
                    using (var escritor = new StreamWriter(zip.CreateEntry(parte.Key).Open(), new UTF8Encoding(false)))
                        escritor.Write(parte.Value);
                }
            }

            return memoria.ToArray();
        }
    }
}
