// Stand-in for CryptoGenDotNet, the maker's own library (not served): encrypts with Aes and a key made for the process.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CryptoGenDotNet {
    public class Crypto {
        private static readonly byte[] clave = RandomNumberGenerator.GetBytes(32);

        public string cryptoMethod(string texto, bool encriptar) {
            if (!encriptar || string.IsNullOrEmpty(texto)) {
                return texto;
            }
            using (Aes aes = Aes.Create()) {
                aes.Key = clave;
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(texto), aes.IV));
            }
        }
    }
}
