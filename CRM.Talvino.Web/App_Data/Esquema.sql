-- =============================================================================================
-- CRM Talvino: esquema SQLite y datos iniciales.
--
-- Crea las 25 tablas tal como las mapea CrmDbContext (EF6 con SetInitializer(null): EF no crea
-- ni revisa el esquema, así que cada columna debe coincidir con la propiedad de la entidad) y
-- carga los catálogos que el código busca por nombre: estados de lead, tipos de actividad, roles,
-- permisos, el plan FREE, la empresa 1 y el usuario administrador inicial.
--
-- Uso:  sqlite3 App_Data/CRM_Talvino.db < App_Data/Esquema.sql   (start.sh lo hace si falta la base)
--
-- Tipos: int/long/bool -> INTEGER, string -> TEXT, decimal -> NUMERIC, DateTime -> DATETIME
-- (texto 'AAAA-MM-DD HH:MM:SS'), byte[] -> BLOB, Guid -> UNIQUEIDENTIFIER (la cadena de conexión
-- usa BinaryGUID=False, así que se guarda como texto). Las claves int/long son
-- INTEGER PRIMARY KEY AUTOINCREMENT. Sin REFERENCES: las relaciones las define solo EF.
--
-- Usuario inicial: admin / Admin2024!  (debe cambiar la contraseña en el primer ingreso).
-- =============================================================================================

PRAGMA foreign_keys = OFF;
BEGIN TRANSACTION;

-- ---------------------------------------------------------------------------------------------
-- Catálogo y empresas
-- ---------------------------------------------------------------------------------------------

CREATE TABLE Productos (
    ProductoId              INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    Nombre                  TEXT     NOT NULL,
    NombreComercial         TEXT     NULL,
    Descripcion             TEXT     NULL,
    UrlLanding              TEXT     NULL,
    Estado                  TEXT     NOT NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL,
    UsuarioCreacionId       INTEGER  NULL,
    UsuarioModificacionId   INTEGER  NULL
);

CREATE TABLE Empresas (
    EmpresaId                       INTEGER PRIMARY KEY AUTOINCREMENT,
    PlanSaaSId                      INTEGER  NULL,
    NombreComercial                 TEXT     NOT NULL,
    RazonSocial                     TEXT     NULL,
    RUC                             TEXT     NULL,
    Email                           TEXT     NULL,
    Telefono                        TEXT     NULL,
    WhatsApp                        TEXT     NULL,
    Dominio                         TEXT     NULL,
    Subdominio                      TEXT     NULL,
    UrlBase                         TEXT     NULL,
    LogoUrl                         TEXT     NULL,
    WhatsAppPhoneNumberId           TEXT     NULL,
    WhatsAppWabaId                  TEXT     NULL,
    EstadoSaaS                      TEXT     NULL,
    OrigenAlta                      TEXT     NULL,
    PermiteAutoservicio             INTEGER  NOT NULL,
    RequiereVerificacion            INTEGER  NOT NULL,
    FechaInicioPrueba               DATETIME NULL,
    FechaFinPrueba                  DATETIME NULL,
    FechaInicioSuscripcion          DATETIME NULL,
    FechaProximoVencimiento         DATETIME NULL,
    PlanCodigo                      TEXT     NULL,
    LimiteUsuarios                  INTEGER  NULL,
    LimiteLeads                     INTEGER  NULL,
    LimiteMensajesWhatsAppMensual   INTEGER  NULL,
    IAEnabled                       INTEGER  NOT NULL,
    WhatsAppEnabled                 INTEGER  NOT NULL,
    Activo                          INTEGER  NOT NULL,
    FechaCreacion                   DATETIME NOT NULL,
    FechaModificacion               DATETIME NULL
);

CREATE TABLE EmpresaParametros (
    EmpresaParametroId      INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    Grupo                   TEXT     NOT NULL,
    Clave                   TEXT     NOT NULL,
    TipoDato                TEXT     NOT NULL,
    ValorTexto              TEXT     NULL,
    ValorCifrado            TEXT     NULL,
    EsSecreto               INTEGER  NOT NULL,
    Descripcion             TEXT     NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL,
    UsuarioModificacionId   INTEGER  NULL
);

