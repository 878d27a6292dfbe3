/*
 * Stores and resolves AI provider API keys using Windows DPAPI, or reads them from an environment
 * variable, depending on the configuration's OrigenClave. Proteger produces the bytes that
 * Resolver later unprotects, and both use the same entropy and machine scope. Enmascarar gives a
 * display form that keeps only the last four characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using CRM.Talvino.Core.Models;

namespace CRM.Talvino.Web.Services
{
    public static class ProtectorClaveIA
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. Blobs can only be unprotected with
        /// these same bytes.
        /// </summary>
        private static readonly byte[] Entropia =
            Encoding.UTF8.GetBytes("CRM.Talvino.OpenAI.ApiKey.v1");

        public static byte[] Proteger(string clave)
        {
            if (string.IsNullOrWhiteSpace(clave))
            {
                return null;
            }

            byte[] datos = Encoding.UTF8.GetBytes(clave.Trim());
            // LocalMachine scope lets any account on this machine unprotect the blob, but the blob
            // cannot be unprotected on a different machine.
            return ProtectedData.Protect(datos, Entropia, DataProtectionScope.LocalMachine);
        }

        /// <returns>Clave resuelta para uso temporal; nunca debe devolverse al navegador.</returns>
        public static string Resolver(ConfiguracionIA configuracion)
        {
            if (configuracion == null)
            {
                return null;
            }

            // Only the exact strings "VariableEntorno" and "BaseDatosProtegida" are recognised.
            // Any other origin, or an empty protected blob, yields null.
            if (configuracion.OrigenClave == "VariableEntorno")
            {
                // A blank custom variable name falls back to the provider's default variable name
                // from CatalogoProveedoresIA.
                string nombre = string.IsNullOrWhiteSpace(configuracion.NombreVariableEntorno)
                    ? CatalogoProveedoresIA.VariableEntornoPredeterminada(configuracion.Proveedor)
                    : configuracion.NombreVariableEntorno.Trim();
                return Limpiar(Environment.GetEnvironmentVariable(nombre));
            }

            if (configuracion.OrigenClave == "BaseDatosProtegida" &&
                configuracion.ClaveProtegida != null && configuracion.ClaveProtegida.Length > 0)
            {
                try
                {
                    byte[] datos = ProtectedData.Unprotect(
                        configuracion.ClaveProtegida,
                        Entropia,
                        DataProtectionScope.LocalMachine);
                    return Limpiar(Encoding.UTF8.GetString(datos));
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }

            return null;
        }

        public static string Enmascarar(string clave)
        {
            if (string.IsNullOrEmpty(clave))
            {
                return null;
            }

            // Example: "sk-abcdef" becomes "••••••••cdef". A key of four characters or fewer is
            // shown in full after the bullets.
            string final = clave.Length <= 4 ? clave : clave.Substring(clave.Length - 4);
            return "••••••••" + final;
        }

        private static string Limpiar(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
        }
    }
}
