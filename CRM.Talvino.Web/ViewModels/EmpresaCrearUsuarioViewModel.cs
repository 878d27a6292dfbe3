/*
 * Defines the form an administrator uses to add a user to a company, validated only by data
 * annotations; EmpresaId names the target company and RolId the chosen role.
 */
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Web.ViewModels
{
    /// <summary>
    /// Alta administrativa de un usuario dentro de una empresa.
    /// </summary>
    public class EmpresaCrearUsuarioViewModel
    {
        public int EmpresaId { get; set; }

        [Required]
        [StringLength(100)]
        [Display(Name = "Nombre de usuario")]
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
        [Display(Name = "Teléfono")]
        public string Telefono { get; set; }

        /// <summary>
        /// The length must be 8 to 200 characters: a 7-character value fails and an 8-character one
        /// passes.
        /// </summary>
        [Required]
        [DataType(DataType.Password)]
        [StringLength(200, MinimumLength = 8)]
        [Display(Name = "Contraseña temporal")]
        public string Password { get; set; }

        /// <summary>
        /// Compare finds Password by its name as a string, so renaming that property means updating
        /// this argument too.
        /// </summary>
        [Required]
        [DataType(DataType.Password)]
        [Compare("Password", ErrorMessage = "Las contraseñas no coinciden.")]
        [Display(Name = "Confirmar contraseña")]
        public string ConfirmarPassword { get; set; }

        /// <summary>
        /// Required on a non-nullable int cannot catch a posted 0; only a missing or unparsable
        /// value fails.
        /// </summary>
        [Required]
        [Display(Name = "Rol en la empresa")]
        public int RolId { get; set; }

        [Display(Name = "Empresa principal")]
        public bool EsPrincipal { get; set; }

        [Display(Name = "Cambiar contraseña al iniciar")]
        public bool DebeCambiarPassword { get; set; }
    }
}