CREATE TABLE EmpresaIntegraciones (
    EmpresaIntegracionId    INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    TipoIntegracion         TEXT     NOT NULL,
    Nombre                  TEXT     NOT NULL,
    Entorno                 TEXT     NULL,
    Activa                  INTEGER  NOT NULL,
    EsPrincipal             INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL,
    UsuarioModificacionId   INTEGER  NULL,
    FechaUltimaPrueba       DATETIME NULL,
    UltimaPruebaExitosa     INTEGER  NULL,
    MensajeUltimaPrueba     TEXT     NULL
);

CREATE TABLE EmpresaIntegracionParametros (
    EmpresaIntegracionParametroId   INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaIntegracionId            INTEGER  NOT NULL,
    Clave                           TEXT     NOT NULL,
    TipoDato                        TEXT     NOT NULL,
    ValorTexto                      TEXT     NULL,
    ValorCifrado                    TEXT     NULL,
    EsSecreto                       INTEGER  NOT NULL,
    Descripcion                     TEXT     NULL,
    FechaCreacion                   DATETIME NOT NULL,
    FechaModificacion               DATETIME NULL,
    UsuarioModificacionId           INTEGER  NULL
);

CREATE TABLE PlanesSaaS (
    PlanSaaSId                      INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo                          TEXT     NOT NULL,
    Nombre                          TEXT     NOT NULL,
    Descripcion                     TEXT     NULL,
    LimiteUsuarios                  INTEGER  NULL,
    LimiteLeads                     INTEGER  NULL,
    WhatsAppModo                    TEXT     NOT NULL,
    IAEnabled                       INTEGER  NOT NULL,
    WhatsAppEnabled                 INTEGER  NOT NULL,
    EsEnterprise                    INTEGER  NOT NULL,
    PermiteLimitesPersonalizados    INTEGER  NOT NULL,
    PrecioMensual                   NUMERIC  NULL,
    Moneda                          TEXT     NULL,
    Orden                           INTEGER  NOT NULL,
    VisibleEnRegistro               INTEGER  NOT NULL,
    Activo                          INTEGER  NOT NULL,
    FechaCreacion                   DATETIME NOT NULL,
    FechaModificacion               DATETIME NULL
);

CREATE TABLE UsuariosEmpresas (
    UsuarioEmpresaId        INTEGER PRIMARY KEY AUTOINCREMENT,
    UsuarioId               INTEGER  NOT NULL,
    EmpresaId               INTEGER  NOT NULL,
    Activo                  INTEGER  NOT NULL,
    EsPrincipal             INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL
);

CREATE TABLE UsuariosEmpresasRoles (
    UsuarioEmpresaRolId     INTEGER PRIMARY KEY AUTOINCREMENT,
    UsuarioId               INTEGER  NOT NULL,
    EmpresaId               INTEGER  NOT NULL,
    RolId                   INTEGER  NOT NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL
);

-- ---------------------------------------------------------------------------------------------
-- Comercial: campañas, leads, contactos, actividades, plantillas, webhook
-- ---------------------------------------------------------------------------------------------

CREATE TABLE Campanas (
    CampanaId               INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    ProductoId              INTEGER  NOT NULL,
    Nombre                  TEXT     NOT NULL,
    Descripcion             TEXT     NULL,
    FechaInicio             DATETIME NULL,
    FechaFin                DATETIME NULL,
    Estado                  TEXT     NOT NULL,
    Observaciones           TEXT     NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL,
    UsuarioCreacionId       INTEGER  NULL,
    UsuarioModificacionId   INTEGER  NULL
);

CREATE TABLE Leads (
    LeadId                  INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    ProductoId              INTEGER  NOT NULL,
    CampanaId               INTEGER  NULL,
    EstadoLeadId            INTEGER  NOT NULL,
    ResponsableUsuarioId    INTEGER  NULL,
    NombreEmpresa           TEXT     NOT NULL,
    Rubro                   TEXT     NULL,
    Ciudad                  TEXT     NULL,
    Departamento            TEXT     NULL,
    Pais                    TEXT     NULL,
    Direccion               TEXT     NULL,
    Telefono                TEXT     NULL,
    WhatsApp                TEXT     NULL,
    Email                   TEXT     NULL,
    SitioWeb                TEXT     NULL,
    Facebook                TEXT     NULL,
    Instagram               TEXT     NULL,
    LinkedIn                TEXT     NULL,
    Fuente                  TEXT     NULL,
    Prioridad               TEXT     NULL,
    Observaciones           TEXT     NULL,
    FechaAlta               DATETIME NOT NULL,
    FechaUltimoContacto     DATETIME NULL,
    FechaProximoSeguimiento DATETIME NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL,
    UsuarioCreacionId       INTEGER  NULL,
    UsuarioModificacionId   INTEGER  NULL
);

