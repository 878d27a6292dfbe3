/*
 * Sign-in and password-change forms whose only validation is the DataAnnotations attributes, with
 * Spanish messages shown to the user.
 */
using System.ComponentModel.DataAnnotations;

namespace CRM.Talvino.Web.ViewModels
{
    public class LoginViewModel
    {
        [Required(ErrorMessage = "Ingrese el usuario.")]
        [Display(Name = "Usuario")]
        public string UserName { get; set; }

        /// <summary>
        /// DataType.Password makes editor templates render a masked input. It adds no validation of
        /// its own.
        /// </summary>
        [Required(ErrorMessage = "Ingrese la contraseña.")]
        [DataType(DataType.Password)]
        [Display(Name = "Contraseña")]
        public string Password { get; set; }

        [Display(Name = "Recordarme")]
        public bool Recordarme { get; set; }
    }

    public class CambiarPasswordViewModel
    {
        [Required(ErrorMessage = "Ingrese la contraseña actual.")]
        [DataType(DataType.Password)]
        [Display(Name = "Contraseña actual")]
        public string PasswordActual { get; set; }

        [Required(ErrorMessage = "Ingrese la nueva contraseña.")]
        [DataType(DataType.Password)]
        [Display(Name = "Nueva contraseña")]
        public string NuevaPassword { get; set; }

        /// <summary>
        /// Valid only when it matches NuevaPassword exactly as a string, so the new password must
        /// be typed twice the same way.
        /// </summary>
        [Required(ErrorMessage = "Confirme la nueva contraseña.")]
        [DataType(DataType.Password)]
        [Display(Name = "Confirmar contraseña")]
        [Compare("NuevaPassword", ErrorMessage = "Las contraseñas no coinciden.")]
        public string ConfirmarPassword { get; set; }
    }
}
