// Stand-in for DUCK.Crypto's SimpleAESEncryption: base64 IV and cipher, the key the SHA-256 of the password's
// UTF-8, AES-CBC with PKCS7, UTF-8 text. Encrypt serves the server stand-in.
using System.Security.Cryptography;
using System.Text;

namespace DUCK.Crypto;

public static class SimpleAESEncryption
{
  public static string Decrypt(string iv, string cipher, string password)
  {
    using Aes aes = Create(password);
    return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipher), Convert.FromBase64String(iv)));
  }

  public static (string iv, string cipher) Encrypt(string text, string password)
  {
    using Aes aes = Create(password);
    return (Convert.ToBase64String(aes.IV), Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)));
  }

  private static Aes Create(string password)
  {
    Aes aes = Aes.Create();
    aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(password));
    return aes;
  }
}
