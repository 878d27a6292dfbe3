/*
 * Maps the CRM domain classes onto existing database tables through Entity Framework 6 and fixes
 * how they relate. The static constructor turns off database initialization, the instance
 * constructor binds to a named connection string, and OnModelCreating gives each entity its table
 * name, sets two primary keys by hand and declares the foreign keys, each with cascade delete
 * disabled. Callers query and save through the DbSet properties. EF builds and caches the model
 * once per context type, so the mapping runs on first use rather than for every new context.
 */
using System.Data.Entity;
using CRM.Talvino.Core.Models;

namespace CRM.Talvino.Infrastructure
{
    public class CrmDbContext : DbContext
    {
        /// <summary>
        /// Runs once, before the first instance is created, so the null initializer is registered
        /// before EF first touches the database.
        /// </summary>
        static CrmDbContext()
        {
            // With a null initializer EF neither creates, migrates nor checks the schema against
            // the model. A mismatch between the mapped tables or columns and the real database
            // only shows up when a query or SaveChanges reaches it.
            Database.SetInitializer<CrmDbContext>(null);
        }

        /// <summary>
        /// The "name=" form requires a CRM_Talvino connection string in the config file. If it is
        /// missing, EF throws instead of falling back to a database named by convention.
        /// </summary>
        public CrmDbContext()
            : base("name=CRM_Talvino")
        {
        }

        // DbSets alineados con tablas existentes
        public DbSet<Producto> Productos { get; set; }
        public DbSet<Empresa> Empresas { get; set; }
        public DbSet<EmpresaParametro> EmpresaParametros { get; set; }
        public DbSet<EmpresaIntegracion> EmpresaIntegraciones { get; set; }
        public DbSet<EmpresaIntegracionParametro> EmpresaIntegracionParametros { get; set; }
        public DbSet<PlanSaaS> PlanesSaaS { get; set; }
        public DbSet<UsuarioEmpresa> UsuariosEmpresas { get; set; }
        public DbSet<UsuarioEmpresaRol> UsuariosEmpresasRoles { get; set; }
        public DbSet<Campana> Campanas { get; set; }
        public DbSet<Lead> Leads { get; set; }
        public DbSet<EstadoLead> EstadosLead { get; set; }
        public DbSet<ContactoLead> ContactosLead { get; set; }
        public DbSet<ActividadLead> ActividadesLead { get; set; }
        /// <summary>
        /// Both of this entity's links, to a lead and to an activity, are optional in the mapping
        /// below, so an event row can be saved before it is tied to either.
        /// </summary>
        public DbSet<WhatsAppWebhookEvento> WhatsAppWebhookEventos { get; set; }
        public DbSet<TipoActividad> TiposActividad { get; set; }
        public DbSet<PlantillaMensaje> PlantillasMensaje { get; set; }

        // Seguridad
        public DbSet<Usuario> Usuarios { get; set; }
        public DbSet<Rol> Roles { get; set; }
        public DbSet<UsuarioRol> UsuariosRoles { get; set; }
        public DbSet<Permiso> Permisos { get; set; }
        public DbSet<RolPermiso> RolesPermisos { get; set; }
        public DbSet<AuditoriaSeguridad> AuditoriasSeguridad { get; set; }

        // IA
        public DbSet<ConfiguracionIA> ConfiguracionesIA { get; set; }
        public DbSet<EjecucionIA> EjecucionesIA { get; set; }
        public DbSet<SugerenciaIA> SugerenciasIA { get; set; }

        /// <summary>
        /// The ToTable calls pin each entity to an exact table, so the DbSet name and the table can
        /// differ. For example, AuditoriasSeguridad reads table AuditoriaSeguridad and
        /// ConfiguracionesIA reads ConfiguracionIA. Each string must match the real table, because
        /// nothing creates or checks it.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Producto>().ToTable("Productos");
            modelBuilder.Entity<Empresa>().ToTable("Empresas");
            modelBuilder.Entity<EmpresaParametro>().ToTable("EmpresaParametros");
            modelBuilder.Entity<EmpresaIntegracion>().ToTable("EmpresaIntegraciones");
            modelBuilder.Entity<EmpresaIntegracionParametro>().ToTable("EmpresaIntegracionParametros");
            modelBuilder.Entity<PlanSaaS>().ToTable("PlanesSaaS");
            modelBuilder.Entity<UsuarioEmpresa>().ToTable("UsuariosEmpresas");
            modelBuilder.Entity<UsuarioEmpresaRol>().ToTable("UsuariosEmpresasRoles");
            modelBuilder.Entity<Campana>().ToTable("Campanas");
            modelBuilder.Entity<Lead>().ToTable("Leads");
            modelBuilder.Entity<EstadoLead>().ToTable("EstadosLead");
            modelBuilder.Entity<ContactoLead>().ToTable("ContactosLead");
            // ContactoId fits neither the Id nor the ContactoLeadId key convention. Without
            // HasKey, EF would find no key and fail when it builds the model.
            modelBuilder.Entity<ContactoLead>().HasKey(c => c.ContactoId);
            modelBuilder.Entity<ActividadLead>().ToTable("ActividadesLead");
            // Same reason as ContactoLead: ActividadId is not a name EF's key convention
            // recognizes.
            modelBuilder.Entity<ActividadLead>().HasKey(a => a.ActividadId);
            modelBuilder.Entity<WhatsAppWebhookEvento>().ToTable("WhatsAppWebhookEventos");
            modelBuilder.Entity<TipoActividad>().ToTable("TiposActividad");
            modelBuilder.Entity<PlantillaMensaje>().ToTable("PlantillasMensaje");

