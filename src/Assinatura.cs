/*
 * Checks that a UTF-8 text carries a valid RSA signature from the private key that matches a
 * public key stored here as base64url modulus and exponent. The text is hashed with SHA-256, and
 * the base64 signature is verified against that hash. Any failure returns false instead of
 * throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CydaZo
{
    public static class Assinatura
    {
        private const string N = "tA0Ygrx1zlzTKYrWge4B_mei3b16r3K3NHhnl4dMvwaMGtgcwI4LJ9ag7Oh4NlY4MkT7ZRp6r8kujkP7qjdn4vlg7nYVJVzOpwav_UJqGhAZ69hd9tjBZ9eYGEXuFTpNR50c-ZQvs8ooo27LfEOwhUL3yy0axdAbyuBP2CIXw4o5QYt9TSNmT4Oe19GZieYt1UgJ9Xjx92MATePKN0RXJ81okbfiOkyt1KCKmbkk9E_eKaj-0sb4YXG5zVTY4hHQb9HIVuvJVFuxMDgPw0NQl_epqjLYrAltclyG3WT3ehOgWifIahJ935YHFkmrC77XU3GHZo1Iyxhsgo8iIXlkQQ";
        private const string E = "AQAB";

        private static byte[] DeBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a length of 10 gives 10 % 4 = 2, so "=="
            // is appended. A remainder of 1 is left as is, so decoding throws and Confere's catch
            // turns that into false.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        public static bool Confere(string dados, string assinaturaBase64)
        {
            return Confere(dados, assinaturaBase64, N, E);
        }

        // versão testável (N e E em base64url)
        public static bool Confere(string dados, string assinaturaBase64, string n, string e)
        {
            if (string.IsNullOrEmpty(dados) || string.IsNullOrEmpty(assinaturaBase64)) return false;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = DeBase64Url(n), Exponent = DeBase64Url(e) });
                    byte[] hash;
                    using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(dados));
                    // Only the signature uses standard base64, while n and e use base64url.
                    return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(assinaturaBase64));
                }
            }
            catch { return false; }
        }
    }
}