CREATE TABLE EstadosLead (
    EstadoLeadId            INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre                  TEXT     NOT NULL,
    Orden                   INTEGER  NOT NULL,
    Activo                  INTEGER  NOT NULL
);

CREATE TABLE ContactosLead (
    ContactoId              INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    LeadId                  INTEGER  NOT NULL,
    Nombre                  TEXT     NOT NULL,
    Cargo                   TEXT     NULL,
    Telefono                TEXT     NULL,
    WhatsApp                TEXT     NULL,
    Email                   TEXT     NULL,
    EsPrincipal             INTEGER  NOT NULL,
    Observaciones           TEXT     NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL
);

CREATE TABLE ActividadesLead (
    ActividadId             INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    LeadId                  INTEGER  NOT NULL,
    UsuarioId               INTEGER  NOT NULL,
    TipoActividadId         INTEGER  NOT NULL,
    FechaActividad          DATETIME NOT NULL,
    Resultado               TEXT     NULL,
    Comentario              TEXT     NOT NULL,
    ProximaAccion           TEXT     NULL,
    FechaProximaAccion      DATETIME NULL,
    FechaCreacion           DATETIME NOT NULL,
    Activo                  INTEGER  NOT NULL,
    PlantillaMensajeId      INTEGER  NULL,
    Canal                   TEXT     NULL,
    MensajeEnviado          TEXT     NULL,
    TokenOperacion          UNIQUEIDENTIFIER NULL,
    MetaMessageId           TEXT     NULL,
    WhatsAppEstado          TEXT     NULL,
    WhatsAppEstadoFechaUtc  DATETIME NULL,
    WhatsAppErrorCodigo     TEXT     NULL,
    WhatsAppErrorDetalle    TEXT     NULL
);

CREATE TABLE WhatsAppWebhookEventos (
    WhatsAppWebhookEventoId INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NULL,
    EventId                 TEXT     NULL,
    TipoEvento              TEXT     NULL,
    WaId                    TEXT     NULL,
    PhoneNumberId           TEXT     NULL,
    WabaId                  TEXT     NULL,
    MetaMessageId           TEXT     NULL,
    Status                  TEXT     NULL,
    FromNumber              TEXT     NULL,
    ToNumber                TEXT     NULL,
    TextoMensaje            TEXT     NULL,
    PayloadOriginal         TEXT     NOT NULL,
    Procesado               INTEGER  NOT NULL,
    AsociadoLeadId          INTEGER  NULL,
    AsociadoActividadId     INTEGER  NULL,
    ErrorProcesamiento      TEXT     NULL,
    FechaEventoUtc          DATETIME NULL,
    FechaRecepcionUtc       DATETIME NOT NULL
);

CREATE TABLE TiposActividad (
    TipoActividadId         INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre                  TEXT     NOT NULL,
    Activo                  INTEGER  NOT NULL
);

CREATE TABLE PlantillasMensaje (
    PlantillaMensajeId      INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    ProductoId              INTEGER  NULL,
    Nombre                  TEXT     NOT NULL,
    Canal                   TEXT     NOT NULL,
    Texto                   TEXT     NOT NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL,
    UsuarioCreacionId       INTEGER  NULL,
    UsuarioModificacionId   INTEGER  NULL
);

-- ---------------------------------------------------------------------------------------------
-- Seguridad
-- ---------------------------------------------------------------------------------------------

