/*
 * Tests drive the running site through Navegador sessions and check the results both in the
 * rendered HTML and in the database. A session is either the fixture's Admin() browser or a fresh
 * one that Entrar signs in as a user Datos has just created. Setup rows go in through Datos and
 * through the private helpers CrearPlan and EmpresaConPlan. Forms are built by Campos, and single
 * values are read back with SqlEntero or Fila, often as several columns joined with '|'. One
 * theory checks Empresa.EstaOperativa directly, without the site.
 */
using System;
using System.Collections.Generic;
using System.Net;
using CRM.Talvino.Core.Models;
using Xunit;
using static CRM.Talvino.Tests.Datos;

namespace CRM.Talvino.Tests
{
    /// <summary>
    /// Companies and SaaS plans through the running site, and the plan rules of SaaSLimiteService
    /// as the pages that apply them show them.
    /// </summary>
    [Collection("Sitio")]
    public class EmpresasTests
    {
        /// <summary>
        /// The fixture shared by the Sitio collection, which xUnit injects through the constructor.
        /// </summary>
        private readonly SitioFixture _sitio;

        public EmpresasTests(SitioFixture sitio)
        {
            _sitio = sitio;
        }

        [Fact]
        public void Index_SuperAdministradorVeTodas_ElRestoSoloLaSuya()
        {
            // Two companies with unique names let the full list be checked for both and the
            // restricted list for just one.
            string propia = Unico("Lista propia "), ajena = Unico("Lista ajena ");
            int empresa = _sitio.CrearEmpresa(propia);
            int otra = _sitio.CrearEmpresa(ajena);
            string nombre = Unico("lista");
            // This user administers only the first company.
            _sitio.CrearUsuario(nombre, "Clave1234", "Administrador", empresa);

            string todas = _sitio.Admin().Abrir("Empresas/Index").Html;
            Assert.Contains(propia, todas);
            Assert.Contains(ajena, todas);

            var navegador = Entrar(nombre);
            string suya = navegador.Abrir("Empresas/Index").Html;
            Assert.Contains(propia, suya);
            Assert.DoesNotContain(ajena, suya);
            // Opening the other company's details by id is refused with 403, not merely left out
            // of the list.
            Assert.Equal(HttpStatusCode.Forbidden, navegador.Abrir("Empresas/Details/" + otra).Estado);
        }

        [Fact]
        public void Details_MuestraUsuariosPlanYConsumo()
        {
            int empresa = _sitio.CrearEmpresa(Unico("Detalle "));
            string nombre = Unico("detalle");
            _sitio.CrearUsuario(nombre, "Clave1234", "Comercial", empresa);
            // One user and one lead give the counts of 1 shown in the consumption rows.
            _sitio.CrearLead(empresa, _sitio.CrearProducto(empresa, "Rollos"), "Bazar Uno");

            string html = _sitio.Admin().Abrir("Empresas/Details/" + empresa).Html;

            Assert.Contains("<td>" + nombre + "</td>", html);
            Assert.Contains("<td>Comercial</td>", html);
            // FREE is shown under its display name, Gratuito.
            Assert.Contains("<tr><th>Plan contratado</th><td>Gratuito</td></tr>", html);
            // The company has no limits of its own, so the FREE plan's 5 users and 200 leads apply.
            Assert.Contains("<tr><th>Usuarios activos</th><td>1 de 5</td></tr>", html);
            Assert.Contains("<tr><th>Leads activos</th><td>1 de 200</td></tr>", html);
        }

