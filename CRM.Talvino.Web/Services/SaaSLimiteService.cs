/*
 * Decides whether a company may add users or leads and whether it may use or switch on WhatsApp
 * and AI. Each decision draws on the company's own limits and flags and on its SaaS plan. Every
 * Puede* method first passes ValidarEmpresaOperativa, then reads the company and its plan. Each
 * returns a SaaSValidationResult holding a fixed code, a message and, for the count checks, the
 * limit and the current active count. A limit set on the company overrides the plan's, and no
 * limit on either means no cap. Limit refusals and plan-feature refusals are written to the
 * security audit through the shared context; refusals because of company flags, missing records or
 * a non-operative company are not.
 */
using System;
using System.Data.Entity;
using System.Linq;
using CRM.Talvino.Core.Models;
using CRM.Talvino.Infrastructure;

namespace CRM.Talvino.Web.Services
{
    /// <summary>
    /// Holds the outcome of one check. Permitido decides, and Codigo is a fixed key such as "OK",
    /// "MaxLeads" or "WhatsAppNoIncluido". Only the user and lead checks fill Limite and
    /// ConsumoActual. Elsewhere these stay null and 0, and Limite is also null when no cap applies.
    /// </summary>
    public class SaaSValidationResult
    {
        public bool Permitido { get; set; }
        public string Mensaje { get; set; }
        public string Codigo { get; set; }
        public int? Limite { get; set; }
        public int ConsumoActual { get; set; }
        public string PlanNombre { get; set; }
    }

    /// <summary>
    /// Holds a display snapshot built by ObtenerResumenConsumo. Limits follow the same
    /// company-over-plan rule, with null meaning no cap. Each feature carries both a plan-included
    /// flag and a company-enabled flag, since the usage checks require both.
    /// </summary>
    public class SaaSResumenConsumo
    {
        public string PlanNombre { get; set; }
        public int? LimiteUsuarios { get; set; }
        public int UsuariosUsados { get; set; }
        public int? LimiteLeads { get; set; }
        public int LeadsUsados { get; set; }
        public bool WhatsAppIncluido { get; set; }
        public bool WhatsAppHabilitadoEmpresa { get; set; }
        public bool IAIncluida { get; set; }
        public bool IAHabilitadaEmpresa { get; set; }
    }

    public class SaaSLimiteService
    {
        private readonly CrmDbContext _db;

        /// <summary>
        /// The parameterless constructor makes its own context. The other lets a caller share one,
        /// which matters because audit rows are saved through it.
        /// </summary>
        public SaaSLimiteService() : this(new CrmDbContext()) { }
        public SaaSLimiteService(CrmDbContext db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Returns null when the company is missing or has neither a loaded PlanSaaS nor a
        /// PlanSaaSId. With a null plan, every plan feature counts as not included and limits come
        /// only from the company fields.
        /// </summary>
        public PlanSaaS GetPlanEmpresa(int empresaId)
        {
            var empresa = _db.Empresas.Find(empresaId);
            if (empresa == null) return null;
            
            // Si la empresa tiene un plan asignado directamente, usarlo
            if (empresa.PlanSaaS != null) return empresa.PlanSaaS;
            
            // Si no, buscar por PlanSaaSId
            if (empresa.PlanSaaSId.HasValue)
            {
                return _db.PlanesSaaS.Find(empresa.PlanSaaSId.Value);
            }
            
            return null;
        }

        private Empresa ObtenerEmpresa(int empresaId)
        {
            return _db.Empresas.Find(empresaId);
        }

        /// <summary>
        /// Only rows with Activo count, so a deactivated user no longer uses a seat.
        /// </summary>
        private int ContarUsuariosActivos(int empresaId)
        {
            return _db.UsuariosEmpresas.Count(u => u.EmpresaId == empresaId && u.Activo);
        }

        /// <summary>
        /// Counts active leads only, which is the figure that PuedeCrearLead compares with the
        /// limit.
        /// </summary>
        private int ContarLeadsActivos(int empresaId)
        {
            return _db.Leads.Count(l => l.EmpresaId == empresaId && l.Activo);
        }

        /// <summary>
        /// Saves the audit row at once with a UTC time. SaveChanges commits everything pending on
        /// _db, so unsaved changes that a caller has made on a shared context are saved along with
        /// it. Any exception is swallowed, so the refusal result still reaches the caller.
        /// </summary>
        private void RegistrarAuditoriaEvento(int empresaId, int? usuarioId, string evento, string descripcion)
        {
            AuditoriaSeguridad auditoria = null;
            try
            {
                auditoria = new AuditoriaSeguridad
                {
                    EmpresaId = empresaId,
                    UsuarioId = usuarioId,
                    Evento = evento,
                    Descripcion = descripcion,
                    Fecha = DateTime.UtcNow
                };
                _db.AuditoriasSeguridad.Add(auditoria);
                _db.SaveChanges();
            }
            catch
            {
                // A row that failed to save is no longer tracked, so the caller's own saves go on.
                if (auditoria != null) _db.Entry(auditoria).State = EntityState.Detached;
            }
        }

        /// <summary>
        /// Every Puede* method runs this first. A missing or non-operative company is refused
        /// without an audit row, and the result has Limite null and ConsumoActual 0.
        /// </summary>
        public SaaSValidationResult ValidarEmpresaOperativa(int empresaId)
        {
            var empresa = ObtenerEmpresa(empresaId);
            if (empresa == null)
            {
                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = "Empresa no encontrada.",
                    Codigo = "EmpresaNotFound"
                };
            }

            if (!empresa.EstaOperativa)
            {
                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = "La empresa no se encuentra activa. Contacte con el administrador del servicio.",
                    Codigo = "EmpresaNoOperativa"
                };
            }