CREATE TABLE Usuarios (
    UsuarioId               INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre                  TEXT     NOT NULL,
    Apellido                TEXT     NOT NULL,
    Email                   TEXT     NOT NULL,
    Telefono                TEXT     NULL,
    UserName                TEXT     NOT NULL,
    PasswordHash            TEXT     NOT NULL,
    DebeCambiarPassword     INTEGER  NOT NULL,
    UltimoCambioPassword    DATETIME NULL,
    UltimoLogin             DATETIME NULL,
    IntentosFallidos        INTEGER  NOT NULL,
    BloqueadoHasta          DATETIME NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL
);

CREATE TABLE Roles (
    RolId                   INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre                  TEXT     NOT NULL,
    Descripcion             TEXT     NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL
);

CREATE TABLE UsuariosRoles (
    UsuarioRolId            INTEGER PRIMARY KEY AUTOINCREMENT,
    UsuarioId               INTEGER  NOT NULL,
    RolId                   INTEGER  NOT NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL
);

CREATE TABLE Permisos (
    PermisoId               INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo                  TEXT     NOT NULL,
    Modulo                  TEXT     NOT NULL,
    Accion                  TEXT     NOT NULL,
    Descripcion             TEXT     NULL,
    Activo                  INTEGER  NOT NULL
);

CREATE TABLE RolesPermisos (
    RolPermisoId            INTEGER PRIMARY KEY AUTOINCREMENT,
    RolId                   INTEGER  NOT NULL,
    PermisoId               INTEGER  NOT NULL,
    Activo                  INTEGER  NOT NULL,
    FechaCreacion           DATETIME NOT NULL
);

-- Tabla en singular (el DbSet se llama AuditoriasSeguridad). Clave long.
CREATE TABLE AuditoriaSeguridad (
    AuditoriaSeguridadId    INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    UsuarioId               INTEGER  NULL,
    Evento                  TEXT     NOT NULL,
    Descripcion             TEXT     NULL,
    Fecha                   DATETIME NOT NULL,
    Ip                      TEXT     NULL,
    UserAgent               TEXT     NULL
);

-- ---------------------------------------------------------------------------------------------
-- IA
-- ---------------------------------------------------------------------------------------------

-- Tabla en singular (el DbSet se llama ConfiguracionesIA).
CREATE TABLE ConfiguracionIA (
    ConfiguracionIAId       INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    Habilitado              INTEGER  NOT NULL,
    Modo                    TEXT     NOT NULL,
    Proveedor               TEXT     NOT NULL,
    Modelo                  TEXT     NOT NULL,
    EndpointApi             TEXT     NULL,
    TipoAutenticacion       TEXT     NOT NULL,
    NombreHeaderApiKey      TEXT     NULL,
    OrigenClave             TEXT     NOT NULL,
    NombreVariableEntorno   TEXT     NULL,
    ClaveProtegida          BLOB     NULL,
    MaxSolicitudesDiarias   INTEGER  NOT NULL,
    TimeoutSegundos         INTEGER  NOT NULL,
    FechaUltimaPrueba       DATETIME NULL,
    UltimaPruebaExitosa     INTEGER  NULL,
    MensajeUltimaPrueba     TEXT     NULL,
    FechaCreacion           DATETIME NOT NULL,
    FechaModificacion       DATETIME NULL,
    UsuarioModificacionId   INTEGER  NULL
);

-- Clave long.
CREATE TABLE EjecucionesIA (
    EjecucionIAId           INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    TipoOperacion           TEXT     NOT NULL,
    EntidadTipo             TEXT     NULL,
    EntidadId               INTEGER  NULL,
    Proveedor               TEXT     NULL,
    Modelo                  TEXT     NULL,
    Estado                  TEXT     NOT NULL,
    DuracionMs              INTEGER  NOT NULL,
    TokensEntrada           INTEGER  NULL,
    TokensSalida            INTEGER  NULL,
    Error                   TEXT     NULL,
    FechaCreacion           DATETIME NOT NULL,
    UsuarioId               INTEGER  NULL
);