            // Seguridad
            modelBuilder.Entity<Usuario>().ToTable("Usuarios");
            modelBuilder.Entity<Rol>().ToTable("Roles");
            modelBuilder.Entity<UsuarioRol>().ToTable("UsuariosRoles");
            modelBuilder.Entity<Permiso>().ToTable("Permisos");
            modelBuilder.Entity<RolPermiso>().ToTable("RolesPermisos");
            // Unlike most entries, the table name here is singular while the DbSet is plural. Keep
            // the string as is unless the table itself is renamed.
            modelBuilder.Entity<AuditoriaSeguridad>().ToTable("AuditoriaSeguridad");

            // IA
            modelBuilder.Entity<ConfiguracionIA>().ToTable("ConfiguracionIA");
            modelBuilder.Entity<EjecucionIA>().ToTable("EjecucionesIA");
            modelBuilder.Entity<SugerenciaIA>().ToTable("SugerenciasIA");

            // Mapeo explícito de relaciones
            modelBuilder.Entity<Campana>()
                .HasRequired(c => c.Producto)
                .WithMany(p => p.Campanas)
                .HasForeignKey(c => c.ProductoId)
                .WillCascadeOnDelete(false);

            // Cascade delete is turned off on each relationship in this method. Deleting a
            // principal that still has dependents, such as a product with leads, is therefore
            // rejected by the database rather than removing them. Dependents must be deleted or
            // reassigned first.
            modelBuilder.Entity<Lead>()
                .HasRequired(l => l.Producto)
                .WithMany(p => p.Leads)
                .HasForeignKey(l => l.ProductoId)
                .WillCascadeOnDelete(false);

            // HasOptional makes CampanaId a nullable foreign key. A null value means the lead has
            // no campaign, while a campaign still referenced by leads cannot be deleted.
            modelBuilder.Entity<Lead>()
                .HasOptional(l => l.Campana)
                .WithMany(c => c.Leads)
                .HasForeignKey(l => l.CampanaId)
                .WillCascadeOnDelete(false);