        [Fact]
        public void Create_PreseleccionaFree_YEditSoloCambiaSaaSSiEsSuperAdministrador()
        {
            var admin = _sitio.Admin();
            // The FREE id is read from the database rather than assumed, then used both to find
            // the preselected option and to post the form.
            long free = _sitio.SqlEntero("SELECT PlanSaaSId FROM PlanesSaaS WHERE Codigo = 'FREE'");
            Assert.Contains("<option selected=\"selected\" value=\"" + free + "\">Gratuito (FREE)</option>", admin.Abrir("Empresas/Create").Html);

            string nombre = Unico("Alta ");
            // LimiteUsuarios 50 is posted so the next check can show that the plan replaces it.
            var creada = admin.EnviarFormulario("Empresas/Create", Campos(
                "NombreComercial", nombre, "EstadoSaaS", "Activa", "OrigenAlta", "ManualTalvino", "PlanSaaSId", free, "LimiteUsuarios", 50, "Activo", true));
            Assert.Contains("Empresa creada correctamente.", creada.Html);
            int empresa = (int)_sitio.SqlEntero("SELECT EmpresaId FROM Empresas WHERE NombreComercial = @n", ("@n", nombre));
            // Ruta is the final path after the redirect, which is the new company's Details page.
            Assert.Equal("/Empresas/Details/" + empresa, creada.Ruta);
            // FREE allows no custom limits, so its own limit is copied instead of the typed 50.
            Assert.Equal(5L, _sitio.SqlEntero("SELECT LimiteUsuarios FROM Empresas WHERE EmpresaId = @id", ("@id", empresa)));

            string gerente = Unico("gerente");
            _sitio.CrearUsuario(gerente, "Clave1234", "Administrador", empresa);
            // A company Administrador posts a new RazonSocial together with Suspendida and Activo
            // false.
            var editada = Entrar(gerente).EnviarFormulario("Empresas/Edit", Campos(
                "EmpresaId", empresa, "NombreComercial", nombre, "RazonSocial", "Razón Nueva SA", "EstadoSaaS", "Suspendida", "Activo", false),
                "Empresas/Edit/" + empresa);
            Assert.Contains("Empresa actualizada correctamente.", editada.Html);
            // Only RazonSocial changed: the state stays Activa and Activo stays 1 when the
            // company's own administrator edits.
            Assert.Equal("Razón Nueva SA|Activa|1", Fila("SELECT RazonSocial || '|' || EstadoSaaS || '|' || Activo FROM Empresas WHERE EmpresaId = @id", empresa));

            // The same form posted by the Admin browser does change EstadoSaaS and OrigenAlta.
            admin.EnviarFormulario("Empresas/Edit", Campos(
                "EmpresaId", empresa, "NombreComercial", nombre, "EstadoSaaS", "Prueba", "OrigenAlta", "RegistroWeb", "PlanSaaSId", free, "Activo", true),
                "Empresas/Edit/" + empresa);
            Assert.Equal("Prueba|RegistroWeb", Fila("SELECT EstadoSaaS || '|' || OrigenAlta FROM Empresas WHERE EmpresaId = @id", empresa));
        }

        [Fact]
        public void CambiarEstadoYActivo_SuspendidaDejaFueraASusUsuarios_LaEmpresa1NoSeToca()
        {
            int empresa = _sitio.CrearEmpresa(Unico("Estado "));
            string nombre = Unico("estado");
            _sitio.CrearUsuario(nombre, "Clave1234", "Administrador", empresa);
            var admin = _sitio.Admin();
            string detalle = "Empresas/Details/" + empresa;

            Assert.Contains("Estado de la empresa actualizado.", admin.EnviarFormulario("Empresas/CambiarEstado", Campos("id", empresa, "estado", "Suspendida"), detalle).Html);
            // The company's own user, asking for Empresas/Index, ends up on
            // Tenant/EmpresaNoOperativa once the company is suspended.
            Assert.Equal("/Tenant/EmpresaNoOperativa", Entrar(nombre).Abrir("Empresas/Index").Ruta);
            // The admin switches its current company to the suspended one and can still open its
            // details, unlike the company's own user above.
            admin.EnviarFormulario("Tenant/Cambiar", Campos("empresaId", empresa), "Home/Index");
            Assert.Equal("/" + detalle, admin.Abrir(detalle).Ruta);

            // Posting only the id to CambiarActivo deactivates this active company.
            Assert.Contains("Empresa desactivada.", admin.EnviarFormulario("Empresas/CambiarActivo", Campos("id", empresa), detalle).Html);
            // The suspension and the deactivation are stored independently, and both remain.
            Assert.Equal("Suspendida|0", Fila("SELECT EstadoSaaS || '|' || Activo FROM Empresas WHERE EmpresaId = @id", empresa));
            // An unknown state changes nothing.
            Assert.Equal(HttpStatusCode.BadRequest, admin.EnviarFormulario("Empresas/CambiarEstado", Campos("id", empresa, "estado", "Pausada"), detalle).Estado);

            // Company 1 refuses both cancellation and deactivation, and the last check confirms it
            // is still Activa and active.
            Assert.Contains("La empresa principal de Talvino no puede suspenderse ni cancelarse.",
                admin.EnviarFormulario("Empresas/CambiarEstado", Campos("id", 1, "estado", "Cancelada"), "Empresas/Details/1").Html);
            Assert.Contains("La empresa principal de Talvino no puede desactivarse.",
                admin.EnviarFormulario("Empresas/CambiarActivo", Campos("id", 1), "Empresas/Details/1").Html);
            Assert.Equal("Activa|1", Fila("SELECT EstadoSaaS || '|' || Activo FROM Empresas WHERE EmpresaId = @id", 1));
        }