-- Clave long; EjecucionIAId es long?.
CREATE TABLE SugerenciasIA (
    SugerenciaIAId          INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId               INTEGER  NOT NULL,
    LeadId                  INTEGER  NOT NULL,
    EjecucionIAId           INTEGER  NULL,
    Resumen                 TEXT     NOT NULL,
    PrioridadSugerida       TEXT     NULL,
    ProximaAccion           TEXT     NULL,
    FechaProximaAccion      DATETIME NULL,
    MensajeSugerido         TEXT     NULL,
    Explicacion             TEXT     NULL,
    Confianza               INTEGER  NULL,
    Estado                  TEXT     NOT NULL,
    FechaCreacion           DATETIME NOT NULL,
    UsuarioCreacionId       INTEGER  NULL,
    FechaDecision           DATETIME NULL,
    UsuarioDecisionId       INTEGER  NULL,
    Aplicada                INTEGER  NOT NULL,
    EnviadaPorCloudApi      INTEGER  NOT NULL,
    FechaEnvio              DATETIME NULL,
    MetaMessageId           TEXT     NULL,
    UsuarioEnvioId          INTEGER  NULL
);

-- Un mismo envío (TokenOperacion) se registra una sola vez por empresa: MensajesController toma
-- el error de clave duplicada al guardar como "envío ya registrado".
CREATE UNIQUE INDEX UX_ActividadesLead_EmpresaId_TokenOperacion
    ON ActividadesLead (EmpresaId, TokenOperacion)
    WHERE TokenOperacion IS NOT NULL;

-- =============================================================================================
-- Datos iniciales
-- =============================================================================================

-- Estados de lead (globales). Nombre y Orden deben coincidir con TareasController.ObtenerOrdenEstado;
-- Orden 9, 10 y 11 son los estados cerrados.
INSERT INTO EstadosLead (Nombre, Orden, Activo) VALUES
    ('Nuevo',                  1, 1),
    ('Contactado',             2, 1),
    ('Respondió',              3, 1),
    ('Interesado',             4, 1),
    ('Demo agendada',          5, 1),
    ('Demo realizada',         6, 1),
    ('Propuesta enviada',      7, 1),
    ('Negociación',            8, 1),
    ('Ganado',                 9, 1),
    ('Perdido',               10, 1),
    ('No interesado',         11, 1),
    ('Pendiente seguimiento', 12, 1);

-- Tipos de actividad (globales) que el código busca por Nombre.
INSERT INTO TiposActividad (Nombre, Activo) VALUES
    ('WhatsApp enviado',       1),
    ('WhatsApp recibido',      1),
    ('Respuesta recibida',     1),
    ('Llamada',                1),
    ('Cambio de estado',       1),
    ('Seguimiento programado', 1),
    ('Nota interna',           1);

-- Roles (globales). SuperAdministrador no se puede asignar desde la interfaz.
INSERT INTO Roles (Nombre, Descripcion, Activo, FechaCreacion) VALUES
    ('SuperAdministrador', 'Administración de la plataforma: todas las empresas, planes SaaS y roles.', 1, datetime('now', 'localtime')),
    ('Administrador',      'Administración de su empresa: usuarios, configuración y toda la gestión comercial.', 1, datetime('now', 'localtime')),
    ('Supervisor',         'Supervisa la gestión comercial y ve los leads de todos los comerciales.', 1, datetime('now', 'localtime')),
    ('Comercial',          'Gestión comercial diaria de los leads asignados.', 1, datetime('now', 'localtime'));

