/*
 * Checks a license signature using RSA PKCS#1 v1.5 over SHA-256 against a public key held as a PEM
 * constant. The single static method encodes the payload as UTF-8, decodes the signature from
 * base64, imports the key into a new RSA object on each call and returns the result as a boolean.
 * No state is kept between calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvreRia.Core.Licensing
{
    /// <summary>
    /// Verifica la firma RSASSA-PKCS1-v1.5 (SHA-256) de las licencias contra la clave pública
    /// embebida de la web (VITE_LICENSE_PUBLIC_KEY). Sin claves privadas ni estado mutable: la API pública
    /// es íntegramente estática.
    ///
    ///   Verificar(payloadCanonical, signatureBase64) -> bool
    /// </summary>
    public static class LicenseSignatureVerifier
    {
        // SPKI DER de la clave pública RSA-2048 que codifica la web en base64.
        // La firma cubre BYTES UTF-8 del JSON canónico exacto (orden de propiedades definido en la web).
        private const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1qcBAgicLWqityCNFwbn
nzaR7eaS37hxXe1PGAD0dXD68CPa8tkNWKeh+fY3ds3PwK2Gt1XPgpW77JMF9fKQ
c1QT8HFk49R2jzWvcUbbJ9ySfFXYbil6xCWfzxUjPsaz2vuc68mOv6dn9c6PX7Qq
+XjpI9bjDJdBI5y9ilVkLYOKiHyfOldtVaM0lftRuvcaA0qCBp5bs7QhBTvuKy0I
ynAyZ7QzYFNZ4Z0gt9A0315IzoD6N24D2s/QYFfd2DDzohmS56/0kTt5APrV8qWp
jgRZ6qu2Cyhb+h884aiiAnFNLjtp4WEKgODj3agklMrIxRFlDvzSSEPJJUvBXP95
XwIDAQAB
-----END PUBLIC KEY-----";

        /// <summary>true si la firma (base64) es válida para el payload canónico UTF-8, contra la clave embebida con pureza BCL.</summary>
        public static bool Verificar(string payloadCanonical, string signatureBase64)
        {
            // Null or empty inputs return false before any key import or decoding takes place.
            if (string.IsNullOrEmpty(payloadCanonical) || string.IsNullOrEmpty(signatureBase64))
            {
                return false;
            }
            try
            {
                // A new RSA instance is created and disposed on every call, so concurrent callers
                // share no object.
                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyPem);
                byte[] dataUtf8 = Encoding.UTF8.GetBytes(payloadCanonical);
                // Malformed base64 throws FormatException here, and the catch below turns that
                // into false.
                byte[] signature = Convert.FromBase64String(signatureBase64);
                return rsa.VerifyData(dataUtf8, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                // Any failure during key import, decoding or verification is reported as an
                // invalid signature instead of being thrown.
                return false;
            }
        }
    }
}
