/*
 * Saves and loads account settings as one indented JSON file in the user's application data
 * folder. The password is never kept inside the serialized settings: Save blanks it on a copy and
 * stores it separately as a DPAPI-encrypted Base64 string, and Load decrypts it back into the
 * settings. Load turns any failure into default settings, so callers never get an exception from
 * it. Save does not catch I/O errors, so those reach the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraTor.Core.Models;

namespace NorraTor.Models
{
    /// <summary>
    /// Persists <see cref="AccountSettings"/> locally for the user, encrypting the password with DPAPI so it never
    /// sits on disk in plain text. Settings live in %APPDATA%\NorraTor\settings.json.
    /// </summary>
    public static class SettingsStore
    {
        private static readonly string FolderPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorraTor");
        private static readonly string FilePath = Path.Combine(FolderPath, "settings.json");

        // Additional entropy on top of the per-Windows-user DPAPI scoping.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorraTor.v1");

        public static AccountSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new AccountSettings();
                }

                string json = File.ReadAllText(FilePath);
                // A file whose whole content is the JSON literal null deserializes to null, so an
                // empty DTO is used in its place.
                StoredSettingsDto dto = JsonSerializer.Deserialize<StoredSettingsDto>(json) ?? new StoredSettingsDto();

                // Settings can be missing from the JSON, and then a default object is used.
                AccountSettings settings = dto.Settings ?? new AccountSettings();

                // With no protected password, the result keeps the Password stored inside
                // Settings, which Save always writes as an empty string.
                if (!string.IsNullOrEmpty(dto.ProtectedPassword))
                {
                    settings.Password = Unprotect(dto.ProtectedPassword);
                }

                return settings;
            }
            catch (Exception)
            {
                // Catches every failure here, including a missing folder race, malformed JSON or
                // read errors, and returns defaults instead.
                return new AccountSettings();
            }
        }

        public static void Save(AccountSettings settings)
        {
            Directory.CreateDirectory(FolderPath);

            // The password is read before the copy is made, because the stored copy has its
            // password blanked.
            string plainPassword = settings.Password;

            // An empty password is stored as null rather than encrypted, so Load skips decryption
            // for it.
            StoredSettingsDto dto = new()
            {
                // Never write the plain password next to the encrypted blob.
                Settings = CloneWithoutPassword(settings),
                ProtectedPassword = string.IsNullOrEmpty(plainPassword) ? null : Protect(plainPassword),
            };

            string json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }

        private static AccountSettings CloneWithoutPassword(AccountSettings source)
        {
            // Password is blanked only on the value returned by Clone, so this method does not
            // change source itself.
            AccountSettings clone = source.Clone();
            clone.Password = "";
            return clone;
        }

        private static string Protect(string plainText)
        {
            byte[] plain = Encoding.UTF8.GetBytes(plainText);
            // CurrentUser scope means only the same Windows user can decrypt the data, and
            // Unprotect must pass the same Entropy bytes.
            byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // Base64 lets the binary ciphertext sit in a JSON string property.
            return Convert.ToBase64String(cipher);
        }

        private static string Unprotect(string protectedText)
        {
            try
            {
                byte[] cipher = Convert.FromBase64String(protectedText);
                byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // If decryption fails (e.g., different Windows user or corrupted file) we simply don't restore
                // the password.
                return "";
            }
        }

        /// <summary>
        /// This is the on-disk shape. The encrypted password sits beside the settings, not inside
        /// them.
        /// </summary>
        private class StoredSettingsDto
        {
            public AccountSettings Settings { get; set; }
            public string ProtectedPassword { get; set; }
        }
    }
}