-- Permisos: uno por cada código usado en [Permiso("...")] y PermisosUsuario.Tiene(...).
INSERT INTO Permisos (Codigo, Modulo, Accion, Descripcion, Activo) VALUES
    ('Actividades.Crear', 'Actividades', 'Crear', 'Registrar actividades de un lead', 1),
    ('Campanas.Crear', 'Campanas', 'Crear', 'Crear campañas', 1),
    ('Campanas.Editar', 'Campanas', 'Editar', 'Editar campañas', 1),
    ('Campanas.Ver', 'Campanas', 'Ver', 'Ver campañas', 1),
    ('Contactos.Crear', 'Contactos', 'Crear', 'Crear contactos de un lead', 1),
    ('Contactos.Editar', 'Contactos', 'Editar', 'Editar contactos de un lead', 1),
    ('ConversacionAsistida.EnviarCloudApi', 'ConversacionAsistida', 'EnviarCloudApi', 'Enviar por WhatsApp Cloud API los mensajes sugeridos por la IA', 1),
    ('Dashboard.Ver', 'Dashboard', 'Ver', 'Ver el panel principal', 1),
    ('EmpresaIntegraciones.Editar', 'EmpresaIntegraciones', 'Editar', 'Editar las integraciones de la empresa', 1),
    ('EmpresaIntegraciones.Probar', 'EmpresaIntegraciones', 'Probar', 'Probar la conexión de las integraciones', 1),
    ('EmpresaIntegraciones.Secretos', 'EmpresaIntegraciones', 'Secretos', 'Gestionar los secretos de las integraciones', 1),
    ('EmpresaIntegraciones.Ver', 'EmpresaIntegraciones', 'Ver', 'Ver las integraciones de la empresa', 1),
    ('EmpresaParametros.Editar', 'EmpresaParametros', 'Editar', 'Editar los parámetros de la empresa', 1),
    ('EmpresaParametros.Ver', 'EmpresaParametros', 'Ver', 'Ver los parámetros de la empresa', 1),
    ('EmpresaRoles.Editar', 'EmpresaRoles', 'Editar', 'Asignar roles a los usuarios de la empresa', 1),
    ('EmpresaUsuarios.Editar', 'EmpresaUsuarios', 'Editar', 'Agregar y editar usuarios de la empresa', 1),
    ('EmpresaUsuarios.Ver', 'EmpresaUsuarios', 'Ver', 'Ver los usuarios de la empresa', 1),
    ('Empresas.Crear', 'Empresas', 'Crear', 'Crear empresas', 1),
    ('Empresas.Desactivar', 'Empresas', 'Desactivar', 'Activar o desactivar empresas', 1),
    ('Empresas.Editar', 'Empresas', 'Editar', 'Editar empresas', 1),
    ('Empresas.Suspender', 'Empresas', 'Suspender', 'Cambiar el estado SaaS de las empresas', 1),
    ('Empresas.Ver', 'Empresas', 'Ver', 'Ver empresas', 1),
    ('IA.Configurar', 'IA', 'Configurar', 'Configurar la asistencia de IA', 1),
    ('Leads.CambiarEstado', 'Leads', 'CambiarEstado', 'Cambiar el estado de un lead', 1),
    ('Leads.Contactar', 'Leads', 'Contactar', 'Contactar leads y registrar la gestión', 1),
    ('Leads.Crear', 'Leads', 'Crear', 'Crear leads', 1),
    ('Leads.Editar', 'Leads', 'Editar', 'Editar leads', 1),
    ('Leads.Eliminar', 'Leads', 'Eliminar', 'Eliminar (desactivar) leads', 1),
    ('Leads.Importar', 'Leads', 'Importar', 'Importar leads desde Excel', 1),
    ('Leads.ProgramarSeguimiento', 'Leads', 'ProgramarSeguimiento', 'Programar el seguimiento de un lead', 1),
    ('Leads.Ver', 'Leads', 'Ver', 'Ver leads', 1),
    ('PlanesSaaS.Crear', 'PlanesSaaS', 'Crear', 'Crear planes SaaS', 1),
    ('PlanesSaaS.Desactivar', 'PlanesSaaS', 'Desactivar', 'Desactivar planes SaaS', 1),
    ('PlanesSaaS.Editar', 'PlanesSaaS', 'Editar', 'Editar planes SaaS', 1),
    ('PlanesSaaS.Ver', 'PlanesSaaS', 'Ver', 'Ver planes SaaS', 1),
    ('Plantillas.Crear', 'Plantillas', 'Crear', 'Crear plantillas de mensaje', 1),
    ('Plantillas.Editar', 'Plantillas', 'Editar', 'Editar plantillas de mensaje', 1),
    ('Plantillas.EnviarWhatsApp', 'Plantillas', 'EnviarWhatsApp', 'Enviar plantillas por WhatsApp', 1),
    ('Plantillas.Preview', 'Plantillas', 'Preview', 'Previsualizar plantillas con los datos del lead', 1),
    ('Plantillas.Usar', 'Plantillas', 'Usar', 'Usar plantillas para redactar mensajes', 1),
    ('Plantillas.Ver', 'Plantillas', 'Ver', 'Ver plantillas de mensaje', 1),
    ('Productos.Crear', 'Productos', 'Crear', 'Crear productos', 1),
    ('Productos.Editar', 'Productos', 'Editar', 'Editar productos', 1),
    ('Productos.Ver', 'Productos', 'Ver', 'Ver productos', 1),
    ('Roles.Crear', 'Roles', 'Crear', 'Crear roles', 1),
    ('Roles.Editar', 'Roles', 'Editar', 'Editar roles y sus permisos', 1),
    ('Roles.Ver', 'Roles', 'Ver', 'Ver roles y permisos', 1),
    ('Tareas.Acciones', 'Tareas', 'Acciones', 'Ejecutar acciones desde el tablero de tareas', 1),
    ('Tareas.Ver', 'Tareas', 'Ver', 'Ver el tablero de tareas', 1),
    ('Tenant.Cambiar', 'Tenant', 'Cambiar', 'Cambiar de empresa activa', 1),
    ('Usuarios.Crear', 'Usuarios', 'Crear', 'Crear usuarios', 1),
    ('Usuarios.Editar', 'Usuarios', 'Editar', 'Editar y bloquear usuarios', 1),
    ('Usuarios.Ver', 'Usuarios', 'Ver', 'Ver usuarios', 1),
    ('WhatsAppCloudApi.Enviar', 'WhatsAppCloudApi', 'Enviar', 'Enviar mensajes por WhatsApp Cloud API', 1),
    ('WhatsAppWebhook.Ver', 'WhatsAppWebhook', 'Ver', 'Ver los eventos del webhook de WhatsApp', 1);