        [Fact]
        public void UsuariosDeLaEmpresa_AsignarCrearAccesoPrincipalYRol()
        {
            int empresa = _sitio.CrearEmpresa(Unico("Equipo "));
            string existente = Unico("exist");
            // No companies are passed, so the user has no membership yet and can be assigned.
            int existenteId = _sitio.CrearUsuario(existente, "Clave1234", "Comercial");
            var admin = _sitio.Admin();
            string detalle = "Empresas/Details/" + empresa;

            // The form takes role ids read from Roles by name, not fixed numbers.
            var asignado = admin.EnviarFormulario("Empresas/AsignarUsuario", Campos(
                "EmpresaId", empresa, "UsuarioId", existenteId, "RolId", RolId("Comercial"), "EsPrincipal", false), "Empresas/AsignarUsuario/" + empresa);
            Assert.Contains("Usuario asignado correctamente.", asignado.Html);
            Assert.Contains("<td>" + existente + "</td>", asignado.Html);

            string nuevo = Unico("nuevo");
            var alta = Campos("EmpresaId", empresa, "UserName", nuevo, "Nombre", "Nora", "Apellido", "Nueva", "Email", nuevo + "@ejemplo.com",
                "Password", "Clave1234", "ConfirmarPassword", "Clave1234", "RolId", RolId("Administrador"), "EsPrincipal", true, "DebeCambiarPassword", true);
            Assert.Contains("Usuario creado y asignado correctamente.", admin.EnviarFormulario("Empresas/CrearUsuario", alta, "Empresas/CrearUsuario/" + empresa).Html);
            // The identical form is posted twice: the second post fails on the user name. The
            // query below confirms the first post stored DebeCambiarPassword and EsPrincipal as
            // ticked.
            Assert.Contains("El nombre de usuario ya existe.", admin.EnviarFormulario("Empresas/CrearUsuario", alta, "Empresas/CrearUsuario/" + empresa).Html);
            Assert.Equal("1|1", Fila("SELECT u.DebeCambiarPassword || '|' || ue.EsPrincipal FROM Usuarios u JOIN UsuariosEmpresas ue ON ue.UsuarioId = u.UsuarioId WHERE u.UserName = @id", nuevo));

            // One dictionary serves CambiarAccesoUsuario and MarcarPrincipal and then, with rolId
            // added, ActualizarRol.
            var porUsuario = Campos("empresaId", empresa, "usuarioId", existenteId);
            Assert.Contains("Acceso desactivado.", admin.EnviarFormulario("Empresas/CambiarAccesoUsuario", porUsuario, detalle).Html);
            Assert.Contains("Empresa marcada como principal para el usuario.", admin.EnviarFormulario("Empresas/MarcarPrincipal", porUsuario, detalle).Html);
            // Access is off yet the membership is now principal, so the two flags are set
            // separately. EsPrincipal started at 0 from the assignment above.
            Assert.Equal("0|1", Fila("SELECT Activo || '|' || EsPrincipal FROM UsuariosEmpresas WHERE UsuarioId = @id", existenteId));

            porUsuario["rolId"] = RolId("Supervisor").ToString();
            Assert.Contains("Rol empresarial actualizado.", admin.EnviarFormulario("Empresas/ActualizarRol", porUsuario, detalle).Html);
            // group_concat over the active role rows returns only Supervisor, so the earlier
            // Comercial role no longer counts as active for this user.
            Assert.Equal("Supervisor", Fila("SELECT group_concat(r.Nombre) FROM UsuariosEmpresasRoles uer JOIN Roles r ON r.RolId = uer.RolId WHERE uer.Activo = 1 AND uer.UsuarioId = @id", existenteId));
        }