            return new SaaSValidationResult
            {
                Permitido = true,
                Mensaje = "Empresa operativa.",
                Codigo = "OK"
            };
        }

        public SaaSValidationResult PuedeCrearUsuario(int empresaId, int? usuarioId = null)
        {
            var validacionOperativa = ValidarEmpresaOperativa(empresaId);
            if (!validacionOperativa.Permitido) return validacionOperativa;

            // Find first looks among tracked entities, so the company loaded by
            // ValidarEmpresaOperativa is normally returned with no second query.
            var empresa = ObtenerEmpresa(empresaId);
            if (empresa == null) return new SaaSValidationResult { Permitido = false, Mensaje = "Empresa no encontrada.", Codigo = "EmpresaNotFound" };

            var plan = GetPlanEmpresa(empresaId);

            // Verificar límites (prioridad: Empresa > Plan)
            int? limiteEfectivo = empresa.LimiteUsuarios ?? plan?.LimiteUsuarios;
            int usuariosActuales = ContarUsuariosActivos(empresaId);

            // The limit counts as reached when the active users equal it. With a limit of 5 and 5
            // active users, 5 >= 5 refuses a sixth; with 4 active users the check passes.
            if (limiteEfectivo.HasValue && usuariosActuales >= limiteEfectivo.Value)
            {
                var mensaje = $"El plan actual permite hasta {limiteEfectivo.Value} usuario(s). Para agregar más usuarios, cambie el plan de la empresa.";
                // The audit description is the same text returned as Mensaje.
                RegistrarAuditoriaEvento(empresaId, usuarioId, "SaaS_Bloqueo_Usuario", mensaje);
                
                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = mensaje,
                    Codigo = "MaxUsuarios",
                    Limite = limiteEfectivo,
                    ConsumoActual = usuariosActuales,
                    PlanNombre = plan?.Nombre
                };
            }