-- SuperAdministrador: todos los permisos.
INSERT INTO RolesPermisos (RolId, PermisoId, Activo, FechaCreacion)
SELECT r.RolId, p.PermisoId, 1, datetime('now', 'localtime')
FROM Roles r, Permisos p
WHERE r.Nombre = 'SuperAdministrador';

-- Administrador: todo menos lo reservado a la plataforma (planes SaaS, roles, alta/estado de empresas).
INSERT INTO RolesPermisos (RolId, PermisoId, Activo, FechaCreacion)
SELECT r.RolId, p.PermisoId, 1, datetime('now', 'localtime')
FROM Roles r, Permisos p
WHERE r.Nombre = 'Administrador'
  AND p.Modulo NOT IN ('PlanesSaaS', 'Roles')
  AND p.Codigo NOT IN ('Empresas.Crear', 'Empresas.Suspender', 'Empresas.Desactivar');

-- Supervisor: trabajo comercial diario, con todos los permisos de leads.
INSERT INTO RolesPermisos (RolId, PermisoId, Activo, FechaCreacion)
SELECT r.RolId, p.PermisoId, 1, datetime('now', 'localtime')
FROM Roles r, Permisos p
WHERE r.Nombre = 'Supervisor'
  AND (p.Modulo IN ('Tareas', 'Leads', 'Contactos')
       OR p.Codigo IN ('Dashboard.Ver', 'Actividades.Crear',
                       'Plantillas.Ver', 'Plantillas.Usar', 'Plantillas.Preview', 'Plantillas.EnviarWhatsApp',
                       'Productos.Ver', 'Campanas.Ver', 'Tenant.Cambiar'));

-- Comercial: como Supervisor, sin eliminar ni importar leads.
INSERT INTO RolesPermisos (RolId, PermisoId, Activo, FechaCreacion)
SELECT r.RolId, p.PermisoId, 1, datetime('now', 'localtime')
FROM Roles r, Permisos p
WHERE r.Nombre = 'Comercial'
  AND (p.Modulo IN ('Tareas', 'Leads', 'Contactos')
       OR p.Codigo IN ('Dashboard.Ver', 'Actividades.Crear',
                       'Plantillas.Ver', 'Plantillas.Usar', 'Plantillas.Preview', 'Plantillas.EnviarWhatsApp',
                       'Productos.Ver', 'Campanas.Ver', 'Tenant.Cambiar'))
  AND p.Codigo NOT IN ('Leads.Eliminar', 'Leads.Importar');

-- Plan FREE: plan por defecto de las empresas nuevas (EmpresasController busca Codigo = 'FREE' y Activo).
-- Sin WhatsApp ni IA, como los valores por defecto del formulario de planes.
INSERT INTO PlanesSaaS (Codigo, Nombre, Descripcion, LimiteUsuarios, LimiteLeads, WhatsAppModo,
                        IAEnabled, WhatsAppEnabled, EsEnterprise, PermiteLimitesPersonalizados,
                        PrecioMensual, Moneda, Orden, VisibleEnRegistro, Activo, FechaCreacion)