        [Fact]
        public void PlanesSaaS_CrearEditarConConfirmacionDeCodigoYDesactivar()
        {
            var admin = _sitio.Admin();
            // The form posts the code in lower case, while the later checks and the query use the
            // upper-case form, so the site stores the code upper-cased.
            string codigo = Unico("P").ToUpperInvariant();
            // The price is posted with a comma decimal and shown as 150.000,50, with a dot for
            // thousands.
            var plan = Campos("Codigo", codigo.ToLowerInvariant(), "Nombre", "Plan " + codigo, "LimiteUsuarios", 10, "LimiteLeads", 500, "WhatsAppModo", "Incluido",
                "IAEnabled", true, "PrecioMensual", "150000,5", "Moneda", "PYG", "Orden", 5, "Activo", true);

            var creado = admin.EnviarFormulario("PlanesSaaS/Create", plan);
            Assert.Contains("Plan SaaS creado correctamente.", creado.Html);
            Assert.Contains("<h1>Plan Plan " + codigo + " (" + codigo + ")</h1>", creado.Html);
            Assert.Contains("<tr><th>Precio mensual</th><td>150.000,50 PYG</td></tr>", creado.Html);
            // "Incluido" switches WhatsApp on although the box was not ticked.
            Assert.Contains("<tr><th>WhatsApp habilitado</th><td>Sí</td></tr>", creado.Html);
            long planId = _sitio.SqlEntero("SELECT PlanSaaSId FROM PlanesSaaS WHERE Codigo = @c", ("@c", codigo));
            Assert.Contains("<td>" + codigo + "</td>", admin.Abrir("PlanesSaaS/Index").Html);

            int empresa = _sitio.CrearEmpresa(Unico("Con plan "));
            // Assigning a company to the plan directly is what makes the code change below need
            // confirmation.
            _sitio.Sql("UPDATE Empresas SET PlanSaaSId = @p, PlanCodigo = @c WHERE EmpresaId = @id", ("@p", planId), ("@c", codigo), ("@id", empresa));
            plan["PlanSaaSId"] = planId.ToString();
            // CodigoOriginal carries the stored code, and Codigo gets an extra X, so the post is a
            // code change.
            plan["CodigoOriginal"] = codigo;
            plan["Codigo"] = codigo + "X";
            string edicion = "PlanesSaaS/Edit/" + planId;
            // Without ConfirmarCambioCodigo the edit is refused because a company is assigned to
            // the plan.
            Assert.Contains("Confirme el cambio de código: hay empresas asignadas a este plan.", admin.EnviarFormulario("PlanesSaaS/Edit", plan, edicion).Html);
            plan["ConfirmarCambioCodigo"] = "true";
            Assert.Contains("Plan SaaS actualizado correctamente.", admin.EnviarFormulario("PlanesSaaS/Edit", plan, edicion).Html);
            // The company's PlanCodigo follows the new code, and its LimiteUsuarios becomes the
            // plan's 10.
            Assert.Equal(codigo + "X|10", Fila("SELECT PlanCodigo || '|' || LimiteUsuarios FROM Empresas WHERE EmpresaId = @id", empresa));
            // An Enterprise plan without custom limits also overwrites its companies: it may not take WhatsApp away.
            plan["CodigoOriginal"] = plan["Codigo"];
            plan["EsEnterprise"] = "true";
            plan["WhatsAppModo"] = "No";
            Assert.Contains("no puede quitar WhatsApp porque la empresa", admin.EnviarFormulario("PlanesSaaS/Edit", plan, edicion).Html);

            // Deactivating a plan leaves its existing companies on it.
            var desactivado = admin.EnviarFormulario("PlanesSaaS/CambiarActivo", Campos("id", planId), "PlanesSaaS/Details/" + planId);
            Assert.Contains("Plan desactivado para nuevas asignaciones; las empresas existentes lo conservan.", desactivado.Html);
            Assert.Contains("<tr><th>Activo</th><td>No</td></tr>", desactivado.Html);
        }

        /// <summary>
        /// Activa, Prueba and a null state are operative. Suspendida, lower-case vencida and
        /// Cancelada are not, and Activo false makes even Activa non-operative.
        /// </summary>
        [Theory]
        [InlineData("Activa", true, true)]
        [InlineData("Prueba", true, true)]
        [InlineData(null, true, true)]
        [InlineData("Suspendida", true, false)]
        [InlineData("vencida", true, false)]
        [InlineData("Cancelada", true, false)]
        [InlineData("Activa", false, false)]
        public void EmpresaOperativa_SegunEstadoSaaSYActivo(string estado, bool activo, bool operativa)
        {
            // The model property is checked directly, with no site or database.
            Assert.Equal(operativa, new Empresa { EstadoSaaS = estado, Activo = activo }.EstaOperativa);
        }

