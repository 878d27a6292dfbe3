/*
 * Encrypts and authenticates secrets with keys derived from a master key in the application
 * settings. The constructor hashes the master key with SHA-512 and splits the 64 bytes into an
 * AES-256 key and an HMAC-SHA256 key. Cifrar writes a version byte, a random IV and the CBC
 * ciphertext, then appends an HMAC over all of these and encodes the result as Base64. Descifrar
 * checks the layout and then the HMAC with a comparison that does not stop at the first mismatch,
 * and only then decrypts. Both methods depend on the same master key, so changing it makes
 * existing values unreadable.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CRM.Talvino.Web.Services
{
    public sealed class SecretEncryptionService
    {
        private const string MasterKeySetting = "App:MasterEncryptionKey";
        private readonly byte[] _encryptionKey;
        private readonly byte[] _authenticationKey;

        public SecretEncryptionService()
        {
            string masterKey = ConfigurationManager.AppSettings[MasterKeySetting];
            // The length check applies to the trimmed key, and the trimmed key is also what gets
            // hashed, so surrounding whitespace in the setting does not change the derived keys.
            if (string.IsNullOrWhiteSpace(masterKey) || masterKey.Trim().Length < 32)
            {
                throw new InvalidOperationException("No está configurada la clave maestra de cifrado.");
            }

            byte[] keyMaterial;
            using (var sha512 = SHA512.Create())
            {
                keyMaterial = sha512.ComputeHash(Encoding.UTF8.GetBytes(masterKey.Trim()));
            }

            _encryptionKey = new byte[32];
            _authenticationKey = new byte[32];
            // Bytes 0–31 of the hash become the encryption key and bytes 32–63 become the
            // authentication key, so the two keys never share material.
            Buffer.BlockCopy(keyMaterial, 0, _encryptionKey, 0, 32);
            Buffer.BlockCopy(keyMaterial, 32, _authenticationKey, 0, 32);
            Array.Clear(keyMaterial, 0, keyMaterial.Length);
        }

        /// <summary>
        /// Whitespace-only input returns null, and the secret is trimmed before encryption, so
        /// decrypting returns the trimmed text.
        /// </summary>
        public string Cifrar(string secreto)
        {
            if (string.IsNullOrWhiteSpace(secreto))
            {
                return null;
            }

            byte[] iv;
            byte[] cipherText;
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = _encryptionKey;
                // A fresh random IV per call means encrypting the same secret twice gives
                // different outputs.
                aes.GenerateIV();
                iv = aes.IV;

                using (var encryptor = aes.CreateEncryptor())
                using (var memory = new MemoryStream())
                {
                    using (var stream = new CryptoStream(memory, encryptor, CryptoStreamMode.Write))
                    {
                        byte[] plainText = Encoding.UTF8.GetBytes(secreto.Trim());
                        stream.Write(plainText, 0, plainText.Length);
                        stream.FlushFinalBlock();
                        Array.Clear(plainText, 0, plainText.Length);
                        cipherText = memory.ToArray();
                    }
                }
            }

            // Layout: [0]=version 1, [1..16]=IV, then the ciphertext. The HMAC covers the version
            // and IV too, so changing either one fails validation.
            var authenticated = new byte[1 + iv.Length + cipherText.Length];
            authenticated[0] = 1;
            Buffer.BlockCopy(iv, 0, authenticated, 1, iv.Length);
            Buffer.BlockCopy(cipherText, 0, authenticated, 1 + iv.Length, cipherText.Length);

            byte[] hmac;
            using (var hmacSha256 = new HMACSHA256(_authenticationKey))
            {
                hmac = hmacSha256.ComputeHash(authenticated);
            }

            var combined = new byte[authenticated.Length + hmac.Length];
            Buffer.BlockCopy(authenticated, 0, combined, 0, authenticated.Length);
            Buffer.BlockCopy(hmac, 0, combined, authenticated.Length, hmac.Length);

            // Example: a 5-byte secret pads to one 16-byte block, giving 1+16+16+32 = 65 bytes,
            // which is 88 Base64 characters.
            return Convert.ToBase64String(combined);
        }

        public string Descifrar(string valorCifrado)
        {
            if (string.IsNullOrWhiteSpace(valorCifrado))
            {
                return null;
            }

            byte[] combined;
            try
            {
                combined = Convert.FromBase64String(valorCifrado);
            }
            catch (FormatException)
            {
                // Bad Base64 is reported as a CryptographicException, so callers only need to
                // handle one exception type.
                throw new CryptographicException("El secreto cifrado no tiene un formato válido.");
            }

            // 49 is the version byte plus the IV plus the HMAC; anything at or below that has no
            // ciphertext. Only version 1 is accepted.
            if (combined.Length <= 1 + 16 + 32 || combined[0] != 1)
            {
                throw new CryptographicException("El secreto cifrado no tiene un formato válido.");
            }

            int authenticatedLength = combined.Length - 32;
            var authenticated = new byte[authenticatedLength];
            var actualHmac = new byte[32];
            Buffer.BlockCopy(combined, 0, authenticated, 0, authenticatedLength);
            Buffer.BlockCopy(combined, authenticatedLength, actualHmac, 0, 32);

            byte[] expectedHmac;
            using (var hmacSha256 = new HMACSHA256(_authenticationKey))
            {
                expectedHmac = hmacSha256.ComputeHash(authenticated);
            }

            // The HMAC is checked before any decryption, so tampered data never reaches the AES
            // padding check.
            if (!CompararSeguro(actualHmac, expectedHmac))
            {
                throw new CryptographicException("No fue posible validar el secreto cifrado.");
            }

            var iv = new byte[16];
            // The ciphertext length is what remains after the version byte and IV. Example: 65
            // total bytes gives 33 authenticated bytes and 16 ciphertext bytes.
            var cipherText = new byte[authenticatedLength - 1 - 16];
            Buffer.BlockCopy(authenticated, 1, iv, 0, 16);
            Buffer.BlockCopy(authenticated, 17, cipherText, 0, cipherText.Length);

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = _encryptionKey;
                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor())
                using (var memory = new MemoryStream(cipherText))
                using (var stream = new CryptoStream(memory, decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static string Enmascarar(string secreto)
        {
            if (string.IsNullOrEmpty(secreto))
            {
                return null;
            }

            // Keeps only the last four characters, e.g. "secret123" becomes "••••••••t123"; inputs
            // of four characters or fewer appear whole.
            string final = secreto.Length <= 4 ? secreto : secreto.Substring(secreto.Length - 4);
            return "••••••••" + final;
        }

        private static bool CompararSeguro(byte[] izquierda, byte[] derecha)
        {
            if (izquierda == null || derecha == null)
            {
                return false;
            }

            // Starting from the XOR of the lengths makes arrays of different length compare
            // unequal. The loop always runs to the longer length, padding with zero, and has no
            // early exit.
            int resultado = izquierda.Length ^ derecha.Length;
            int maximo = Math.Max(izquierda.Length, derecha.Length);
            for (int i = 0; i < maximo; i++)
            {
                byte a = i < izquierda.Length ? izquierda[i] : (byte)0;
                byte b = i < derecha.Length ? derecha[i] : (byte)0;
                resultado |= a ^ b;
            }

            return resultado == 0;
        }
    }
}
