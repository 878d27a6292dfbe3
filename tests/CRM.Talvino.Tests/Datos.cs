/*
 * Extension helpers on SitioFixture insert companies, users, products, leads and plans with raw
 * SQL, so tests have rows without going through the screens that create them. Each insert ends
 * with SELECT last_insert_rowid() so that SqlEntero returns the new key in the same call. Those
 * keys feed the next helper: a company id goes to CrearUsuario, CrearProducto and CrearLead, and a
 * product id goes to CrearLead. Unico gives names that do not collide between tests.
 */
using System;
using CRM.Talvino.Web.Security;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Rows the tests need before the screens that create them are exercised, written straight to
    /// the site's database.
    /// </summary>
    internal static class Datos
    {
        /// <summary>A name no other test uses: the tests share one database.</summary>
        public static string Unico(string prefijo)
        {
            // Appends the first eight characters of a new GUID in the "N" format, which has no
            // hyphens. For example, Unico("lista") yields "lista" followed by eight hex digits, so
            // a rerun against the same database never matches an old row by name.
            return prefijo + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The company is placed on the plan whose Codigo is FREE through a subquery. Self-service,
        /// verification, AI and WhatsApp are set off and Activo is set to 1. estadoSaaS lets a test
        /// start the company in a non-operative state such as Vencida.
        /// </summary>
        public static int CrearEmpresa(this SitioFixture sitio, string nombre, string estadoSaaS = "Activa")
        {
            // SqlEntero returns a long, which is narrowed here to the int ids that the tests pass
            // around.
            return (int)sitio.SqlEntero(
                "INSERT INTO Empresas (NombreComercial, EstadoSaaS, PlanSaaSId, PermiteAutoservicio, RequiereVerificacion, IAEnabled, WhatsAppEnabled, Activo, FechaCreacion) " +
                "VALUES (@nombre, @estado, (SELECT PlanSaaSId FROM PlanesSaaS WHERE Codigo = 'FREE'), 0, 0, 0, 0, 1, @ahora); SELECT last_insert_rowid();",
                ("@nombre", nombre), ("@estado", estadoSaaS), ("@ahora", DateTime.Now));
        }

        /// <summary>Creates an active user with the role in each company; the first is the main one.</summary>
        public static int CrearUsuario(this SitioFixture sitio, string userName, string password, string rol, params int[] empresas)
        {
            // The user name also fills Nombre and builds the email. The password is stored as the
            // output of PasswordHasher.Hash, so signing in later with the plain text works.
            int usuarioId = (int)sitio.SqlEntero(
                "INSERT INTO Usuarios (Nombre, Apellido, Email, UserName, PasswordHash, DebeCambiarPassword, IntentosFallidos, Activo, FechaCreacion) " +
                "VALUES (@nombre, 'Prueba', @email, @nombre, @hash, 0, 0, 1, @ahora); SELECT last_insert_rowid();",
                ("@nombre", userName), ("@email", userName + "@ejemplo.com"), ("@hash", PasswordHasher.Hash(password)), ("@ahora", DateTime.Now));
            // Passing no companies leaves a user with no membership, which the AsignarUsuario test
            // relies on. Index 0 is stored with EsPrincipal true and every later company with
            // false.
            for (int i = 0; i < empresas.Length; i++)
            {
                // Each company gets one membership row and one role row in a single batch. The
                // role row is selected from Roles by name, so an unknown role name writes the
                // membership but no role.
                sitio.Sql(
                    "INSERT INTO UsuariosEmpresas (UsuarioId, EmpresaId, Activo, EsPrincipal, FechaCreacion) VALUES (@usuario, @empresa, 1, @principal, @ahora); " +
                    "INSERT INTO UsuariosEmpresasRoles (UsuarioId, EmpresaId, RolId, Activo, FechaCreacion) SELECT @usuario, @empresa, RolId, 1, @ahora FROM Roles WHERE Nombre = @rol;",
                    ("@usuario", usuarioId), ("@empresa", empresas[i]), ("@principal", i == 0), ("@rol", rol), ("@ahora", DateTime.Now));
            }

            return usuarioId;
        }

        /// <summary>
        /// Puts the company on a new plan of its own that includes WhatsApp (and AI when asked), with
        /// the company's switches on; company plans created by CrearEmpresa (FREE) include neither.
        /// </summary>
        public static int DarPlanConWhatsApp(this SitioFixture sitio, int empresaId, bool ia = false)
        {
            // The plan code is unique, so the PlanesSaaS insert never collides with earlier runs.
            string codigo = Unico("PLAN");
            // The insert and the UPDATE run in one batch, so last_insert_rowid() in the UPDATE
            // still refers to the plan just inserted.
            sitio.Sql(
                "INSERT INTO PlanesSaaS (Codigo, Nombre, WhatsAppModo, IAEnabled, WhatsAppEnabled, EsEnterprise, PermiteLimitesPersonalizados, Orden, VisibleEnRegistro, Activo, FechaCreacion) " +
                "VALUES (@codigo, @codigo, 'Incluido', @ia, 1, 0, 0, 9, 0, 1, @ahora); " +
                "UPDATE Empresas SET PlanSaaSId = last_insert_rowid(), PlanCodigo = @codigo, WhatsAppEnabled = 1, IAEnabled = @ia WHERE EmpresaId = @empresa;",
                ("@codigo", codigo), ("@ia", ia), ("@ahora", DateTime.Now), ("@empresa", empresaId));
            // Returns the company id it was given, so the call can be used inline where a company
            // id is expected.
            return empresaId;
        }

        public static int CrearProducto(this SitioFixture sitio, int empresaId, string nombre)
        {
            return (int)sitio.SqlEntero(
                "INSERT INTO Productos (EmpresaId, Nombre, Estado, Activo, FechaCreacion) VALUES (@empresa, @nombre, 'Activo', 1, @ahora); SELECT last_insert_rowid();",
                ("@empresa", empresaId), ("@nombre", nombre), ("@ahora", DateTime.Now));
        }

        /// <summary>
        /// estado is resolved by name in EstadosLead, the lead's company name comes from nombre,
        /// and Prioridad is always B.
        /// </summary>
        public static int CrearLead(this SitioFixture sitio, int empresaId, int productoId, string nombre, string estado = "Nuevo", DateTime? seguimiento = null, string whatsApp = null)
        {
            return (int)sitio.SqlEntero(
                "INSERT INTO Leads (EmpresaId, ProductoId, EstadoLeadId, NombreEmpresa, WhatsApp, Prioridad, FechaAlta, FechaProximoSeguimiento, Activo, FechaCreacion) " +
                "VALUES (@empresa, @producto, (SELECT EstadoLeadId FROM EstadosLead WHERE Nombre = @estado), @nombre, @whatsapp, 'B', @ahora, @seguimiento, 1, @ahora); SELECT last_insert_rowid();",
                ("@empresa", empresaId), ("@producto", productoId), ("@estado", estado), ("@nombre", nombre), ("@whatsapp", whatsApp), ("@seguimiento", seguimiento), ("@ahora", DateTime.Now));
        }
    }
}
