/*
 * Stores string preferences encrypted. Each value is AES-CBC encrypted with the fixed key and a
 * fresh random IV, the IV is put in front of the ciphertext, and the result is Base64-encoded into
 * PlayerPrefs under the SHA-256 hex of the preference name. Reading reverses these steps and falls
 * back to the default on any failure.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public static class SecurityUtils
{
    private static readonly byte[] KeyBytes =
    {
        0x46, 0x5D, 0x2F, 0x4E, 0x7C, 0x45, 0x70, 0x24, 0x6C, 0x6C, 0x70, 0x74, 0x34, 0x2B, 0x25, 0x27
    };

    public static byte[] GetKeyBytes()
    {
        // Returns a copy, so callers cannot change the shared key array.
        return (byte[])KeyBytes.Clone();
    }

    public static string GetPlayerPrefString(string key, string defaultValue)
    {
        string storedKey = HashKey(key);
        if (!PlayerPrefs.HasKey(storedKey))
            return defaultValue;

        try
        {
            byte[] data = Convert.FromBase64String(PlayerPrefs.GetString(storedKey));
            using (Aes aes = CreateAes())
            {
                // BlockSize is in bits, so for AES this is 16 bytes, matching the IV that
                // SetPlayerPrefString writes first.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Only the bytes after the IV are decrypted.
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
        catch (Exception e)
        {
            // Bad Base64, data shorter than an IV, or a failed decrypt all end here and return the
            // default, as if the pref were missing.
            VPUtils.Log("Could not read player pref " + key + ": " + e.Message, VPUtils.LogType.WARNING);
            return defaultValue;
        }
    }

    public static void SetPlayerPrefString(string key, string value)
    {
        using (Aes aes = CreateAes())
        {
            // A new IV on each write means that storing the same value twice gives different
            // stored text.
            aes.GenerateIV();
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                // A null value is stored as an empty string.
                byte[] plain = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] data = new byte[aes.IV.Length + cipher.Length];
                Array.Copy(aes.IV, data, aes.IV.Length);
                Array.Copy(cipher, 0, data, aes.IV.Length, cipher.Length);
                PlayerPrefs.SetString(HashKey(key), Convert.ToBase64String(data));
                PlayerPrefs.Save();
            }
        }
    }

    private static Aes CreateAes()
    {
        Aes aes = Aes.Create();
        aes.Key = KeyBytes;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, so PlayerPrefs holds a hash in place of the plain name.
    /// </summary>
    private static string HashKey(string key)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
