/*
 * Hashes and verifies passwords. Hash stores a new random salt and the derived key in one string,
 * Verify re-derives the key from the salt and iteration count kept in that string, and
 * RequiereActualizacion flags strings that don't use the current format or count.
 */
using System;
using System.Security.Cryptography;

namespace CRM.Talvino.Web.Security
{
    /// <summary>
    /// Hash de contraseñas con PBKDF2-SHA256 y sal aleatoria, en el formato
    /// "PBKDF2$iteraciones$sal$hash" (Base64). Un hash con otro número de iteraciones se sigue
    /// verificando y se marca para actualizar.
    /// </summary>
    public static class PasswordHasher
    {
        private const string Prefijo = "PBKDF2";
        private const int Iteraciones = 100000;
        private const int BytesSal = 16;
        private const int BytesHash = 32;

        public static string Hash(string password)
        {
            byte[] sal = new byte[BytesSal];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(sal);
            }

            // Base64 never contains '$', so the result always splits into exactly four parts. With
            // 16 salt bytes and 32 hash bytes, the last two fields are 24 and 44 characters long.
            return string.Join("$", Prefijo, Iteraciones.ToString(), Convert.ToBase64String(sal), Convert.ToBase64String(Derivar(password, sal, Iteraciones)));
        }

        public static bool Verify(string password, string hash)
        {
            if (password == null || string.IsNullOrEmpty(hash)) return false;

            string[] partes = hash.Split('$');
            if (partes.Length != 4 || partes[0] != Prefijo) return false;

            try
            {
                byte[] esperado = Convert.FromBase64String(partes[3]);
                // The iteration count is read from the stored string rather than the constant, so
                // a hash made with another count still verifies. A non-numeric count or bad Base64
                // raises the FormatException handled below.
                byte[] calculado = Derivar(password, Convert.FromBase64String(partes[2]), int.Parse(partes[1]));
                return IgualesEnTiempoConstante(esperado, calculado);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// True for any hash that is not PBKDF2 with the current iteration count.
        /// </summary>
        public static bool RequiereActualizacion(string hash)
        {
            string[] partes = (hash ?? string.Empty).Split('$');
            // A null hash is split as an empty string, which gives one part and so returns true.
            // "PBKDF2$50000$...$..." also returns true because its count is not "100000".
            return partes.Length != 4 || partes[0] != Prefijo || partes[1] != Iteraciones.ToString();
        }

        private static byte[] Derivar(string password, byte[] sal, int iteraciones)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, sal, iteraciones, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(BytesHash);
            }
        }

        private static bool IgualesEnTiempoConstante(byte[] a, byte[] b)
        {
            // Unequal lengths make the result nonzero from the start. The loop then covers the
            // shorter array without stopping at the first differing byte.
            int diferencia = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                diferencia |= a[i] ^ b[i];
            }

            return diferencia == 0;
        }
    }
}