        [Fact]
        public void Limites_SoloEnEmpresaOperativa_LimitePropioYDelPlan()
        {
            var admin = _sitio.Admin();
            // The company is created in state Vencida, so user creation there is refused before
            // any limit is counted.
            int vencida = _sitio.CrearEmpresa(Unico("Vencida "), "Vencida");
            Assert.Contains("La empresa no se encuentra activa. Contacte con el administrador del servicio.",
                admin.EnviarFormulario("Empresas/CrearUsuario", AltaUsuario(vencida), "Empresas/CrearUsuario/" + vencida).Html);

            // A plan with custom limits: the company's own user limit of 1 wins, and its empty lead
            // limit falls back to the plan's 50. "Prueba" is an operative state.
            long plan = CrearPlan(Unico("M"), 3, 50, false, false, true);
            // CrearPlan arguments are the code, a user limit of 3, a lead limit of 50, no
            // WhatsApp, no AI, and custom limits allowed.
            string nombre = Unico("Medida ");
            int empresa = _sitio.CrearEmpresa(nombre);
            // The edit assigns the plan, sets Prueba and types a user limit of 1, leaving the lead
            // limit empty.
            admin.EnviarFormulario("Empresas/Edit", Campos(
                "EmpresaId", empresa, "NombreComercial", nombre, "EstadoSaaS", "Prueba", "OrigenAlta", "ManualTalvino", "PlanSaaSId", plan, "LimiteUsuarios", 1, "Activo", true),
                "Empresas/Edit/" + empresa);
            string html = admin.Abrir("Empresas/Details/" + empresa).Html;
            // No user belongs to this company yet, so both counts start at 0.
            Assert.Contains("<tr><th>Usuarios activos</th><td>0 de 1</td></tr>", html);
            Assert.Contains("<tr><th>Leads activos</th><td>0 de 50</td></tr>", html);

            // The first user fills the limit of 1, and the identical second request is refused
            // with the plan's message.
            Assert.Contains("Usuario creado y asignado correctamente.", admin.EnviarFormulario("Empresas/CrearUsuario", AltaUsuario(empresa), "Empresas/CrearUsuario/" + empresa).Html);
            Assert.Contains("El plan actual permite hasta 1 usuario(s). Para agregar más usuarios, cambie el plan de la empresa.",
                admin.EnviarFormulario("Empresas/CrearUsuario", AltaUsuario(empresa), "Empresas/CrearUsuario/" + empresa).Html);
        }

        [Fact]
        public void WhatsAppEIA_NecesitanElPlanYLaEmpresa()
        {
            long sinNada = CrearPlan(Unico("S"), 5, 200, false, false, false);
            long conTodo = CrearPlan(Unico("T"), 5, 200, true, true, false);
            // The three companies cover the company switch on with the plan off, the plan on with
            // the switch off, and both on.
            int soloEmpresa = EmpresaConPlan(sinNada, true);
            int soloPlan = EmpresaConPlan(conTodo, false);
            int ambos = EmpresaConPlan(conTodo, true);
            string nombre = Unico("interr");
            // One Comercial user belongs to all three companies, with the first as principal, so
            // the loop can switch between them.
            _sitio.CrearUsuario(nombre, "Clave1234", "Comercial", soloEmpresa, soloPlan, ambos);
            var navegador = Entrar(nombre);

            // The details page reports the plan and the company switch separately.
            Assert.Contains("<tr><th>WhatsApp Cloud API</th><td>Plan: no incluido · Empresa: habilitado</td></tr>", _sitio.Admin().Abrir("Empresas/Details/" + soloEmpresa).Html);

            foreach (int empresa in new[] { soloEmpresa, soloPlan, ambos })
            {
                // Changes the user's current company, so the requests that follow run under it.
                navegador.EnviarFormulario("Tenant/Cambiar", Campos("empresaId", empresa), "Home/Index");
                // A fresh lead in each company gives the copilot a real id, while WhatsApp is
                // probed with id 0, so only the permission check decides between 302 and 404.
                int lead = _sitio.CrearLead(empresa, _sitio.CrearProducto(empresa, "Rollos"), "Lead IA");

                // Allowed, WhatsApp gets as far as looking up the (missing) lead; refused, it goes back to the board.
                Assert.Equal(empresa == ambos ? HttpStatusCode.NotFound : HttpStatusCode.Found, navegador.Get("Tareas/AbrirWhatsApp/0").Estado);
                // Allowed, the copilot records an execution (manual mode, no AI configured).
                navegador.EnviarFormulario("Copiloto/Analizar", Campos("leadId", lead), "Home/Index");
                // Filtering by company as well as by lead id keeps executions from other companies
                // out of the count.
                Assert.Equal(empresa == ambos ? 1L : 0L, _sitio.SqlEntero("SELECT COUNT(*) FROM EjecucionesIA WHERE EntidadId = @id AND EmpresaId = @e", ("@id", lead), ("@e", empresa)));
                // Only a refusal by the plan is audited.
                Assert.Equal(empresa == soloEmpresa ? 2L : 0L, _sitio.SqlEntero(
                    "SELECT COUNT(*) FROM AuditoriaSeguridad WHERE EmpresaId = @e AND Evento IN ('SaaS_Bloqueo_WhatsApp', 'SaaS_Bloqueo_IA')", ("@e", empresa)));
            }
        }