            // Required relationship: every lead must carry an EstadoLeadId that points at an
            // existing state row, or the insert fails.
            modelBuilder.Entity<Lead>()
                .HasRequired(l => l.EstadoLead)
                .WithMany(e => e.Leads)
                .HasForeignKey(l => l.EstadoLeadId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<ContactoLead>()
                .HasRequired(c => c.Lead)
                .WithMany(l => l.Contactos)
                .HasForeignKey(c => c.LeadId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<ActividadLead>()
                .HasRequired(a => a.Lead)
                .WithMany(l => l.Actividades)
                .HasForeignKey(a => a.LeadId)
                .WillCascadeOnDelete(false);

            // UsuarioRol gives a user roles with no company attached. UsuarioEmpresaRol, mapped
            // further down, gives roles within one company, so Usuario reaches roles through both
            // Roles and RolesPorEmpresa.
            modelBuilder.Entity<UsuarioRol>()
                .HasRequired(ur => ur.Usuario)
                .WithMany(u => u.Roles)
                .HasForeignKey(ur => ur.UsuarioId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<UsuarioEmpresa>()
                .HasRequired(ue => ue.Usuario)
                .WithMany(u => u.Empresas)
                .HasForeignKey(ue => ue.UsuarioId)
                .WillCascadeOnDelete(false);

            // Empresa <-> PlanSaaS
            modelBuilder.Entity<Empresa>()
                .HasOptional(e => e.PlanSaaS)
                .WithMany(p => p.Empresas)
                .HasForeignKey(e => e.PlanSaaSId)
                .WillCascadeOnDelete(false);

            // Company parameters and integrations hang off Empresa through required keys. Since
            // cascade is off, deleting a company means first removing its parameters, its
            // integrations with their own parameters, and its user links.
            modelBuilder.Entity<EmpresaParametro>()
                .HasRequired(p => p.Empresa)
                .WithMany(e => e.Parametros)
                .HasForeignKey(p => p.EmpresaId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<EmpresaIntegracion>()
                .HasRequired(i => i.Empresa)
                .WithMany(e => e.Integraciones)
                .HasForeignKey(i => i.EmpresaId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<EmpresaIntegracionParametro>()
                .HasRequired(p => p.EmpresaIntegracion)
                .WithMany(i => i.Parametros)
                .HasForeignKey(p => p.EmpresaIntegracionId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<UsuarioEmpresa>()
                .HasRequired(ue => ue.Empresa)
                .WithMany(e => e.Usuarios)
                .HasForeignKey(ue => ue.EmpresaId)
                .WillCascadeOnDelete(false);

            // The three required keys here, UsuarioId, EmpresaId and RolId, mean each
            // UsuarioEmpresaRol row ties one user to one role inside one company. All three must
            // reference existing rows.
            modelBuilder.Entity<UsuarioEmpresaRol>()
                .HasRequired(uer => uer.Usuario)
                .WithMany(u => u.RolesPorEmpresa)
                .HasForeignKey(uer => uer.UsuarioId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<UsuarioEmpresaRol>()
                .HasRequired(uer => uer.Empresa)
                .WithMany(e => e.RolesUsuarios)
                .HasForeignKey(uer => uer.EmpresaId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<UsuarioEmpresaRol>()
                .HasRequired(uer => uer.Rol)
                .WithMany(r => r.UsuariosEmpresas)
                .HasForeignKey(uer => uer.RolId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<UsuarioRol>()
                .HasRequired(ur => ur.Rol)
                .WithMany(r => r.Usuarios)
                .HasForeignKey(ur => ur.RolId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<RolPermiso>()
                .HasRequired(rp => rp.Rol)
                .WithMany(r => r.Permisos)
                .HasForeignKey(rp => rp.RolId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<RolPermiso>()
                .HasRequired(rp => rp.Permiso)
                .WithMany(p => p.Roles)
                .HasForeignKey(rp => rp.PermisoId)
                .WillCascadeOnDelete(false);

            // WithMany() with no argument declares the link without a collection on Usuario, so
            // audit rows are reachable only from the audit side. The optional UsuarioId allows
            // entries that name no user.
            modelBuilder.Entity<AuditoriaSeguridad>()
                .HasOptional(a => a.Usuario)
                .WithMany()
                .HasForeignKey(a => a.UsuarioId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<ActividadLead>()
                .HasRequired(a => a.TipoActividad)
                .WithMany(t => t.Actividades)
                .HasForeignKey(a => a.TipoActividadId)
                .WillCascadeOnDelete(false);

            // Together with the Lead and TipoActividad mappings above, this makes three required
            // keys on ActividadLead. An activity can only be inserted once its lead, type and user
            // exist.
            modelBuilder.Entity<ActividadLead>()
                .HasRequired(a => a.Usuario)
                .WithMany()
                .HasForeignKey(a => a.UsuarioId)
                .WillCascadeOnDelete(false);

            // A message template may name a product or none. Product has no collection of
            // templates, so the link is navigable only from the template.
            modelBuilder.Entity<PlantillaMensaje>()
                .HasOptional(p => p.Producto)
                .WithMany()
                .HasForeignKey(p => p.ProductoId)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<ActividadLead>()
                .HasOptional(a => a.PlantillaMensaje)
                .WithMany()
                .HasForeignKey(a => a.PlantillaMensajeId)
                .WillCascadeOnDelete(false);

            // HasForeignKey binds the navigation to AsociadoLeadId explicitly. The property name
            // places Asociado first while the navigation places it last, so the explicit call
            // keeps that pairing fixed.
            modelBuilder.Entity<WhatsAppWebhookEvento>()
                .HasOptional(e => e.LeadAsociado)
                .WithMany()
                .HasForeignKey(e => e.AsociadoLeadId)
                .WillCascadeOnDelete(false);

            // Same pattern as the lead link: an optional key whose name is set explicitly and has
            // no collection on the activity side.
            modelBuilder.Entity<WhatsAppWebhookEvento>()
                .HasOptional(e => e.ActividadAsociada)
                .WithMany()
                .HasForeignKey(e => e.AsociadoActividadId)
                .WillCascadeOnDelete(false);

            // IA
            modelBuilder.Entity<SugerenciaIA>()
                .HasRequired(s => s.Lead)
                .WithMany()
                .HasForeignKey(s => s.LeadId)
                .WillCascadeOnDelete(false);

            // A suggestion must belong to a lead, but it can exist without an EjecucionIA row.
            // Neither Lead nor EjecucionIA exposes a collection of suggestions.
            modelBuilder.Entity<SugerenciaIA>()
                .HasOptional(s => s.EjecucionIA)
                .WithMany()
                .HasForeignKey(s => s.EjecucionIAId)
                .WillCascadeOnDelete(false);

            base.OnModelCreating(modelBuilder);
        }
    }
}
