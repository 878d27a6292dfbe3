/*
 * Drives the running site the way a browser would and checks sign-in, the lockout after failed
 * attempts, forced and voluntary password changes, sign-out, the 403 page, switching the active
 * company and the dashboard counts. Each test creates its own companies and users through the
 * fixture. It signs in on a browser from NuevoNavegador and then asserts on the path reached, the
 * status code and the returned HTML, checking stored state through Sql and SqlEntero. The
 * Collection attribute puts the class in the xUnit collection "Sitio", so its tests do not run in
 * parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Sign-in, password changes, sign-out, access denial, company switch and the dashboard, through
    /// the running site.
    /// </summary>
    [Collection("Sitio")]
    public class InicioSesionTests
    {
        /// <summary>
        /// Fixture that xUnit injects; every test creates its data, browsers and database queries
        /// through it.
        /// </summary>
        private readonly SitioFixture _sitio;

        public InicioSesionTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void Login_ConLaContrasenaCorrectaLlegaAlInicio_YCampoVacioSeRechaza()
        {
            string nombre = Unico("vendedor");
            _sitio.CrearUsuario(nombre, "Clave1234", "Administrador", _sitio.CrearEmpresa(Unico("Empresa ")));

            // The empty password is tried on its own new browser, so nothing from this attempt
            // carries into the successful sign-in below.
            var vacio = _sitio.NuevoNavegador().IniciarSesion(nombre, "");
            Assert.Contains("Ingrese la contraseña.", vacio.Html);

            // With "Tareas.Ver" the start page is the task board.
            var inicio = _sitio.NuevoNavegador().IniciarSesion(nombre, "Clave1234");
            Assert.Equal(HttpStatusCode.OK, inicio.Estado);
            // Ruta is the path the response ended on, so a correct password must end on /Tareas
            // rather than stay on the login page.
            Assert.Equal("/Tareas", inicio.Ruta);
        }

        [Fact]
        public void Login_QuintoFalloBloqueaQuinceMinutos_YUsuarioInexistenteRecibeElMismoMensaje()
        {
            string nombre = Unico("bloqueo");
            _sitio.CrearUsuario(nombre, "Clave1234", "Comercial", _sitio.CrearEmpresa(Unico("Empresa ")));
            // One browser is reused for every attempt, so the counter and the lock build up for
            // this user on this session.
            var navegador = _sitio.NuevoNavegador();

            // Each of the first four wrong passwords shows the generic message. After each one the
            // stored IntentosFallidos is read back, so it must go 1, 2, 3, 4 in step.
            for (int i = 1; i <= 4; i++)
            {
                Assert.Contains("Usuario o contraseña incorrectos.", navegador.IniciarSesion(nombre, "Mala" + i).Html);
                Assert.Equal(i, _sitio.SqlEntero("SELECT IntentosFallidos FROM Usuarios WHERE UserName = @u", ("@u", nombre)));
            }

            // The fifth failure is checked only through the stored lock time, not through the page
            // it returns.
            navegador.IniciarSesion(nombre, "Mala5");
            var bloqueadoHasta = Convert.ToDateTime(_sitio.Sql("SELECT BloqueadoHasta FROM Usuarios WHERE UserName = @u", ("@u", nombre)));
            // The range allows for the time between the write and this read. For example, a lock
            // written at 10:00:00 for 15 minutes and read at 10:00:02 gives about 14.97 minutes,
            // which is inside 14 to 15.1.
            Assert.InRange((bloqueadoHasta - DateTime.Now).TotalMinutes, 14, 15.1);

            // Even the right password is refused while the lock lasts.
            Assert.Contains("El usuario está bloqueado temporalmente.", navegador.IniciarSesion(nombre, "Clave1234").Html);
            // An unknown user name gets the same text as a wrong password, so the response does
            // not reveal whether the name exists.
            Assert.Contains("Usuario o contraseña incorrectos.", navegador.IniciarSesion(Unico("nadie"), "Clave1234").Html);
        }

        [Fact]
        public void CambioObligatorio_RechazaContrasenaSinNumero_YLuegoEntra()
        {
            string nombre = Unico("nuevo");
            int usuarioId = _sitio.CrearUsuario(nombre, "Inicial123", "Administrador", _sitio.CrearEmpresa(Unico("Empresa ")));
            // The flag is set straight in the table, so the next sign-in has to be diverted to the
            // forced change.
            _sitio.Sql("UPDATE Usuarios SET DebeCambiarPassword = 1 WHERE UsuarioId = @id", ("@id", usuarioId));
            var navegador = _sitio.NuevoNavegador();

            var pagina = navegador.IniciarSesion(nombre, "Inicial123");
            Assert.Equal("/Account/CambiarPasswordObligatorio", pagina.Ruta);
            // The global filter holds every other page until the password is changed.
            Assert.Equal("/Account/CambiarPasswordObligatorio", navegador.Abrir("Home/Index").Ruta);

            // The Campos arguments are current, new and confirmation. A new password with no digit
            // is refused with the digit rule.
            var rechazo = navegador.EnviarFormulario("Account/CambiarPasswordObligatorio", Campos("Inicial123", "SinNumeros", "SinNumeros"));
            Assert.Contains("La contraseña debe contener al menos un número.", rechazo.Html);

            var listo = navegador.EnviarFormulario("Account/CambiarPasswordObligatorio", Campos("Inicial123", "Renovada456", "Renovada456"));
            Assert.Equal("/Tareas", listo.Ruta);
            // The flag must be cleared once the change succeeds. 0L is used because SqlEntero
            // returns a long.
            Assert.Equal(0L, _sitio.SqlEntero("SELECT DebeCambiarPassword FROM Usuarios WHERE UsuarioId = @id", ("@id", usuarioId)));
        }

        [Fact]
        public void CambiarPassword_PideLaActualCorrecta_YLaNuevaSirveParaEntrar()
        {
            string nombre = Unico("propio");
            _sitio.CrearUsuario(nombre, "Actual123", "Administrador", _sitio.CrearEmpresa(Unico("Empresa ")));
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(nombre, "Actual123");

            // The order of the three posts matters. Both refusals must come before the successful
            // change, because after it "Actual123" is no longer the current password.
            Assert.Contains("La contraseña actual no es correcta.", navegador.EnviarFormulario("Account/CambiarPassword", Campos("Otra12345", "Nueva12345", "Nueva12345")).Html);
            Assert.Contains("La nueva contraseña debe ser diferente de la actual.", navegador.EnviarFormulario("Account/CambiarPassword", Campos("Actual123", "Actual123", "Actual123")).Html);
            Assert.Contains("Contraseña actualizada correctamente.", navegador.EnviarFormulario("Account/CambiarPassword", Campos("Actual123", "Nueva12345", "Nueva12345")).Html);

            // A new browser proves the new password works for a new session, not only for the one
            // that changed it.
            Assert.Equal("/Tareas", _sitio.NuevoNavegador().IniciarSesion(nombre, "Nueva12345").Ruta);
        }

        [Fact]
        public void Logout_CierraLaSesion()
        {
            var navegador = _sitio.Admin();
            var salida = navegador.EnviarFormulario("Account/Logout", new Dictionary<string, string>(), "Home/Index");

            Assert.Equal("/Account/Login", salida.Ruta);
            // After logout the same browser is sent back to the login page when it opens a
            // protected page.
            Assert.Equal("/Account/Login", navegador.Abrir("Home/Index").Ruta);
        }

        [Fact]
        public void PermisoFaltante_MuestraAccesoDenegadoCon403()
        {
            string nombre = Unico("comercial");
            // The test expects the Comercial role to lack Usuarios.Ver, which is what makes the
            // request below be denied.
            _sitio.CrearUsuario(nombre, "Clave1234", "Comercial", _sitio.CrearEmpresa(Unico("Empresa ")));
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(nombre, "Clave1234");

            var denegado = navegador.Abrir("Usuarios/Index");

            // The status is 403 while the page shown is AccesoDenegado, and that page names the
            // missing permission code.
            Assert.Equal(HttpStatusCode.Forbidden, denegado.Estado);
            Assert.Equal("/Account/AccesoDenegado", denegado.Ruta);
            Assert.Contains("Usuarios.Ver", denegado.Html);
            // [SuperAdministrador] denies the same way.
            Assert.Equal(HttpStatusCode.Forbidden, navegador.Abrir("PlanesSaaS/Index").Estado);
        }

        [Fact]
        public void CambiarEmpresa_SoloAUnaEmpresaDelUsuario_YSigueLosPermisosDeLaElegida()
        {
            int primera = _sitio.CrearEmpresa(Unico("Primera "));
            int segunda = _sitio.CrearEmpresa(Unico("Segunda "));
            int ajena = _sitio.CrearEmpresa(Unico("Ajena "));
            string nombre = Unico("dos");
            // The user belongs to the first two companies as Administrador and has no link to the
            // third one.
            int usuarioId = _sitio.CrearUsuario(nombre, "Clave1234", "Administrador", primera, segunda);
            // In the second company a role of its own without Tareas.Ver: the switch lands on Home there.
            _sitio.Sql(
                "INSERT INTO Roles (Nombre, Activo, FechaCreacion) VALUES (@rol, 1, @ahora); " +
                "INSERT INTO RolesPermisos (RolId, PermisoId, Activo, FechaCreacion) SELECT (SELECT RolId FROM Roles WHERE Nombre = @rol), PermisoId, 1, @ahora FROM Permisos WHERE Codigo IN ('Dashboard.Ver', 'Tenant.Cambiar'); " +
                "UPDATE UsuariosEmpresasRoles SET RolId = (SELECT RolId FROM Roles WHERE Nombre = @rol) WHERE UsuarioId = @usuario AND EmpresaId = @empresa;",
                ("@rol", Unico("Tablero ")), ("@ahora", DateTime.Now), ("@usuario", usuarioId), ("@empresa", segunda));
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(nombre, "Clave1234");

            // Switching to the second company shows the confirmation and marks that company as
            // selected. Lacking Tareas.Ver, the user lands on "/" with status 200.
            var cambio = navegador.EnviarFormulario("Tenant/Cambiar", new Dictionary<string, string> { ["empresaId"] = segunda.ToString() }, "Home/Index");
            Assert.Contains("Empresa activa actualizada.", cambio.Html);
            Assert.Contains("selected=\"selected\">Segunda", cambio.Html);
            Assert.Equal(HttpStatusCode.OK, cambio.Estado);
            Assert.Equal("/", cambio.Ruta);
            // Switching back to the first company, where the user is Administrador, lands on
            // /Tareas again.
            Assert.Equal("/Tareas", navegador.EnviarFormulario("Tenant/Cambiar", new Dictionary<string, string> { ["empresaId"] = primera.ToString() }, "Home/Index").Ruta);

            // A company the user is not linked to is refused, and the selector still marks the
            // first company as active.
            var rechazo = navegador.EnviarFormulario("Tenant/Cambiar", new Dictionary<string, string> { ["empresaId"] = ajena.ToString() }, "Home/Index");
            Assert.Contains("No tiene acceso a la empresa seleccionada.", rechazo.Html);
            Assert.Contains("selected=\"selected\">Primera", rechazo.Html);
        }

        [Fact]
        public void SinEmpresa_YEmpresaNoOperativa_SalvoSuperAdministrador()
        {
            string sinEmpresa = Unico("solo");
            // With no company argument the user belongs to no company, and sign-in ends on
            // SinEmpresa.
            _sitio.CrearUsuario(sinEmpresa, "Clave1234", "Administrador");
            Assert.Equal("/Tenant/SinEmpresa", _sitio.NuevoNavegador().IniciarSesion(sinEmpresa, "Clave1234").Ruta);

            // The second argument gives the new company the state "Suspendida", which the blocking
            // page is expected to name.
            int suspendida = _sitio.CrearEmpresa(Unico("Suspendida "), "Suspendida");
            string nombre = Unico("susp");
            _sitio.CrearUsuario(nombre, "Clave1234", "Administrador", suspendida);
            var navegador = _sitio.NuevoNavegador();
            var pagina = navegador.IniciarSesion(nombre, "Clave1234");
            Assert.Equal("/Tenant/EmpresaNoOperativa", pagina.Ruta);
            Assert.Contains("Suspendida", pagina.Html);
            // Every other page keeps sending this user to EmpresaNoOperativa.
            Assert.Equal("/Tenant/EmpresaNoOperativa", navegador.Abrir("Home/Index").Ruta);

            // As the test name says, SuperAdministrador is the exception: after switching into the
            // suspended company, the Admin browser still reaches Home/Index.
            var admin = _sitio.Admin();
            admin.EnviarFormulario("Tenant/Cambiar", new Dictionary<string, string> { ["empresaId"] = suspendida.ToString() }, "Home/Index");
            Assert.Equal("/Home/Index", admin.Abrir("Home/Index").Ruta);
        }

        [Fact]
        public void Dashboard_CuentaSoloLeadsDeLaEmpresaActual()
        {
            int empresa = _sitio.CrearEmpresa(Unico("Tablero "));
            int otra = _sitio.CrearEmpresa(Unico("Otra "));
            int producto = _sitio.CrearProducto(empresa, "Rollos");
            int productoOtra = _sitio.CrearProducto(otra, "Cajas");
            // Traced counts for this company: three active leads, two in Nuevo (Sol, Kiosco) and
            // one in Interesado (Bazar). Only Bazar's date, three days ago, is past, which gives
            // one overdue follow-up. Ajeno SRL belongs to the other company and must be left out
            // of every count.
            _sitio.CrearLead(empresa, producto, "Ferretería Sol", "Nuevo", DateTime.Today.AddDays(2));
            _sitio.CrearLead(empresa, producto, "Bazar Luna", "Interesado", DateTime.Today.AddDays(-3));
            _sitio.CrearLead(empresa, producto, "Kiosco Lejano", "Nuevo", DateTime.Today.AddDays(9));
            _sitio.CrearLead(otra, productoOtra, "Ajeno SRL", "Nuevo", DateTime.Today.AddDays(1));
            string nombre = Unico("tablero");
            _sitio.CrearUsuario(nombre, "Clave1234", "Administrador", empresa);
            var navegador = _sitio.NuevoNavegador();

            navegador.IniciarSesion(nombre, "Clave1234");
            var html = navegador.Abrir("Home/Index").Html;

            Assert.Contains("<tr><th>Leads activos</th><td>3</td></tr>", html);
            Assert.Contains("<tr><th>Nuevos</th><td>2</td></tr>", html);
            Assert.Contains("<tr><th>Interesados</th><td>1</td></tr>", html);
            Assert.Contains("<tr><th>Seguimientos vencidos</th><td>1</td></tr>", html);
            // Sol, due in 2 days, must be listed and Kiosco, due in 9, must not, so the list of
            // upcoming follow-ups covers the first but not the second.
            Assert.Contains("Ferretería Sol", html);
            Assert.DoesNotContain("Kiosco Lejano", html);
            Assert.DoesNotContain("Ajeno SRL", html);
        }

        /// <summary>
        /// Builds the form body shared by the forced and the voluntary password change pages, in
        /// the order current, new, confirmation.
        /// </summary>
        private static Dictionary<string, string> Campos(string actual, string nueva, string confirmar)
        {
            return new Dictionary<string, string> { ["PasswordActual"] = actual, ["NuevaPassword"] = nueva, ["ConfirmarPassword"] = confirmar };
        }
    }
}
