using System;
using System.IO;
using System.Security.Cryptography;

namespace CALTADEX.CALVORIX {
  /// <summary>
  /// Password hashes (PBKDF2-SHA256 with a random salt) and payload file hashes (SHA-256, base64).
  /// </summary>
  public static class CALVORIXCrypto {
    const int iterations = 10000;
    const int hashLength = 32;

    public static CALVORIXHashedPassword hash(string password) {
      var salt = RandomNumberGenerator.GetBytes(16);
      return new CALVORIXHashedPassword { salt = salt, passwordHash = hash(password, salt) };
    }

    static byte[] hash(string password, byte[] salt) =>
      Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iterations, HashAlgorithmName.SHA256, hashLength);

    /// <summary>
    /// False when there is no stored hash (an unknown user).
    /// </summary>
    public static bool hashesMatch(string password, CALVORIXHashedPassword stored) {
      if (stored?.passwordHash == null || stored.salt == null)
        return false;
      return CryptographicOperations.FixedTimeEquals(hash(password, stored.salt), stored.passwordHash);
    }

    public static string fileHash(string path) {
      using (var s = File.OpenRead(path))
        return Convert.ToBase64String(SHA256.HashData(s));
    }
  }
}
