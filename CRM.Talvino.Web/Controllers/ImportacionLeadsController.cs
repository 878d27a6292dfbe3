/*
 * Imports leads from an uploaded .xlsx file in two steps that share one batch held in session.
 * Previsualizar reads the rows, maps each to a preview row and marks rows that cannot be imported,
 * either because the company name is missing or because they duplicate an existing active lead or
 * an earlier row of the same file. It then checks the plan limit and stores the batch under
 * ClaveSesion. Confirmar reloads that batch, checks it against the database again and creates the
 * leads. Cancelar, or a successful confirm, removes the batch.
 */
using CRM.Talvino.Core.Models;
using CRM.Talvino.Web.ViewModels;
using CRM.Talvino.Web.Services;
using CRM.Talvino.Infrastructure;
using CRM.Talvino.Web.Security;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Xml;

namespace CRM.Talvino.Web.Controllers
{
    // Controlador responsable de procesar o atender las solicitudes relacionadas con Importación de Leads.
    [Permiso("Leads.Importar")]
    public class ImportacionLeadsController : TenantControllerBase
    {
        /// <summary>
        /// Session key under which Previsualizar stores the batch and from which Confirmar and
        /// Cancelar read or remove it.
        /// </summary>
        private const string ClaveSesion = "ImportacionLeadsPendiente";
        /// <summary>
        /// Upper bound on data rows read from one file; larger files are rejected as a whole rather
        /// than truncated.
        /// </summary>
        private const int MaximoFilas = 5000;
        /// <summary>
        /// One context per controller instance, shared by all actions and helpers and released in
        /// Dispose.
        /// </summary>
        private readonly CrmDbContext _db = new CrmDbContext();

        // Ejecuta la acción Index controlando la autenticación, autorización y empresa activa.
        public ActionResult Index()
        {
            // Fills ViewBag with the active products and campaigns of the current company for the
            // form's dropdowns.
            PrepararListas();
            return View(new ImportacionLeadsViewModel());
        }