            // An allowed result still carries the limit and the count, so callers can show usage.
            return new SaaSValidationResult { Permitido = true, Mensaje = "Permite crear usuario.", Codigo = "OK", Limite = limiteEfectivo, ConsumoActual = usuariosActuales, PlanNombre = plan?.Nombre };
        }

        /// <summary>
        /// cantidadNuevos lets a whole batch be checked at once. It is not validated, so 0 passes
        /// unless the active count already exceeds the limit.
        /// </summary>
        public SaaSValidationResult PuedeCrearLead(int empresaId, int cantidadNuevos = 1, int? usuarioId = null)
        {
            var validacionOperativa = ValidarEmpresaOperativa(empresaId);
            if (!validacionOperativa.Permitido) return validacionOperativa;

            var empresa = ObtenerEmpresa(empresaId);
            if (empresa == null) return new SaaSValidationResult { Permitido = false, Mensaje = "Empresa no encontrada.", Codigo = "EmpresaNotFound" };

            var plan = GetPlanEmpresa(empresaId);

            // Verificar límites (prioridad: Empresa > Plan)
            int? limiteEfectivo = empresa.LimiteLeads ?? plan?.LimiteLeads;
            int leadsActuales = ContarLeadsActivos(empresaId);

            // Compares the total after the addition. With a limit of 100 and 95 active leads, 5
            // new pass (100 > 100 is false) and 6 are refused (101 > 100). With the default of 1
            // it acts like the >= user check.
            if (limiteEfectivo.HasValue && (leadsActuales + cantidadNuevos) > limiteEfectivo.Value)
            {
                var mensaje = $"El plan actual permite hasta {limiteEfectivo.Value} leads activos. Para cargar más leads, cambie el plan de la empresa. Actualmente tiene {leadsActuales} leads activos y está intentando agregar {cantidadNuevos}.";
                RegistrarAuditoriaEvento(empresaId, usuarioId, "SaaS_Bloqueo_Leads", mensaje);

                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = mensaje,
                    Codigo = "MaxLeads",
                    Limite = limiteEfectivo,
                    ConsumoActual = leadsActuales,
                    PlanNombre = plan?.Nombre
                };
            }

            return new SaaSValidationResult { Permitido = true, Mensaje = "Permite crear lead.", Codigo = "OK", Limite = limiteEfectivo, ConsumoActual = leadsActuales, PlanNombre = plan?.Nombre };
        }

        /// <summary>
        /// Delegates to PuedeCrearLead with the batch size. On refusal only Mensaje gets the import
        /// prefix; the code, the numbers and the already audited text stay those of PuedeCrearLead.
        /// </summary>
        public SaaSValidationResult PuedeImportarLeads(int empresaId, int cantidadNuevos, int? usuarioId = null)
        {
            var validacionGeneral = PuedeCrearLead(empresaId, cantidadNuevos, usuarioId);
            if (!validacionGeneral.Permitido)
            {
                validacionGeneral.Mensaje = "La importación supera el límite de leads del plan. " + validacionGeneral.Mensaje;
            }
            return validacionGeneral;
        }

        public SaaSValidationResult PuedeUsarWhatsApp(int empresaId, int? usuarioId = null)
        {
            var validacionOperativa = ValidarEmpresaOperativa(empresaId);
            if (!validacionOperativa.Permitido) return validacionOperativa;

            var empresa = ObtenerEmpresa(empresaId);
            if (empresa == null) return new SaaSValidationResult { Permitido = false, Mensaje = "Empresa no encontrada.", Codigo = "EmpresaNotFound" };

            var plan = GetPlanEmpresa(empresaId);
            // A company with no plan counts as not included, so it is refused with
            // WhatsAppNoIncluido and a null PlanNombre.
            bool planWhatsApp = plan?.WhatsAppEnabled ?? false;
            bool empresaWhatsApp = empresa.WhatsAppEnabled;

            // The plan must include the feature, and then the company flag must be on. Only the
            // plan refusal is audited.
            if (!planWhatsApp)
            {
                var mensaje = "WhatsApp Cloud API no está incluido en el plan actual.";
                RegistrarAuditoriaEvento(empresaId, usuarioId, "SaaS_Bloqueo_WhatsApp", mensaje);
                
                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = mensaje,
                    Codigo = "WhatsAppNoIncluido",
                    PlanNombre = plan?.Nombre
                };
            }

            if (!empresaWhatsApp)
            {
                var mensaje = "WhatsApp Cloud API es opcional en su plan y no está habilitado para esta empresa.";
                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = mensaje,
                    Codigo = "WhatsAppNoHabilitado",
                    PlanNombre = plan?.Nombre
                };
            }

            return new SaaSValidationResult { Permitido = true, Mensaje = "Permite uso de WhatsApp.", Codigo = "OK", PlanNombre = plan?.Nombre };
        }

        /// <summary>
        /// Checks only the plan, not the company's WhatsApp flag. Unlike PuedeUsarWhatsApp, a
        /// missing plan gives PlanNotFound with no audit row rather than WhatsAppNoIncluido.
        /// </summary>
        public SaaSValidationResult PuedeActivarWhatsApp(int empresaId, int? usuarioId = null)
        {
            var validacionOperativa = ValidarEmpresaOperativa(empresaId);
            if (!validacionOperativa.Permitido) return validacionOperativa;

            var plan = GetPlanEmpresa(empresaId);
            if (plan == null) return new SaaSValidationResult { Permitido = false, Mensaje = "Plan no encontrado.", Codigo = "PlanNotFound" };

            if (!plan.WhatsAppEnabled)
            {
                var mensaje = "Su plan no permite activar WhatsApp Cloud API.";
                RegistrarAuditoriaEvento(empresaId, usuarioId, "SaaS_Bloqueo_Activar_WhatsApp", mensaje);
                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = mensaje,
                    Codigo = "WhatsAppNoIncluido",
                    PlanNombre = plan?.Nombre
                };
            }

            return new SaaSValidationResult { Permitido = true, Mensaje = "Permite activar WhatsApp.", Codigo = "OK", PlanNombre = plan?.Nombre };
        }

        /// <summary>
        /// Follows the same two-step rule as PuedeUsarWhatsApp, using the IA flags and codes and
        /// the same audit behaviour.
        /// </summary>
        public SaaSValidationResult PuedeUsarIA(int empresaId, int? usuarioId = null)
        {
            var validacionOperativa = ValidarEmpresaOperativa(empresaId);
            if (!validacionOperativa.Permitido) return validacionOperativa;

            var empresa = ObtenerEmpresa(empresaId);
            if (empresa == null) return new SaaSValidationResult { Permitido = false, Mensaje = "Empresa no encontrada.", Codigo = "EmpresaNotFound" };

            var plan = GetPlanEmpresa(empresaId);
            bool planIA = plan?.IAEnabled ?? false;
            bool empresaIA = empresa.IAEnabled;

            if (!planIA)
            {
                var mensaje = "El plan actual no incluye IA. Actualice el plan de la empresa para utilizar esta función.";
                RegistrarAuditoriaEvento(empresaId, usuarioId, "SaaS_Bloqueo_IA", mensaje);

                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = mensaje,
                    Codigo = "IANoIncluida",
                    PlanNombre = plan?.Nombre
                };
            }

            if (!empresaIA)
            {
                var mensaje = "La IA no está habilitada para esta empresa.";
                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = mensaje,
                    Codigo = "IANoHabilitada",
                    PlanNombre = plan?.Nombre
                };
            }

            return new SaaSValidationResult { Permitido = true, Mensaje = "Permite uso de IA.", Codigo = "OK", PlanNombre = plan?.Nombre };
        }

        /// <summary>
        /// Mirrors PuedeActivarWhatsApp for IA: only the plan flag is checked, and a missing plan
        /// is an unaudited PlanNotFound.
        /// </summary>
        public SaaSValidationResult PuedeActivarIA(int empresaId, int? usuarioId = null)
        {
            var validacionOperativa = ValidarEmpresaOperativa(empresaId);
            if (!validacionOperativa.Permitido) return validacionOperativa;

            var plan = GetPlanEmpresa(empresaId);
            if (plan == null) return new SaaSValidationResult { Permitido = false, Mensaje = "Plan no encontrado.", Codigo = "PlanNotFound" };

            if (!plan.IAEnabled)
            {
                var mensaje = "Su plan no permite activar IA.";
                RegistrarAuditoriaEvento(empresaId, usuarioId, "SaaS_Bloqueo_Activar_IA", mensaje);
                return new SaaSValidationResult
                {
                    Permitido = false,
                    Mensaje = mensaje,
                    Codigo = "IANoIncluida",
                    PlanNombre = plan?.Nombre
                };
            }

            return new SaaSValidationResult { Permitido = true, Mensaje = "Permite activar IA.", Codigo = "OK", PlanNombre = plan?.Nombre };
        }

        /// <summary>
        /// Runs no operative check and writes no audit row. For an unknown company both lookups
        /// give null, so limits are null, flags are false and PlanNombre is "(sin plan)", while the
        /// two counts are still queried by id.
        /// </summary>
        public SaaSResumenConsumo ObtenerResumenConsumo(int empresaId)
        {
            var empresa = ObtenerEmpresa(empresaId);
            var plan = GetPlanEmpresa(empresaId);

            return new SaaSResumenConsumo
            {
                PlanNombre = plan?.Nombre ?? "(sin plan)",
                LimiteUsuarios = empresa?.LimiteUsuarios ?? plan?.LimiteUsuarios,
                UsuariosUsados = ContarUsuariosActivos(empresaId),
                LimiteLeads = empresa?.LimiteLeads ?? plan?.LimiteLeads,
                LeadsUsados = ContarLeadsActivos(empresaId),
                WhatsAppIncluido = plan?.WhatsAppEnabled ?? false,
                WhatsAppHabilitadoEmpresa = empresa?.WhatsAppEnabled ?? false,
                IAIncluida = plan?.IAEnabled ?? false,
                IAHabilitadaEmpresa = empresa?.IAEnabled ?? false
            };
        }
    }
}
