/*
 * Models for user and role administration: creating and editing users, assigning roles, resetting
 * a password, editing a role and its permissions grouped by module, and the list rows for users
 * and roles. Checkbox choices travel as option objects with a Seleccionado flag, while the create
 * form takes its roles as the int array RolesSeleccionados. Validation comes from DataAnnotations.
 * The edit form carries no password fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Web.ViewModels
{
    public class UsuarioCrearViewModel
    {
        [Required(ErrorMessage = "Ingrese el usuario.")]
        [Display(Name = "Nombre de usuario")]
        [StringLength(100)]
        public string UserName { get; set; }

        [Required(ErrorMessage = "Ingrese el nombre.")]
        [StringLength(150)]
        public string Nombre { get; set; }

        [Required(ErrorMessage = "Ingrese el apellido.")]
        [StringLength(150)]
        public string Apellido { get; set; }

        [Required(ErrorMessage = "Ingrese el email.")]
        [EmailAddress(ErrorMessage = "Ingrese un email válido.")]
        [StringLength(250)]
        public string Email { get; set; }

        [StringLength(50)]
        public string Telefono { get; set; }

        /// <summary>
        /// MinimumLength = 8 with a maximum of 200: a 7-character password fails, while 8 through
        /// 200 characters pass.
        /// </summary>
        [Required(ErrorMessage = "Ingrese una contraseña temporal.")]
        [DataType(DataType.Password)]
        [Display(Name = "Contraseña temporal")]
        [StringLength(200, MinimumLength = 8)]
        public string Password { get; set; }

        /// <summary>
        /// Required with no custom message, plus Compare against Password, so both values must
        /// match exactly for the post to validate.
        /// </summary>
        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Confirmar contraseña")]
        [Compare("Password", ErrorMessage = "Las contraseñas no coinciden.")]
        public string ConfirmarPassword { get; set; }

        [Display(Name = "Obligar cambio de contraseña al iniciar")]
        public bool DebeCambiarPassword { get; set; }

        public bool Activo { get; set; }

        /// <summary>
        /// Ids of the roles ticked in the form. This is null when no checkbox is ticked, because
        /// model binding leaves an array null when no values are posted.
        /// </summary>
        public int[] RolesSeleccionados { get; set; }
    }

    public class UsuarioEditarViewModel
    {
        /// <summary>
        /// Has no validation attribute, so a posted 0 passes validation in this class.
        /// </summary>
        public int UsuarioId { get; set; }

        [Required]
        [Display(Name = "Nombre de usuario")]
        [StringLength(100)]
        public string UserName { get; set; }

        [Required]
        [StringLength(150)]
        public string Nombre { get; set; }

        [Required]
        [StringLength(150)]
        public string Apellido { get; set; }

        [Required]
        [EmailAddress]
        [StringLength(250)]
        public string Email { get; set; }

        [StringLength(50)]
        public string Telefono { get; set; }

        public bool Activo { get; set; }

        public bool DebeCambiarPassword { get; set; }

        public DateTime? UltimoLogin { get; set; }

        public DateTime? UltimoCambioPassword { get; set; }
    }

    public class UsuarioRolesViewModel
    {
        public int UsuarioId { get; set; }

        public string Usuario { get; set; }

        public IList<OpcionRolViewModel> Roles { get; set; }
    }

    public class ResetPasswordViewModel
    {
        public int UsuarioId { get; set; }

        public string Usuario { get; set; }

        /// <summary>
        /// Same 8–200 character rule as the create form, so a temporary password set here meets the
        /// same minimum length.
        /// </summary>
        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Nueva contraseña temporal")]
        [StringLength(200, MinimumLength = 8)]
        public string NuevaPassword { get; set; }

        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Confirmar contraseña")]
        [Compare("NuevaPassword", ErrorMessage = "Las contraseñas no coinciden.")]
        public string ConfirmarPassword { get; set; }

        [Display(Name = "Obligar cambio en el próximo inicio")]
        public bool DebeCambiarPassword { get; set; }
    }

    public class RolPermisosViewModel
    {
        public int RolId { get; set; }

        public string Rol { get; set; }

        public IList<ModuloPermisosViewModel> Modulos { get; set; }
    }

    public class ModuloPermisosViewModel
    {
        public string Modulo { get; set; }

        /// <summary>
        /// Nested under RolPermisosViewModel.Modulos, which gives the shape role → module →
        /// permission, with each permission's checkbox state in Seleccionado.
        /// </summary>
        public IList<OpcionPermisoViewModel> Permisos { get; set; }
    }

    public class OpcionPermisoViewModel
    {
        public int PermisoId { get; set; }

        public string Codigo { get; set; }

        public string Accion { get; set; }

        public string Descripcion { get; set; }

        public bool Seleccionado { get; set; }
    }

    public class OpcionRolViewModel
    {
        public int RolId { get; set; }

        public string Nombre { get; set; }

        public string Descripcion { get; set; }

        /// <summary>
        /// Holds the checkbox state for one role inside UsuarioRolesViewModel.Roles.
        /// </summary>
        public bool Seleccionado { get; set; }
    }

    /// <summary>
    /// Fila del listado de usuarios de la empresa activa; Roles son los nombres separados por coma.
    /// </summary>
    public class UsuarioListaViewModel
    {
        public int UsuarioId { get; set; }

        public string UserName { get; set; }

        public string NombreCompleto { get; set; }

        public string Email { get; set; }

        public string Telefono { get; set; }

        public string Roles { get; set; }

        public bool Activo { get; set; }

        public bool DebeCambiarPassword { get; set; }

        public DateTime? UltimoLogin { get; set; }

        public int IntentosFallidos { get; set; }

        public DateTime? BloqueadoHasta { get; set; }

        /// <summary>
        /// Stored as its own flag next to BloqueadoHasta and IntentosFallidos. Nothing in this
        /// class derives it from the date or the attempt count.
        /// </summary>
        public bool EstaBloqueado { get; set; }
    }

    public class RolListaViewModel
    {
        public int RolId { get; set; }

        public string Nombre { get; set; }

        public string Descripcion { get; set; }

        public bool Activo { get; set; }

        /// <summary>
        /// Usuarios and Permisos are counts shown in the row, not lists.
        /// </summary>
        public int Usuarios { get; set; }

        public int Permisos { get; set; }
    }

    public class RolEditarViewModel
    {
        public int RolId { get; set; }

        /// <summary>
        /// Only the name is required and limited to 100 characters; the description may be empty.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string Nombre { get; set; }

        [StringLength(250)]
        [Display(Name = "Descripción")]
        public string Descripcion { get; set; }

        public bool Activo { get; set; }
    }
}
