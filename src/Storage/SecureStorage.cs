/*
 * Keeps the user token, refresh token and email in PlayerPrefs, each encrypted with AES-CBC under
 * a 32-byte key derived by PBKDF2 from the device identifier, alongside a save timestamp and a
 * storage version number. Saving always writes the current version. Loading reads the version
 * first and, for older data, routes through MigrateAndLoad, which reverses the XOR scheme,
 * re-saves under AES and returns the values. The derived key is computed once and cached in a
 * static field for the rest of the process. Errors are logged and turned into null results rather
 * than thrown.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Storage
{
    /// <summary>
    /// Encrypted storage for sensitive data like auth tokens.
    /// Uses AES-256-CBC with a random per-encryption IV, keyed via PBKDF2
    /// from the device unique identifier.
    /// </summary>
    public static class SecureStorage
    {
        // Storage keys
        private const string TOKEN_KEY = "user_token";
        private const string REFRESH_TOKEN_KEY = "refresh_token";
        private const string EMAIL_KEY = "user_email";
        private const string TIMESTAMP_KEY = "token_timestamp";
        private const string STORAGE_VERSION_KEY = "secure_storage_version";

        /// <summary>
        /// SaveAuthTokens writes this version. Any stored value below it, including the default of
        /// 1 when the key is absent, triggers migration on load.
        /// </summary>
        private const int CURRENT_VERSION = 2;
        private const int AES_KEY_SIZE = 256;
        private const int AES_BLOCK_SIZE = 128;
        private const int PBKDF2_ITERATIONS = 10000;

        private static readonly byte[] KEY_SALT = Encoding.UTF8.GetBytes("AES_SALT_PLACEHOLDER");

        // Old key for one-time migration from v1 (XOR)
        private const string LEGACY_XOR_KEY = "LEGACY_XOR_KEY_PLACEHOLDER";

        // Cached encryption key to avoid recomputing PBKDF2 (10K iterations) on every operation
        private static byte[] cachedEncryptionKey;

        /// <summary>
        /// Save auth tokens securely
        /// </summary>
        public static void SaveAuthTokens(string userToken, string refreshToken, string email)
        {
            // Any exception is logged and swallowed, so the caller gets no indication whether the
            // write happened.
            try
            {
                PlayerPrefs.SetString(TOKEN_KEY, Encrypt(userToken));
                PlayerPrefs.SetString(REFRESH_TOKEN_KEY, Encrypt(refreshToken));
                PlayerPrefs.SetString(EMAIL_KEY, Encrypt(email));
                // Stored unencrypted in round-trip "o" format so IsTokenExpired can parse it back
                // exactly with RoundtripKind.
                PlayerPrefs.SetString(TIMESTAMP_KEY, DateTime.UtcNow.ToString("o"));
                PlayerPrefs.SetInt(STORAGE_VERSION_KEY, CURRENT_VERSION);
                PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                Log.E($"[SecureStorage] Failed to save tokens: {e.Message}");
            }
        }

        /// <summary>
        /// Load auth tokens
        /// </summary>
        public static (string userToken, string refreshToken, string email) LoadAuthTokens()
        {
            try
            {
                if (!HasSavedTokens())
                    return (null, null, null);

                // Data written before versioning has no version key and reads as 1. The version
                // must be checked before decrypting because older values are not AES output.
                int storedVersion = PlayerPrefs.GetInt(STORAGE_VERSION_KEY, 1);

                if (storedVersion < CURRENT_VERSION)
                    return MigrateAndLoad();

                // Decrypt returns null on failure, so a single corrupt field yields null in that
                // slot while the others still load.
                string userToken = Decrypt(PlayerPrefs.GetString(TOKEN_KEY));
                string refreshToken = Decrypt(PlayerPrefs.GetString(REFRESH_TOKEN_KEY));
                string email = Decrypt(PlayerPrefs.GetString(EMAIL_KEY));

                return (userToken, refreshToken, email);
            }
            catch (Exception e)
            {
                Log.E($"[SecureStorage] Failed to load tokens: {e.Message}");
                return (null, null, null);
            }
        }

        /// <summary>
        /// Check if tokens exist
        /// </summary>
        public static bool HasSavedTokens()
        {
            // The email key is not required, so a record with both tokens but no email still
            // counts as saved.
            return PlayerPrefs.HasKey(TOKEN_KEY) && PlayerPrefs.HasKey(REFRESH_TOKEN_KEY);
        }

        /// <summary>
        /// Check if token is expired (older than specified hours). Default is 180 days (6 months).
        /// </summary>
        public static bool IsTokenExpired(int expiryHours = 4320)
        {
            if (!PlayerPrefs.HasKey(TIMESTAMP_KEY))
                return true;

            try
            {
                string timestampStr = PlayerPrefs.GetString(TIMESTAMP_KEY);
                DateTime timestamp = DateTime.Parse(timestampStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
                TimeSpan elapsed = DateTime.UtcNow - timestamp;
                // The comparison is strict. With the default 4320 hours (180 days), a timestamp
                // exactly 4320 hours old is still valid, while one 4321 hours old is expired.
                // Missing or unparseable timestamps count as expired.
                return elapsed.TotalHours > expiryHours;
            }
            catch (Exception e)
            {
                Log.E($"[SecureStorage] Failed to parse timestamp: {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Clear all auth tokens
        /// </summary>
        public static void ClearAuthTokens()
        {
            PlayerPrefs.DeleteKey(TOKEN_KEY);
            PlayerPrefs.DeleteKey(REFRESH_TOKEN_KEY);
            PlayerPrefs.DeleteKey(EMAIL_KEY);
            PlayerPrefs.DeleteKey(TIMESTAMP_KEY);
            // The version key is cleared along with the data, so nothing is left for
            // LoadAuthTokens to read or migrate.
            PlayerPrefs.DeleteKey(STORAGE_VERSION_KEY);
            PlayerPrefs.Save();
        }

        // ---------------------------------------------------------------
        // AES helpers
        // ---------------------------------------------------------------

        private static byte[] GetEncryptionKey()
        {
            // The key is derived once per process and reused. Because it comes from the device
            // identifier, values saved under one identifier cannot be decrypted where that
            // identifier differs.
            if (cachedEncryptionKey != null)
                return cachedEncryptionKey;

            using (var pbkdf2 = new Rfc2898DeriveBytes(
                SystemInfo.deviceUniqueIdentifier,
                KEY_SALT,
                PBKDF2_ITERATIONS))
            {
                // 256 / 8 = 32 bytes, the AES-256 key length.
                cachedEncryptionKey = pbkdf2.GetBytes(AES_KEY_SIZE / 8);
                return cachedEncryptionKey;
            }
        }

        /// <summary>Encrypt with AES-256-CBC. Random IV prepended to ciphertext.</summary>
        private static string Encrypt(string plainText)
        {
            // Null and empty input are returned unchanged rather than encrypted, and Decrypt
            // passes them back the same way.
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            using (var aes = Aes.Create())
            {
                aes.KeySize = AES_KEY_SIZE;
                aes.BlockSize = AES_BLOCK_SIZE;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = GetEncryptionKey();
                // A fresh IV per call means the same plaintext encrypts to different output each
                // time. The IV is stored with the ciphertext so Decrypt can recover it.
                aes.GenerateIV();

                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

                    // Put IV + ciphertext together
                    byte[] result = new byte[aes.IV.Length + cipherBytes.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);

                    // The layout is 16 IV bytes followed by the ciphertext. For example, a 5-byte
                    // plaintext pads to one 16-byte block, giving 32 bytes and a 44-character
                    // Base64 string.
                    return Convert.ToBase64String(result);
                }
            }
        }

        /// <summary>Decrypt AES-256-CBC. Expects IV prepended to ciphertext.</summary>
        private static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return encryptedText;

            try
            {
                byte[] combined = Convert.FromBase64String(encryptedText);

                using (var aes = Aes.Create())
                {
                    aes.KeySize = AES_KEY_SIZE;
                    aes.BlockSize = AES_BLOCK_SIZE;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = GetEncryptionKey();

                    // Extract IV (first 16 bytes) and ciphertext
                    int ivLen = 16;
                    byte[] iv = new byte[ivLen];
                    // Input shorter than 16 bytes makes this length negative and throws. That
                    // case, bad Base64, a different key or bad padding all end in the catch and
                    // return null.
                    byte[] cipher = new byte[combined.Length - ivLen];
                    Buffer.BlockCopy(combined, 0, iv, 0, ivLen);
                    Buffer.BlockCopy(combined, ivLen, cipher, 0, cipher.Length);
                    aes.IV = iv;

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        byte[] plainBytes = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                        return Encoding.UTF8.GetString(plainBytes);
                    }
                }
            }
            catch (Exception e)
            {
                Log.E($"[SecureStorage] Decryption failed: {e.Message}");
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Migration: XOR → AES (one-time, transparent to caller)
        // ---------------------------------------------------------------

        private static (string userToken, string refreshToken, string email) MigrateAndLoad()
        {
            try
            {
                string userToken = LegacyDecrypt(PlayerPrefs.GetString(TOKEN_KEY));
                string refreshToken = LegacyDecrypt(PlayerPrefs.GetString(REFRESH_TOKEN_KEY));
                string email = PlayerPrefs.GetString(EMAIL_KEY); // email was stored without XOR encryption

                // Half-migration protection: only proceed if tokens are non-empty
                if (!string.IsNullOrEmpty(userToken) && !string.IsNullOrEmpty(refreshToken))
                {
                    // Re-save with new encryption
                    SaveAuthTokens(userToken, refreshToken, email);
                    // Re-saving writes version 2, so the next LoadAuthTokens takes the AES path
                    // and this migration runs only once.
                    return (userToken, refreshToken, email);
                }
                else
                {
                    // Migration produced bad tokens - clear and force re-login
                    Log.W("[SecureStorage] Migration failed — clearing tokens, user will need to re-login");
                    ClearAuthTokens();
                    return (null, null, null);
                }
            }
            catch (Exception e)
            {
                Log.E($"[SecureStorage] Migration error: {e.Message} — clearing tokens");
                // Any exception, such as invalid Base64 in a legacy value, also clears everything,
                // so a bad v1 record is not retried on the next load.
                ClearAuthTokens();
                return (null, null, null);
            }
        }

        /// <summary>Legacy XOR decrypt — kept only for one-time v1 → v2 migration.</summary>
        private static string LegacyDecrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return encryptedText;

            byte[] data = Convert.FromBase64String(encryptedText);
            string combined = Encoding.UTF8.GetString(data);
            char[] result = combined.ToCharArray();
            // Each character of the decoded UTF-8 string is XORed with the key character at the
            // same index modulo the key length, cycling through the key when the text is longer
            // than it.
            for (int i = 0; i < result.Length; i++)
                result[i] = (char)(result[i] ^ LEGACY_XOR_KEY[i % LEGACY_XOR_KEY.Length]);
            return new string(result);
        }
    }
}
