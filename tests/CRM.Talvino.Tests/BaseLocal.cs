using System;
using System.Data.SQLite;
using System.IO;
using System.Web.Util;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// The database of App.config's CRM_Talvino connection (the tests' output folder), created once
    /// per run from the site's schema script, for tests that use the services without the site.
    /// </summary>
    internal static class BaseLocal
    {
        private static readonly Lazy<string> _ruta = new Lazy<string>(() =>
        {
            // Under Mono the default encoder of HttpUtility (used by WhatsAppLinkService) reads the
            // web configuration, which replaces App.config for the rest of the process.
            HttpEncoder.Current = new HttpEncoder();
            string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            string ruta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CRM_Pruebas.db");
            File.Delete(ruta);
            Ejecutar(ruta, File.ReadAllText(Path.Combine(repo, "CRM.Talvino.Web", "App_Data", "Esquema.sql")));
            return ruta;
        });

        public static string Ruta
        {
            get { return _ruta.Value; }
        }

        /// <summary>A company of this database on a plan of its own that includes WhatsApp (and AI when asked).</summary>
        public static int CrearEmpresaConPlan(string nombre, bool ia = false)
        {
            int plan = Insertar(
                "INSERT INTO PlanesSaaS (Codigo, Nombre, WhatsAppModo, IAEnabled, WhatsAppEnabled, EsEnterprise, PermiteLimitesPersonalizados, Orden, VisibleEnRegistro, Activo, FechaCreacion) " +
                "VALUES (@codigo, @codigo, 'Incluido', @ia, 1, 0, 0, 9, 0, 1, @ahora)", ("@codigo", Datos.Unico("PLAN")), ("@ia", ia));
            return Insertar(
                "INSERT INTO Empresas (NombreComercial, EstadoSaaS, PlanSaaSId, PermiteAutoservicio, RequiereVerificacion, IAEnabled, WhatsAppEnabled, Activo, FechaCreacion) " +
                "VALUES (@nombre, 'Activa', @plan, 0, 0, @ia, 1, 1, @ahora)", ("@nombre", nombre), ("@plan", plan), ("@ia", ia));
        }

        /// <summary>Runs sql with named parameters (and @ahora) and returns last_insert_rowid().</summary>
        public static int Insertar(string sql, params (string, object)[] parametros)
        {
            return Convert.ToInt32(Ejecutar(Ruta, sql + "; SELECT last_insert_rowid();", parametros));
        }

        private static object Ejecutar(string ruta, string sql, params (string, object)[] parametros)
        {
            using (var conexion = new SQLiteConnection("Data Source=" + ruta))
            using (var comando = new SQLiteCommand(sql, conexion))
            {
                conexion.Open();
                comando.Parameters.AddWithValue("@ahora", DateTime.Now);
                foreach (var (nombre, valor) in parametros)
                {
                    comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
                }

                return comando.ExecuteScalar();
            }
        }
    }
}