        /// <summary>
        /// Every user these tests create has the password Clave1234, so only the name is needed.
        /// </summary>
        private Navegador Entrar(string usuario)
        {
            var navegador = _sitio.NuevoNavegador();
            navegador.IniciarSesion(usuario, "Clave1234");
            return navegador;
        }

        /// <summary>
        /// Role ids are looked up by name because the tests do not fix their numbers.
        /// </summary>
        private long RolId(string nombre)
        {
            return _sitio.SqlEntero("SELECT RolId FROM Roles WHERE Nombre = @n", ("@n", nombre));
        }

        private string Fila(string sql, object id)
        {
            return Convert.ToString(_sitio.Sql(sql, ("@id", id)));
        }

        /// <summary>
        /// WhatsApp true maps to mode Opcional and false to No, with WhatsAppEnabled matching. The
        /// plan is not Enterprise and is hidden from registration.
        /// </summary>
        private long CrearPlan(string codigo, int usuarios, int leads, bool whatsApp, bool ia, bool personalizados)
        {
            return _sitio.SqlEntero(
                "INSERT INTO PlanesSaaS (Codigo, Nombre, LimiteUsuarios, LimiteLeads, WhatsAppModo, IAEnabled, WhatsAppEnabled, EsEnterprise, PermiteLimitesPersonalizados, Orden, VisibleEnRegistro, Activo, FechaCreacion) " +
                "VALUES (@c, @c, @u, @l, @modo, @ia, @wa, 0, @p, 9, 0, 1, @ahora); SELECT last_insert_rowid();",
                ("@c", codigo.ToUpperInvariant()), ("@u", usuarios), ("@l", leads), ("@modo", whatsApp ? "Opcional" : "No"), ("@ia", ia), ("@wa", whatsApp), ("@p", personalizados), ("@ahora", DateTime.Now));
        }

        /// <summary>A company on the plan with both its WhatsApp and AI switches set as given.</summary>
        private int EmpresaConPlan(long plan, bool encendidos)
        {
            int empresa = _sitio.CrearEmpresa(Unico("Interruptores "));
            // Both switches take the same value from encendidos.
            _sitio.Sql("UPDATE Empresas SET PlanSaaSId = @p, WhatsAppEnabled = @on, IAEnabled = @on WHERE EmpresaId = @id", ("@p", plan), ("@on", encendidos), ("@id", empresa));
            return empresa;
        }

        private Dictionary<string, string> AltaUsuario(int empresa)
        {
            // A new user name on every call means a refused post fails on state or limits, never
            // on a duplicate name.
            string nombre = Unico("alta");
            return Campos("EmpresaId", empresa, "UserName", nombre, "Nombre", "Ana", "Apellido", "Alta", "Email", nombre + "@ejemplo.com",
                "Password", "Clave1234", "ConfirmarPassword", "Clave1234", "RolId", RolId("Comercial"), "EsPrincipal", true, "DebeCambiarPassword", false);
        }

        /// <summary>Form fields from name/value pairs; booleans are posted as "true"/"false".</summary>
        private static Dictionary<string, string> Campos(params object[] pares)
        {
            var campos = new Dictionary<string, string>();
            // Names sit at even indexes with the value after each one. A repeated name keeps its
            // last value, and a long id passes through Convert.ToString as its digits.
            for (int i = 0; i < pares.Length; i += 2)
            {
                campos[(string)pares[i]] = pares[i + 1] is bool b ? (b ? "true" : "false") : Convert.ToString(pares[i + 1]);
            }

            return campos;
        }

    }
}
