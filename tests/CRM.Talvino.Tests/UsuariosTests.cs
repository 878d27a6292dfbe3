/*
 * Drives the users, roles and permission pages of the running site through browser sessions from
 * SitioFixture, and writes rows with SQL where no page can set a state such as a lockout, an
 * inactive link or an inactive grant. Most tests start from EmpresaConAdministrador, which gives a
 * new company and a logged-in Administrador there, then check page text, final routes, redirects
 * and status codes. Form bodies come from small builders that look up role and permission ids by
 * name with SqlEntero. Fila cuts one user's table row out of the HTML so assertions see only that
 * row, and Puede reads access from whether a GET redirects to AccesoDenegado.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Users of the active company, roles and the permission catalogue, through the running site.
    /// Each test works in a company of its own, managed by an "Administrador" of that company,
    /// so the FREE plan limit of company 1 is never reached.
    /// </summary>
    [Collection("Sitio")]
    public class UsuariosTests
    {
        /// <summary>
        /// Password given to every user these tests create through the fixture and later used to
        /// log them in.
        /// </summary>
        private const string Clave = "Clave1234";
        /// <summary>
        /// Shared by every class in the "Sitio" collection; xUnit injects it and does not run tests
        /// of one collection in parallel with each other.
        /// </summary>
        private readonly SitioFixture _sitio;

        public UsuariosTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void Index_ListaSoloUsuariosDeLaEmpresaConRolesEstadoYBloqueo()
        {
            var (empresa, jefe) = EmpresaConAdministrador();
            string comercial = Unico("com");
            int comercialId = _sitio.CrearUsuario(comercial, Clave, "Comercial", empresa);
            // A lockout ten minutes ahead plus five failed attempts, and the company link switched
            // off below, are what make the row show Bloqueado hasta, Desbloquear and Inactivo.
            _sitio.Sql("UPDATE Usuarios SET BloqueadoHasta = @hasta, IntentosFallidos = 5 WHERE UsuarioId = @id", ("@hasta", DateTime.Now.AddMinutes(10)), ("@id", comercialId));
            _sitio.Sql("UPDATE UsuariosEmpresas SET Activo = 0 WHERE UsuarioId = @id", ("@id", comercialId));
            string ajeno = Unico("ajeno");
            // A user of a different company must not appear anywhere on the page, not just outside
            // the row.
            _sitio.CrearUsuario(ajeno, Clave, "Comercial", _sitio.CrearEmpresa(Unico("Ajena ")));

            string html = jefe.Abrir("Usuarios/Index").Html;

            string fila = Fila(html, comercial);
            Assert.Contains("<td>Comercial</td>", fila);
            Assert.Contains("<td>Inactivo</td>", fila);
            Assert.Contains("Bloqueado hasta", fila);
            Assert.Contains("<button type=\"submit\">Desbloquear</button>", fila);
            Assert.DoesNotContain(ajeno, html);
        }

        [Fact]
        public void Create_RechazaDuplicadoYClaveDebil_YElNuevoCambiaLaClaveAlEntrar()
        {
            var (_, jefe) = EmpresaConAdministrador();
            string nombre = Unico("nuevo");

            // The first post fails because the site reports the name "admin" as taken; the second
            // fails the digit rule; only the third is valid.
            Assert.Contains("El nombre de usuario ya existe.", jefe.EnviarFormulario("Usuarios/Create", CamposNuevo("admin", "Inicial123", true, "Comercial")).Html);
            Assert.Contains("La contraseña debe contener al menos un número.", jefe.EnviarFormulario("Usuarios/Create", CamposNuevo(nombre, "SinNumeros", true, "Comercial")).Html);
            // CamposNuevo always sends DebeCambiarPassword as true, which is why the new user's
            // first login ends on CambiarPasswordObligatorio.
            var creado = jefe.EnviarFormulario("Usuarios/Create", CamposNuevo(nombre, "Inicial123", true, "Comercial"));
            Assert.Contains("Usuario creado y asignado a la empresa activa.", creado.Html);
            Assert.Contains("<td>Comercial</td>", Fila(creado.Html, nombre));

            var nuevo = _sitio.NuevoNavegador();
            Assert.Equal("/Account/CambiarPasswordObligatorio", nuevo.IniciarSesion(nombre, "Inicial123").Ruta);
            var listo = nuevo.EnviarFormulario("Account/CambiarPasswordObligatorio", new Dictionary<string, string>
            {
                ["PasswordActual"] = "Inicial123",
                ["NuevaPassword"] = "Propia456",
                ["ConfirmarPassword"] = "Propia456"
            });
            Assert.Equal("/Tareas", listo.Ruta);
            // A fresh browser proves the new password was stored and the forced change was
            // cleared, since it lands straight on /Tareas.
            Assert.Equal("/Tareas", _sitio.NuevoNavegador().IniciarSesion(nombre, "Propia456").Ruta);
        }

        [Fact]
        public void Edit_GuardaLosDatosDelUsuario()
        {
            var (empresa, jefe) = EmpresaConAdministrador();
            string nombre = Unico("edit");
            int id = _sitio.CrearUsuario(nombre, Clave, "Comercial", empresa);

            // Posts the whole form, with the edit page path as the third argument, as Accion and
            // Restablecer do for their own pages.
            var editado = jefe.EnviarFormulario("Usuarios/Edit", new Dictionary<string, string>
            {
                ["UsuarioId"] = id.ToString(),
                ["UserName"] = nombre,
                ["Nombre"] = "Rosa",
                ["Apellido"] = "Benítez",
                ["Email"] = nombre + "@nuevo.com",
                ["Telefono"] = "0981 555 000",
                ["Activo"] = "true",
                ["DebeCambiarPassword"] = "false"
            }, "Usuarios/Edit/" + id);

            Assert.Contains("Usuario actualizado correctamente.", editado.Html);
            string fila = Fila(editado.Html, nombre);
            Assert.Contains("<td>Rosa Benítez</td>", fila);
            Assert.Contains("<td>" + nombre + "@nuevo.com</td>", fila);
            Assert.Contains("<td>0981 555 000</td>", fila);
        }

        [Fact]
        public void AccesoBloqueoCambioForzadoYRestablecer_CambianComoEntraElUsuario()
        {
            var (empresa, jefe) = EmpresaConAdministrador();
            string nombre = Unico("estado");
            int id = _sitio.CrearUsuario(nombre, Clave, "Comercial", empresa);
            // Only two users are linked to this company, so the other one is the Administrador
            // from EmpresaConAdministrador, whose session is jefe.
            string jefeId = _sitio.SqlEntero("SELECT UsuarioId FROM UsuariosEmpresas WHERE EmpresaId = @e AND UsuarioId <> @id", ("@e", empresa), ("@id", id)).ToString();

            // The Administrador may not switch off their own link; the second call switches off
            // the new user's link and the third switches it back on.
            Assert.Contains("No puede quitar su propio acceso a la empresa activa.", Accion(jefe, "CambiarEstado", jefeId));
            Assert.Contains("Acceso desactivado.", Accion(jefe, "CambiarEstado", id.ToString()));
            // With the only company link off, login ends at /Tenant/SinEmpresa instead of a normal
            // page.
            Assert.Equal("/Tenant/SinEmpresa", _sitio.NuevoNavegador().IniciarSesion(nombre, Clave).Ruta);
            Assert.Contains("Acceso activado.", Accion(jefe, "CambiarEstado", id.ToString()));

            // CambiarBloqueo toggles: the first post blocks, so login shows the lockout message,
            // and the second post unblocks.
            Assert.Contains("Usuario bloqueado.", Accion(jefe, "CambiarBloqueo", id.ToString()));
            Assert.Contains("El usuario está bloqueado temporalmente.", _sitio.NuevoNavegador().IniciarSesion(nombre, Clave).Html);
            Assert.Contains("Usuario desbloqueado.", Accion(jefe, "CambiarBloqueo", id.ToString()));

            Assert.Contains("El usuario deberá cambiar su contraseña al iniciar.", Accion(jefe, "ForzarCambioPassword", id.ToString()));
            Assert.Equal("/Account/CambiarPasswordObligatorio", _sitio.NuevoNavegador().IniciarSesion(nombre, Clave).Ruta);

            // Sends DebeCambiarPassword as false, so a successful reset also clears the forced
            // change set above, which is why the last login lands on /Tareas.
            Respuesta Restablecer(int usuarioId) => jefe.EnviarFormulario("Usuarios/ResetPassword", new Dictionary<string, string>
            {
                ["UsuarioId"] = usuarioId.ToString(),
                ["NuevaPassword"] = "Reinicio789",
                ["ConfirmarPassword"] = "Reinicio789",
                ["DebeCambiarPassword"] = "false"
            }, "Usuarios/ResetPassword/" + usuarioId);
            // The password is global: a user who also belongs to another company is not reset here.
            int compartido = _sitio.CrearUsuario(Unico("comp"), Clave, "Comercial", empresa, _sitio.CrearEmpresa(Unico("Otra ")));
            // CrearUsuario was given two companies here, so this user is linked to this company
            // and to a new one; the company Administrador is refused.
            Assert.Contains("Solo un SuperAdministrador puede restablecer la contraseña de un usuario que también accede a otras empresas.", Restablecer(compartido).Html);
            Assert.Contains("Contraseña restablecida correctamente.", Restablecer(id).Html);
            Assert.Equal("/Tareas", _sitio.NuevoNavegador().IniciarSesion(nombre, "Reinicio789").Ruta);
        }

        [Fact]
        public void Roles_LosRolesAsignadosDecidenLoQueElUsuarioAbre()
        {
            var (empresa, jefe) = EmpresaConAdministrador();
            string nombre = Unico("roles");
            int id = _sitio.CrearUsuario(nombre, Clave, "Comercial", empresa);
            var usuario = _sitio.NuevoNavegador();
            usuario.IniciarSesion(nombre, Clave);
            // The session is opened before any role change; the later checks reuse it, so role
            // changes take effect without logging in again.
            Assert.False(Puede(usuario, "Usuarios/Index"));

            // AsignarRoles without a role posts an empty form, which the site rejects.
            Assert.Contains("Seleccione al menos un rol.", AsignarRoles(jefe, id).Html);
            Assert.Contains("Roles actualizados correctamente.", AsignarRoles(jefe, id, "Administrador").Html);
            Assert.True(Puede(usuario, "Usuarios/Index"));
            Assert.Contains("<td>Administrador</td>", Fila(usuario.Abrir("Usuarios/Index").Html, nombre));

            AsignarRoles(jefe, id, "Comercial");
            // Posting Comercial alone takes access away again, so the post replaces the user's
            // roles rather than adding to them.
            Assert.False(Puede(usuario, "Usuarios/Index"));
        }

        [Fact]
        public void RolesDelSuperAdministrador_CrearEditarYElegirPermisos()
        {
            var admin = _sitio.Admin();
            string rol = Unico("Rol ");

            var creado = admin.EnviarFormulario("Roles/Create", new Dictionary<string, string> { ["Nombre"] = rol, ["Descripcion"] = "Solo consulta", ["Activo"] = "true" });
            Assert.Contains("Rol creado. Ahora asigne sus permisos.", creado.Html);
            Assert.Contains("Permisos del rol " + rol, creado.Html);
            // Ruta is the path after the create redirect; the role id is its last segment, e.g.
            // "/Roles/Permisos/12" gives "12".
            string rolId = creado.Ruta.Substring(creado.Ruta.LastIndexOf('/') + 1);

            var permisos = admin.EnviarFormulario("Roles/Permisos/" + rolId, new Dictionary<string, string> { ["permisosSeleccionados"] = PermisoId("Usuarios.Ver") });
            Assert.Contains("Permisos actualizados correctamente.", permisos.Html);
            // The regex checks the role's row in order: name, description, Activo, then cells
            // reading 0 and 1, with any whitespace between cells.
            Assert.Matches("<td>" + rol + "</td>\\s*<td>Solo consulta</td>\\s*<td>Activo</td>\\s*<td>0</td>\\s*<td>1</td>", permisos.Html);

            // Administrador is protected: renaming it to "Jefes" is refused, while the new role
            // can be renamed.
            Assert.Contains("El rol Administrador no puede desactivarse ni renombrarse.", admin.EnviarFormulario("Roles/Edit", CamposRol(RolId("Administrador"), "Jefes"), "Roles/Edit/" + RolId("Administrador")).Html);
            Assert.Contains("Rol actualizado correctamente.", admin.EnviarFormulario("Roles/Edit", CamposRol(rolId, rol + " editado"), "Roles/Edit/" + rolId).Html);

            // The chosen permissions are what a holder of the role can open.
            string nombre = Unico("consulta");
            // The user gets the renamed role in a company of its own, so only that role's single
            // permission applies.
            _sitio.CrearUsuario(nombre, Clave, rol + " editado", _sitio.CrearEmpresa(Unico("Consulta ")));
            var usuario = _sitio.NuevoNavegador();
            usuario.IniciarSesion(nombre, Clave);
            Assert.True(Puede(usuario, "Usuarios/Index"));
            // Usuarios.Ver opens the list but not Create.
            Assert.False(Puede(usuario, "Usuarios/Create"));
        }

        [Fact]
        public void CatalogoDePermisos_SoloSuperAdministrador()
        {
            var catalogo = _sitio.Admin().Abrir("Permisos/Index");
            Assert.Equal(HttpStatusCode.OK, catalogo.Estado);
            Assert.Contains("<tr><td>Usuarios.Ver</td><td>Ver</td><td>Ver usuarios</td></tr>", catalogo.Html);

            var (_, jefe) = EmpresaConAdministrador();
            var denegado = jefe.Abrir("Permisos/Index");
            // A company Administrador is refused with a 403 page whose HTML names Roles.Ver.
            Assert.Equal(HttpStatusCode.Forbidden, denegado.Estado);
            Assert.Contains("Roles.Ver", denegado.Html);
        }

        [Fact]
        public void PermisosUsuario_UneVariosRolesEIgnoraVinculosInactivos()
        {
            int empresa = _sitio.CrearEmpresa(Unico("Permisos "));
            int otra = _sitio.CrearEmpresa(Unico("Otra "));
            string nombre = Unico("varios");
            // Roles come from CrearRol and are passed by name; the first role is given through
            // CrearUsuario, the rest through Vincular.
            int id = _sitio.CrearUsuario(nombre, Clave, CrearRol(true, "Usuarios.Ver"), empresa);
            Vincular(id, empresa, CrearRol(true, "Usuarios.Crear"), true);
            // Inactive grant, inactive role, inactive link and a link in another company give nothing.
            string conConcesionInactiva = CrearRol(true, "Usuarios.Editar");
            _sitio.Sql("UPDATE RolesPermisos SET Activo = 0 WHERE RolId = (SELECT RolId FROM Roles WHERE Nombre = @rol)", ("@rol", conConcesionInactiva));
            Vincular(id, empresa, conConcesionInactiva, true);
            Vincular(id, empresa, CrearRol(false, "Usuarios.Editar"), true);
            Vincular(id, empresa, CrearRol(true, "Dashboard.Ver"), false);
            Vincular(id, otra, CrearRol(true, "Dashboard.Ver"), true);
            var usuario = _sitio.NuevoNavegador();
            usuario.IniciarSesion(nombre, Clave);

            Assert.True(Puede(usuario, "Usuarios/Index"));
            Assert.True(Puede(usuario, "Usuarios/Create"));
            // Usuarios.Editar only comes from the role whose grant was switched off and from an
            // inactive role, so Edit stays closed.
            Assert.False(Puede(usuario, "Usuarios/Edit/" + id));
            // Dashboard.Ver only comes through an inactive link and through a link in the other
            // company, so Home/Index stays closed.
            Assert.False(Puede(usuario, "Home/Index"));

            // Once the access to the company is switched off the roles there stop counting, even
            // in the session already open.
            _sitio.Sql("UPDATE UsuariosEmpresas SET Activo = 0 WHERE UsuarioId = @id", ("@id", id));
            // The same open session loses access at once, so the link is read on each request.
            Assert.False(Puede(usuario, "Usuarios/Index"));
        }

        [Fact]
        public void SuperAdministrador_ValeEnCualquierEmpresaMientrasSuVinculoEsteActivo()
        {
            var (empresa, _) = EmpresaConAdministrador();
            string conPermiso = Unico("verroles");
            _sitio.CrearUsuario(conPermiso, Clave, CrearRol(true, "Roles.Ver"), empresa);
            var sinRol = _sitio.NuevoNavegador();
            sinRol.IniciarSesion(conPermiso, Clave);
            // Holding Roles.Ver is not enough: the catalogue redirects asking for
            // SuperAdministrador itself.
            Assert.Equal("/Account/AccesoDenegado?permiso=SuperAdministrador", sinRol.Get("Permisos/Index").Redireccion);

            // The role is linked in company 1, with no membership there; the active company is another.
            string nombre = Unico("super");
            int id = _sitio.CrearUsuario(nombre, Clave, "Comercial", empresa);
            Vincular(id, 1, "SuperAdministrador", true);
            var super = _sitio.NuevoNavegador();
            super.IniciarSesion(nombre, Clave);
            // The SuperAdministrador role counts even though the user's active company is not
            // company 1.
            Assert.Equal(HttpStatusCode.OK, super.Abrir("Roles/Index").Estado);

            _sitio.Sql("UPDATE UsuariosEmpresasRoles SET Activo = 0 WHERE UsuarioId = @id AND EmpresaId = 1", ("@id", id));
            // With the company 1 link off, the open session gets a 403 for the catalogue.
            Assert.Equal(HttpStatusCode.Forbidden, super.Abrir("Permisos/Index").Estado);
        }

        [Fact]
        public void LimiteDeUsuariosDelPlan_CuentaSoloLosActivos()
        {
            var (empresa, jefe) = EmpresaConAdministrador();
            // The Administrador from EmpresaConAdministrador already fills one of the two places,
            // so one more create succeeds and the next is refused.
            _sitio.Sql("UPDATE Empresas SET LimiteUsuarios = 2 WHERE EmpresaId = @e", ("@e", empresa));
            const string mensaje = "El plan actual permite hasta 2 usuario(s).";

            Assert.Contains("Usuario creado", jefe.EnviarFormulario("Usuarios/Create", CamposNuevo(Unico("seg"), "Inicial123", true, "Comercial")).Html);
            var rechazo = jefe.EnviarFormulario("Usuarios/Create", CamposNuevo(Unico("ter"), "Inicial123", true, "Comercial"));
            // The limit message must appear exactly once on the rejected page.
            Assert.Single(Regex.Matches(rechazo.Html, Regex.Escape(mensaje)));

            string inactivo = Unico("inac");
            // An inactive user is created despite the full plan, because only active users count;
            // activating it then hits the limit.
            Assert.Contains("Usuario creado", jefe.EnviarFormulario("Usuarios/Create", CamposNuevo(inactivo, "Inicial123", false, "Comercial")).Html);
            string id = _sitio.SqlEntero("SELECT UsuarioId FROM Usuarios WHERE UserName = @u", ("@u", inactivo)).ToString();
            Assert.Contains(mensaje, Accion(jefe, "CambiarEstado", id));
        }

        /// <summary>
        /// Creates a company and an Administrador there, logs that user in, and returns both; the
        /// session's active company is this company.
        /// </summary>
        private (int empresa, Navegador jefe) EmpresaConAdministrador()
        {
            int empresa = _sitio.CrearEmpresa(Unico("Empresa "));
            string jefe = Unico("jefe");
            _sitio.CrearUsuario(jefe, Clave, "Administrador", empresa);
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(jefe, Clave);
            return (empresa, navegador);
        }

        /// <summary>Creates a role with active grants of the given permissions and returns its name.</summary>
        private string CrearRol(bool activo, params string[] codigos)
        {
            string nombre = Unico("Rol ");
            // The role row is written directly; activo lets tests build inactive roles.
            _sitio.Sql("INSERT INTO Roles (Nombre, Activo, FechaCreacion) VALUES (@nombre, @activo, @ahora)", ("@nombre", nombre), ("@activo", activo), ("@ahora", DateTime.Now));
            foreach (string codigo in codigos)
            {
                // INSERT SELECT across Roles and Permisos: a code that matches no permission
                // inserts nothing and raises no error.
                _sitio.Sql(
                    "INSERT INTO RolesPermisos (RolId, PermisoId, Activo, FechaCreacion) SELECT r.RolId, p.PermisoId, 1, @ahora FROM Roles r, Permisos p WHERE r.Nombre = @nombre AND p.Codigo = @codigo",
                    ("@nombre", nombre), ("@codigo", codigo), ("@ahora", DateTime.Now));
            }

            return nombre;
        }

        /// <summary>
        /// Links a user to a role in a company by role name; a name that matches no role inserts no
        /// row, and activo sets the link's own state.
        /// </summary>
        private void Vincular(int usuarioId, int empresaId, string rol, bool activo)
        {
            _sitio.Sql(
                "INSERT INTO UsuariosEmpresasRoles (UsuarioId, EmpresaId, RolId, Activo, FechaCreacion) SELECT @usuario, @empresa, RolId, @activo, @ahora FROM Roles WHERE Nombre = @rol",
                ("@usuario", usuarioId), ("@empresa", empresaId), ("@rol", rol), ("@activo", activo), ("@ahora", DateTime.Now));
        }

        /// <summary>
        /// Returns the id as a string because it goes straight into form fields.
        /// </summary>
        private string RolId(string nombre)
        {
            return _sitio.SqlEntero("SELECT RolId FROM Roles WHERE Nombre = @n", ("@n", nombre)).ToString();
        }

        private string PermisoId(string codigo)
        {
            return _sitio.SqlEntero("SELECT PermisoId FROM Permisos WHERE Codigo = @c", ("@c", codigo)).ToString();
        }

        /// <summary>
        /// Form for Usuarios/Create with one role, an email built from the user name, and the
        /// forced password change always on.
        /// </summary>
        private Dictionary<string, string> CamposNuevo(string userName, string password, bool activo, string rol)
        {
            return new Dictionary<string, string>
            {
                ["UserName"] = userName,
                ["Nombre"] = "Nuevo",
                ["Apellido"] = "Usuario",
                ["Email"] = userName + "@ejemplo.com",
                ["Password"] = password,
                ["ConfirmarPassword"] = password,
                ["DebeCambiarPassword"] = "true",
                ["Activo"] = activo ? "true" : "false",
                ["RolesSeleccionados"] = RolId(rol)
            };
        }

        private static Dictionary<string, string> CamposRol(string rolId, string nombre)
        {
            return new Dictionary<string, string> { ["RolId"] = rolId, ["Nombre"] = nombre, ["Descripcion"] = "Editado", ["Activo"] = "true" };
        }

        /// <summary>
        /// The field name is lowercase here, unlike CamposNuevo; with no role the dictionary stays
        /// empty.
        /// </summary>
        private Respuesta AsignarRoles(Navegador jefe, int usuarioId, string rol = null)
        {
            var campos = new Dictionary<string, string>();
            if (rol != null)
            {
                campos["rolesSeleccionados"] = RolId(rol);
            }

            return jefe.EnviarFormulario("Usuarios/Roles/" + usuarioId, campos);
        }

        /// <summary>Posts one of the per-row buttons of Usuarios/Index and returns the page shown after it.</summary>
        private static string Accion(Navegador navegador, string accion, string id)
        {
            // Every per-row action posts only the id, with Usuarios/Index as the page it comes
            // from.
            return navegador.EnviarFormulario("Usuarios/" + accion, new Dictionary<string, string> { ["id"] = id }, "Usuarios/Index").Html;
        }

        /// <summary>True unless the permission filters send the request to Account/AccesoDenegado.</summary>
        private static bool Puede(Navegador navegador, string ruta)
        {
            // A null Redireccion becomes empty and counts as allowed, so any response without a
            // redirect, whatever its status, returns true.
            return !(navegador.Get(ruta).Redireccion ?? string.Empty).Contains("AccesoDenegado");
        }

        private static string Fila(string html, string userName)
        {
            // Singleline lets ".*?" span lines; the lazy match stops at the first </tr> after the
            // cell holding exactly the escaped user name.
            var fila = Regex.Match(html, "<tr>\\s*<td>" + Regex.Escape(userName) + "</td>.*?</tr>", RegexOptions.Singleline);
            Assert.True(fila.Success, "No aparece la fila de " + userName);
            return fila.Value;
        }

    }
}
