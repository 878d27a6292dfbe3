/*
 * Checks password hashing and the password rules. The hash tests cover salting, rejection of a
 * wrong or null password, and the stored length. They also build a hash by hand in the form
 * "PBKDF2$iterations$salt$derived" with 1000 iterations, which must still verify but be flagged
 * for rehashing. Text that is not a hash must be rejected and flagged as well. The validator tests
 * pin each rejection message and the 200-character boundary.
 */
using System;
using System.Security.Cryptography;
using CRM.Talvino.Web.Security;
using Xunit;

namespace CRM.Talvino.Tests
{
    public class PasswordHasherTests
    {
        [Fact]
        public void Hash_SeVerificaSoloConLaMismaContrasenaYUsaSal()
        {
            string hash = PasswordHasher.Hash("Clave2024");

            Assert.True(PasswordHasher.Verify("Clave2024", hash));
            Assert.False(PasswordHasher.Verify("Clave2025", hash));
            Assert.False(PasswordHasher.Verify(null, hash));
            // Two hashes of the same password differ, which shows that each hash carries its own
            // random salt.
            Assert.NotEqual(hash, PasswordHasher.Hash("Clave2024"));
            Assert.True(hash.Length <= 250);
            // A hash just produced by Hash uses the current settings, so it needs no update.
            Assert.False(PasswordHasher.RequiereActualizacion(hash));
        }

        [Fact]
        public void HashConOtrasIteraciones_SeVerificaYRequiereActualizacion()
        {
            byte[] sal = new byte[16];
            byte[] derivado;
            using (var pbkdf2 = new Rfc2898DeriveBytes("Clave2024", sal, 1000, HashAlgorithmName.SHA256))
            {
                derivado = pbkdf2.GetBytes(32);
            }

            // The hand-built string has the iteration count as its second field; a count other
            // than the one Hash uses is what makes RequiereActualizacion return true.
            string antiguo = "PBKDF2$1000$" + Convert.ToBase64String(sal) + "$" + Convert.ToBase64String(derivado);

            Assert.True(PasswordHasher.Verify("Clave2024", antiguo));
            Assert.True(PasswordHasher.RequiereActualizacion(antiguo));
            // A string that cannot be parsed fails verification instead of throwing, and it is
            // also reported as needing an update.
            Assert.False(PasswordHasher.Verify("Clave2024", "texto-que-no-es-hash"));
            Assert.True(PasswordHasher.RequiereActualizacion("texto-que-no-es-hash"));
        }
    }

    public class ValidadorPasswordTests
    {
        [Theory]
        [InlineData(null, "La contraseña debe tener al menos 8 caracteres.")]
        [InlineData("abc123", "La contraseña debe tener al menos 8 caracteres.")]
        [InlineData("12345678", "La contraseña debe contener al menos una letra.")]
        [InlineData("SoloLetras", "La contraseña debe contener al menos un número.")]
        public void Rechaza_ConSuMensaje(string password, string esperado)
        {
            // The cases are checked in order: length first (null counts as too short), then a
            // letter, then a digit. For example, "12345678" passes the length check and fails on
            // the letter check.
            Assert.False(ValidadorPassword.EsValida(password, out string mensaje));
            Assert.Equal(esperado, mensaje);
        }

        [Fact]
        public void LimiteDeLargo_AceptaDoscientosYRechazaMas()
        {
            // 199 letters plus one digit make exactly 200 characters, the largest length accepted;
            // success leaves the out message null, and the next case with 201 characters is
            // rejected.
            Assert.True(ValidadorPassword.EsValida(new string('a', 199) + "1", out string mensaje));
            Assert.Null(mensaje);
            Assert.False(ValidadorPassword.EsValida(new string('a', 200) + "1", out mensaje));
            Assert.Equal("La contraseña no puede superar 200 caracteres.", mensaje);
        }
    }
}
