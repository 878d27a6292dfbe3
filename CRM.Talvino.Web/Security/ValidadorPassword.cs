using System.Linq;

namespace CRM.Talvino.Web.Security
{
    /// <summary>
    /// Valida la complejidad mínima de una contraseña antes de aceptarla.
    /// </summary>
    public static class ValidadorPassword
    {
        /// <summary>
        /// Comprueba que la contraseña tenga al menos 8 caracteres e incluya
        /// letras y números. Devuelve el mensaje de error cuando no es válida.
        /// </summary>
        public static bool EsValida(string password, out string mensaje)
        {
            // Null and empty fall into this first check, so the later checks can read Length and
            // enumerate characters without a null test.
            if (string.IsNullOrEmpty(password) || password.Length < 8)
            {
                mensaje = "La contraseña debe tener al menos 8 caracteres.";
                return false;
            }

            // Upper bound of 200 characters; a password of exactly 200 passes.
            if (password.Length > 200)
            {
                mensaje = "La contraseña no puede superar 200 caracteres.";
                return false;
            }

            // char.IsLetter and char.IsDigit accept any Unicode letter or digit, not only ASCII,
            // so accented letters count as letters.
            if (!password.Any(char.IsLetter))
            {
                mensaje = "La contraseña debe contener al menos una letra.";
                return false;
            }

            if (!password.Any(char.IsDigit))
            {
                mensaje = "La contraseña debe contener al menos un número.";
                return false;
            }

            // Callers must treat a null message as success; it is only set on the true path.
            mensaje = null;
            return true;
        }
    }
}