VALUES ('FREE', 'Gratuito', 'Plan gratuito de inicio: pocos usuarios y leads, sin WhatsApp Cloud API ni IA.',
        5, 200, 'No',
        0, 0, 0, 0,
        0, 'PYG', 1, 1, 1, datetime('now', 'localtime'));

-- Empresa 1: la empresa de la plataforma (debe quedar Activo = 1 y EstadoSaaS = 'Activa').
-- Los límites quedan NULL para usar los del plan; IA y WhatsApp copian los del plan.
INSERT INTO Empresas (EmpresaId, PlanSaaSId, NombreComercial, RazonSocial, EstadoSaaS, OrigenAlta,
                      PermiteAutoservicio, RequiereVerificacion, PlanCodigo,
                      IAEnabled, WhatsAppEnabled, Activo, FechaCreacion)
SELECT 1, p.PlanSaaSId, 'Talvino', 'Talvino', 'Activa', 'ManualTalvino',
       0, 0, p.Codigo,
       p.IAEnabled, p.WhatsAppEnabled, 1, datetime('now', 'localtime')
FROM PlanesSaaS p
WHERE p.Codigo = 'FREE';

-- Usuario administrador inicial: admin / Admin2024! (PBKDF2-SHA256, 100000 iteraciones, formato de
-- PasswordHasher). Debe cambiar la contraseña en el primer ingreso.
INSERT INTO Usuarios (Nombre, Apellido, Email, UserName, PasswordHash, DebeCambiarPassword,
                      IntentosFallidos, Activo, FechaCreacion)
VALUES ('Administrador', 'Talvino', 'admin@talvino.local', 'admin',
        'PBKDF2$100000$psATzesKN90paZP0Fs+Ezw==$Hp/0uGmMaAK3fBjSl/GURZJ3tpkSxTdmT6h+XXxbMRQ=', 1,
        0, 1, datetime('now', 'localtime'));

-- Usuario técnico que firma las actividades creadas por el webhook de WhatsApp
-- (WhatsAppWebhookService busca UserName = 'sistema.whatsapp'). Su contraseña es aleatoria y no
-- se conoce: no sirve para ingresar. No tiene roles.
INSERT INTO Usuarios (Nombre, Apellido, Email, UserName, PasswordHash, DebeCambiarPassword,
                      IntentosFallidos, Activo, FechaCreacion)
VALUES ('Sistema', 'WhatsApp', 'sistema.whatsapp@talvino.local', 'sistema.whatsapp',
        'PBKDF2$100000$ZYTjljnn7KwzbYFGv83kbw==$C5yNogI06hcjDR0m05yoGV1j0k6W0ek8UXyqdMjlRtw=', 0,
        0, 1, datetime('now', 'localtime'));

-- Membresías en la empresa 1.
INSERT INTO UsuariosEmpresas (UsuarioId, EmpresaId, Activo, EsPrincipal, FechaCreacion)
SELECT u.UsuarioId, 1, 1, 1, datetime('now', 'localtime')
FROM Usuarios u
WHERE u.UserName IN ('admin', 'sistema.whatsapp');

-- admin es SuperAdministrador en la empresa 1 ...
INSERT INTO UsuariosEmpresasRoles (UsuarioId, EmpresaId, RolId, Activo, FechaCreacion)
SELECT u.UsuarioId, 1, r.RolId, 1, datetime('now', 'localtime')
FROM Usuarios u, Roles r
WHERE u.UserName = 'admin' AND r.Nombre = 'SuperAdministrador';

-- ... y también en la tabla global heredada UsuariosRoles.
INSERT INTO UsuariosRoles (UsuarioId, RolId, Activo, FechaCreacion)
SELECT u.UsuarioId, r.RolId, 1, datetime('now', 'localtime')
FROM Usuarios u, Roles r
WHERE u.UserName = 'admin' AND r.Nombre = 'SuperAdministrador';

COMMIT;
PRAGMA foreign_keys = ON;