        // Ejecuta la acción DescargarPlantilla controlando la autenticación, autorización y empresa activa.
        public ActionResult DescargarPlantilla()
        {
            // The template is served from a fixed file on disk; when it is absent the action
            // returns 404 instead of throwing.
            var ruta = Server.MapPath("~/App_Data/Plantillas/Plantilla_Importacion_Leads_CRM.xlsx");
            if (!System.IO.File.Exists(ruta))
                return HttpNotFound("La plantilla de importación no está disponible.");

            return File(ruta, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Plantilla_Importacion_Leads_CRM.xlsx");
        }

        // Procesa una solicitud POST de Previsualizar validando el token anti-CSRF y los datos recibidos.
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Previsualizar(ImportacionLeadsViewModel model)
        {
            var empresaId = EmpresaIdActual;
            // Scoped by the current company and active flag, so an id posted for another company's
            // product resolves to null.
            var producto = _db.Productos.SingleOrDefault(p => p.EmpresaId == empresaId && p.ProductoId == model.ProductoId && p.Activo);
            // A campaign is accepted only if it is active, belongs to the company and is tied to
            // the selected product; with no CampanaId, campana stays null and is not an error.
            var campana = model.CampanaId.HasValue
                ? _db.Campanas.SingleOrDefault(c => c.EmpresaId == empresaId && c.CampanaId == model.CampanaId.Value && c.Activo && c.ProductoId == model.ProductoId)
                : null;

            if (producto == null) ModelState.AddModelError(nameof(model.ProductoId), "El producto seleccionado no existe.");
            if (model.CampanaId.HasValue && campana == null) ModelState.AddModelError(nameof(model.CampanaId), "La campaña no corresponde al producto seleccionado.");
            // Extension and size checks only run when a file was posted.
            if (model.Archivo != null)
            {
                if (!string.Equals(Path.GetExtension(model.Archivo.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
                    ModelState.AddModelError(nameof(model.Archivo), "El archivo debe estar en formato .xlsx. Para un .xls, ábralo en Excel y guárdelo como .xlsx.");
                // The limit is 10 * 1024 * 1024 = 10,485,760 bytes of uploaded content.
                if (model.Archivo.ContentLength > 10 * 1024 * 1024)
                    ModelState.AddModelError(nameof(model.Archivo), "El archivo supera el tamaño máximo de 10 MB.");
            }

            // All validation errors are collected first so the form shows every problem at once.
            if (!ModelState.IsValid)
            {
                PrepararListas(model.ProductoId, model.CampanaId);
                return View("Index", model);
            }

            try
            {
                var filasXlsx = new XlsxTableReader().Leer(model.Archivo.InputStream);
                // An empty result means the sheet had headers but no rows beneath them.
                if (filasXlsx.Count == 0)
                {
                    ModelState.AddModelError(nameof(model.Archivo), "El archivo no contiene registros debajo de la fila de encabezados.");
                    PrepararListas(model.ProductoId, model.CampanaId);
                    return View("Index", model);
                }
                if (filasXlsx.Count > MaximoFilas)
                {
                    ModelState.AddModelError(nameof(model.Archivo), "El archivo contiene más de " + MaximoFilas + " registros. Divídalo en varios archivos.");
                    PrepararListas(model.ProductoId, model.CampanaId);
                    return View("Index", model);
                }

                // Only active states are used, ordered by Orden, so the fallback state and the
                // winner among same-named states follow that order.
                var estados = _db.EstadosLead.Where(e => e.Activo).OrderBy(e => e.Orden).ToList();
                // Rows with a blank or unknown state get the state whose normalized name is
                // "nuevo", or else the first active state by Orden.
                var estadoPredeterminado = estados.FirstOrDefault(e => NormalizarTexto(e.Nombre) == "nuevo") ?? estados.First();
                // Grouping before ToDictionary keeps the first state by Orden when two names
                // normalize to the same key, instead of throwing.
                var estadosPorNombre = estados.GroupBy(e => NormalizarTexto(e.Nombre)).ToDictionary(g => g.Key, g => g.First());
                var claves = CargarClavesExistentes();
                var filas = new List<FilaImportacionLeadViewModel>();

                foreach (var origen in filasXlsx)
                {
                    var fila = MapearFila(origen, estadosPorNombre, estadoPredeterminado);
                    // Each row is checked against existing leads plus the keys of earlier
                    // importable rows in this file.
                    fila.Motivo = ObtenerMotivoNoImportable(fila, claves);
                    fila.Importable = string.IsNullOrEmpty(fila.Motivo);
                    // Only importable rows add their keys, so if two rows share phone 0981 123456
                    // the first stays importable and the second is marked as a duplicate.
                    if (fila.Importable) AgregarClaves(fila, claves);
                    filas.Add(fila);
                }

                var lote = new LoteImportacionLeadsViewModel
                {
                    EmpresaId = empresaId,
                    ProductoId = producto.ProductoId,
                    CampanaId = campana?.CampanaId,
                    Producto = producto.Nombre,
                    Campana = campana?.Nombre,
                    NombreArchivo = Path.GetFileName(model.Archivo.FileName),
                    Filas = filas
                };

                // The plan check counts only importable rows, not every row in the file.
                var totalImportables = lote.Filas.Count(f => f.Importable);
                // Null when the signed-in user has no active user record; it is then passed on as
                // null.
                var usuarioId = _db.Usuarios
                    .Where(u => u.UserName == User.Identity.Name && u.Activo)
                    .Select(u => (int?)u.UsuarioId)
                    .FirstOrDefault();
                var validacionPlan = new SaaSLimiteService(_db).PuedeImportarLeads(empresaId, totalImportables, usuarioId);
                if (!validacionPlan.Permitido)
                {
                    ModelState.AddModelError(string.Empty, validacionPlan.Mensaje);
                    PrepararListas(model.ProductoId, model.CampanaId);
                    return View("Index", model);
                }

                // The whole batch, including rows that cannot be imported, is kept so Confirmar
                // can report them as omitted.
                Session[ClaveSesion] = lote;
                return View("Previsualizar", lote);
            }
            catch (InvalidDataException)
            {
                ModelState.AddModelError(nameof(model.Archivo), "No se pudo leer el archivo. Verifique que sea un XLSX válido y que no esté dañado.");
            }
            catch (XmlException)
            {
                ModelState.AddModelError(nameof(model.Archivo), "El contenido interno del archivo Excel no es válido.");
            }
            catch (ArgumentException)
            {
                // Two headers that read as the same column.
                ModelState.AddModelError(nameof(model.Archivo), "El archivo tiene encabezados repetidos. Deje una sola columna por encabezado.");
            }

            PrepararListas(model.ProductoId, model.CampanaId);
            return View("Index", model);
        }

        // Procesa una solicitud POST de Confirmar validando el token anti-CSRF y los datos recibidos.
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Confirmar()
        {
            var empresaId = EmpresaIdActual;
            // The batch exists only after a successful preview in this session; a missing or
            // expired session sends the user back to the upload page.
            if (!(Session[ClaveSesion] is LoteImportacionLeadsViewModel lote))
            {
                TempData["Error"] = "La previsualización venció. Vuelva a cargar el archivo.";
                return RedirectToAction("Index");
            }

            var productoValido = _db.Productos.Any(p => p.EmpresaId == empresaId && p.ProductoId == lote.ProductoId && p.Activo);
            var campanaValida = !lote.CampanaId.HasValue || _db.Campanas.Any(c => c.EmpresaId == empresaId && c.CampanaId == lote.CampanaId.Value && c.ProductoId == lote.ProductoId && c.Activo);
            // The company, product and campaign are checked again because they may have changed or
            // been deactivated since the preview.
            if (lote.EmpresaId != empresaId || !productoValido || !campanaValida)
            {
                TempData["Error"] = "El producto o la campaña dejaron de estar disponibles.";
                Session.Remove(ClaveSesion);
                return RedirectToAction("Index");
            }

            var usuarioId = _db.Usuarios.Where(u => u.UserName == User.Identity.Name && u.Activo).Select(u => (int?)u.UsuarioId).FirstOrDefault();
            var totalImportables = lote.Filas.Count(f => f.Importable);
            // The plan limit is checked again with the stored count because usage may have grown
            // since the preview; on failure the batch is left in session.
            var validacionPlan = new SaaSLimiteService(_db).PuedeImportarLeads(empresaId, totalImportables, usuarioId);
            if (!validacionPlan.Permitido)
            {
                TempData["Error"] = validacionPlan.Mensaje;
                return RedirectToAction("Index");
            }
            // Keys are reloaded from the database, not taken from the preview, so leads created
            // after the preview are also caught.
            var claves = CargarClavesExistentes();
            var ahora = DateTime.Now;
            var creados = 0;
            // Starts with the rows already rejected in the preview; rows that became duplicates
            // since then are added in the loop.
            var omitidos = lote.Filas.Count(f => !f.Importable);

            foreach (var fila in lote.Filas.Where(f => f.Importable))
            {
                // A row that was importable in the preview is skipped if a matching lead now
                // exists or an earlier row of this batch was just added.
                if (!string.IsNullOrEmpty(ObtenerMotivoNoImportable(fila, claves)))
                {
                    omitidos++;
                    continue;
                }

                // Missing country and source fall back to "Paraguay" and "Importación Excel";
                // every text is trimmed and cut to its column length by Limitar.
                _db.Leads.Add(new Lead
                {
                    EmpresaId = empresaId,
                    ProductoId = lote.ProductoId,
                    CampanaId = lote.CampanaId,
                    EstadoLeadId = fila.EstadoLeadId,
                    ResponsableUsuarioId = usuarioId,
                    NombreEmpresa = Limitar(fila.NombreEmpresa, 200),
                    Rubro = Limitar(fila.Rubro, 150),
                    Ciudad = Limitar(fila.Ciudad, 100),
                    Departamento = Limitar(fila.Departamento, 100),
                    Pais = Limitar(string.IsNullOrWhiteSpace(fila.Pais) ? "Paraguay" : fila.Pais, 100),
                    Direccion = Limitar(fila.Direccion, 250),
                    Telefono = Limitar(fila.Telefono, 50),
                    WhatsApp = Limitar(fila.WhatsApp, 50),
                    Email = Limitar(fila.Email, 250),
                    SitioWeb = Limitar(fila.SitioWeb, 250),
                    Facebook = Limitar(fila.Facebook, 250),
                    Instagram = Limitar(fila.Instagram, 250),
                    LinkedIn = Limitar(fila.LinkedIn, 250),
                    Fuente = Limitar(string.IsNullOrWhiteSpace(fila.Fuente) ? "Importación Excel" : fila.Fuente, 100),
                    Prioridad = fila.Prioridad,
                    Observaciones = Limitar(fila.Observaciones, 1000),
                    FechaAlta = ahora,
                    Activo = true,
                    FechaCreacion = ahora,
                    UsuarioCreacionId = usuarioId
                });
                // Adding the keys right after queuing the lead lets later rows of the same batch
                // see it before SaveChanges runs.
                AgregarClaves(fila, claves);
                creados++;
            }

            // Audit entry is written with the same counts shown to the user and before
            // SaveChanges.
            AuditoriaSeguridadService.Registrar(_db, usuarioId, "ImportacionLeads", string.Format("Importación XLSX: {0} leads creados y {1} filas omitidas.", creados, omitidos), Request);
            _db.SaveChanges();
            // The batch is cleared only after the save, so a failed save leaves it available.
            Session.Remove(ClaveSesion);
            TempData["Mensaje"] = string.Format("Importación finalizada: {0} leads creados y {1} filas omitidas.", creados, omitidos);
            return RedirectToAction("Index", "Leads");
        }

        // Ejecuta la acción Cancelar controlando la autenticación, autorización y empresa activa.
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Cancelar()
        {
            Session.Remove(ClaveSesion);
            return RedirectToAction("Index");
        }

        // Convierte una fila del archivo en una fila de previsualización.
        private FilaImportacionLeadViewModel MapearFila(FilaXlsx origen, IDictionary<string, EstadoLead> estados, EstadoLead estadoPredeterminado)
        {
            // Headers are normalized before lookup. If two headers normalize to the same key,
            // ToDictionary throws ArgumentException, which Previsualizar reports as repeated headers.
            var valores = origen.Valores.ToDictionary(x => NormalizarTexto(x.Key), x => x.Value);
            // Looks for the state under any of the three header names; the text is then matched by
            // normalized name.
            var estadoTexto = Obtener(valores, "estado", "estado comercial", "estado lead");
            var estado = !string.IsNullOrWhiteSpace(estadoTexto) && estados.TryGetValue(NormalizarTexto(estadoTexto), out var e) ? e : estadoPredeterminado;
            // Missing priority becomes "B"; " a " becomes "A"; anything other than A, B or C, such
            // as "Alta", also becomes "B".
            var prioridad = (Obtener(valores, "prioridad") ?? "B").Trim().ToUpperInvariant();
            if (prioridad != "A" && prioridad != "B" && prioridad != "C") prioridad = "B";

            return new FilaImportacionLeadViewModel
            {
                NumeroFila = origen.Numero,
                NombreEmpresa = Obtener(valores, "nombre de la veterinaria", "nombre empresa", "nombreempresa", "veterinaria", "empresa", "nombre"),
                Rubro = Obtener(valores, "rubro"),
                Ciudad = Obtener(valores, "ciudad"),
                Departamento = Obtener(valores, "departamento"),
                Pais = Obtener(valores, "pais"),
                Direccion = Obtener(valores, "direccion"),
                Telefono = Obtener(valores, "telefono", "telefono principal"),
                WhatsApp = Obtener(valores, "whatsapp", "whats app"),
                Email = Obtener(valores, "email", "correo", "correo electronico"),
                SitioWeb = Obtener(valores, "sitio web", "sitioweb", "web", "pagina web"),
                Facebook = Obtener(valores, "facebook"),
                Instagram = Obtener(valores, "instagram"),
                LinkedIn = Obtener(valores, "linkedin", "linked in"),
                Fuente = Obtener(valores, "fuente", "origen"),
                Prioridad = prioridad,
                EstadoLeadId = estado.EstadoLeadId,
                Estado = estado.Nombre,
                Observaciones = Obtener(valores, "observaciones", "observacion", "notas")
            };
        }

        // Carga las claves de duplicados de los leads activos de la empresa actual.
        private ClavesDuplicados CargarClavesExistentes()
        {
            var empresaId = EmpresaIdActual;
            var claves = new ClavesDuplicados();
            var existentes = _db.Leads.Where(l => l.EmpresaId == empresaId && l.Activo)
                .Select(l => new { l.NombreEmpresa, l.Ciudad, l.Telefono, l.WhatsApp })
                .ToList();

            foreach (var lead in existentes)
            {
                // Teléfono and WhatsApp go into the same set, so a number in one field matches the
                // other field of another lead.
                AgregarTelefono(lead.Telefono, claves.Telefonos);
                AgregarTelefono(lead.WhatsApp, claves.Telefonos);
                // Leads without a company name or city produce no company-city key.
                var claveEmpresa = ClaveEmpresaCiudad(lead.NombreEmpresa, lead.Ciudad);
                if (!string.IsNullOrEmpty(claveEmpresa)) claves.EmpresasCiudades.Add(claveEmpresa);
            }

            return claves;
        }

        // Devuelve el motivo por el que una fila no puede importarse, o null si es importable.
        private static string ObtenerMotivoNoImportable(FilaImportacionLeadViewModel fila, ClavesDuplicados claves)
        {
            if (string.IsNullOrWhiteSpace(fila.NombreEmpresa)) return "Falta el nombre de la empresa.";

            var telefono = NormalizarTelefono(fila.Telefono);
            var whatsApp = NormalizarTelefono(fila.WhatsApp);
            if ((!string.IsNullOrEmpty(telefono) && claves.Telefonos.Contains(telefono)) ||
                (!string.IsNullOrEmpty(whatsApp) && claves.Telefonos.Contains(whatsApp)))
            {
                return "Teléfono o WhatsApp duplicado.";
            }

            // Rows without a city are never flagged by this rule because the key is null.
            var empresaCiudad = ClaveEmpresaCiudad(fila.NombreEmpresa, fila.Ciudad);
            if (!string.IsNullOrEmpty(empresaCiudad) && claves.EmpresasCiudades.Contains(empresaCiudad))
                return "Empresa y ciudad duplicadas.";

            return null;
        }

        // Registra las claves de duplicados de una fila.
        private static void AgregarClaves(FilaImportacionLeadViewModel fila, ClavesDuplicados claves)
        {
            AgregarTelefono(fila.Telefono, claves.Telefonos);
            AgregarTelefono(fila.WhatsApp, claves.Telefonos);
            var empresaCiudad = ClaveEmpresaCiudad(fila.NombreEmpresa, fila.Ciudad);
            if (!string.IsNullOrEmpty(empresaCiudad)) claves.EmpresasCiudades.Add(empresaCiudad);
        }

        // Agrega un teléfono normalizado al conjunto si no está vacío.
        private static void AgregarTelefono(string valor, ISet<string> telefonos)
        {
            var telefono = NormalizarTelefono(valor);
            if (!string.IsNullOrEmpty(telefono)) telefonos.Add(telefono);
        }

        // Deja solo los dígitos del teléfono, sin prefijo de país ni ceros iniciales.
        private static string NormalizarTelefono(string valor)
        {
            var digitos = new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digitos.StartsWith("595") && digitos.Length > 3) digitos = digitos.Substring(3);
            return digitos.TrimStart('0');
        }

        // Construye la clave combinada de empresa y ciudad.
        private static string ClaveEmpresaCiudad(string empresa, string ciudad)
        {
            var normalizadaEmpresa = NormalizarTexto(empresa);
            var normalizadaCiudad = NormalizarTexto(ciudad);
            return !string.IsNullOrEmpty(normalizadaEmpresa) && !string.IsNullOrEmpty(normalizadaCiudad)
                ? normalizadaEmpresa + "|" + normalizadaCiudad
                : null;
        }

        // Normaliza un texto a minúsculas, sin acentos ni signos.
        private static string NormalizarTexto(string valor)
        {
            var texto = (valor ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in texto)
            {
                // Punctuation becomes a space and runs of spaces collapse to one, so
                // "Correo-Electrónico " becomes "correo electronico"; null or blank input gives
                // "".
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
            return string.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // Obtiene el valor de la primera columna que coincide con alguno de los alias.
        private static string Obtener(IDictionary<string, string> valores, params string[] alias)
        {
            foreach (var a in alias)
                if (valores.TryGetValue(NormalizarTexto(a), out var valor)) return valor?.Trim();
            return null;
        }

        // Recorta un texto a la longitud máxima indicada.
        private static string Limitar(string valor, int maximo)
        {
            // Blank or whitespace input becomes null; otherwise the trimmed text is cut to at most
            // maximo characters, so a 260-character email is stored as its first 250.
            return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim().Substring(0, Math.Min(valor.Trim().Length, maximo));
        }

        // Prepara las listas de productos y campañas de la empresa actual.
        private void PrepararListas(int? productoId = null, int? campanaId = null)
        {
            var empresaId = EmpresaIdActual;
            ViewBag.ProductoId = new SelectList(_db.Productos.Where(p => p.EmpresaId == empresaId && p.Activo).OrderBy(p => p.Nombre).ToList(), "ProductoId", "Nombre", productoId);
            // Campaigns are listed for all products; the match between campaign and product is
            // enforced in Previsualizar.
            ViewBag.CampanaId = new SelectList(_db.Campanas.Where(c => c.EmpresaId == empresaId && c.Activo).OrderBy(c => c.Nombre).ToList(), "CampanaId", "Nombre", campanaId);
        }

        // Libera los recursos administrados usados por la instancia actual.
        protected override void Dispose(bool disposing)
        {
            // Releases the context created for this controller instance.
            if (disposing) _db.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Two sets of normalized keys, phone numbers and company-city pairs, filled from the
        /// database and then extended row by row during a preview or a confirm.
        /// </summary>
        private sealed class ClavesDuplicados
        {
            public ClavesDuplicados()
            {
                Telefonos = new HashSet<string>();
                EmpresasCiudades = new HashSet<string>();
            }
            public ISet<string> Telefonos { get; }
            public ISet<string> EmpresasCiudades { get; }
        }
    }
}
