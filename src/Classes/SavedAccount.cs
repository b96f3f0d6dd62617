/*
 * Keeps the launcher's remembered logins in a JSON file under the user's roaming AppData. Each
 * password is encrypted with Windows DPAPI for the current user, plus a fixed entropy value. Load
 * reads the file, first copying a profile from the legacy location if the new file does not exist
 * yet. AddOrUpdate and Remove reload the list, change it and rewrite the whole file, so the last
 * writer wins. GetPassword reverses Protect and returns null when the ciphertext can't be
 * decrypted, for example under another Windows account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Drasavex.Classes
{
    // One remembered launcher account. The password is kept as DPAPI ciphertext
    // (CurrentUser scope) so the profile file is useless off this machine and this
    // Windows account. Login is the unique key; newest login wins.
    public class SavedAccount
    {
        public string Login { get; set; }
        /// <summary>
        /// Holds the Base64 text of the DPAPI ciphertext that AddOrUpdate produces through Protect.
        /// </summary>
        public string ProtectedPassword { get; set; }

        /// <summary>
        /// Kept out of the JSON file and computed from Login: "alice" gives "A", and a null or
        /// empty login gives "?".
        /// </summary>
        [JsonIgnore]
        public string Initial
        {
            get
            {
                return (string.IsNullOrEmpty(Login) ? "?" : Login.Substring(0, 1).ToUpperInvariant());
            }
        }
    }

    public static class AccountStore
    {
        /// <summary>
        /// Protect and GetPassword must use the same bytes; ciphertext made with other entropy
        /// fails to decrypt, and GetPassword then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drasavex.GrandFantasia.Accounts");

        private static string StoreDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GF");
            }
        }

        private static string StorePath
        {
            get { return Path.Combine(StoreDir, "accounts.json"); }
        }

        // Older builds wrote here; the first launch after the move copies any
        // profile it finds into the new home.
        private static string LegacyStorePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Drasavex", "GrandFantasia", "accounts.json");
            }
        }

        // A list that is changed and saved back must come from a file that was read, so
        // AddOrUpdate and Remove get the error instead of an empty list to save over it.
        public static List<SavedAccount> Load(bool throwOnError = false)
        {
            try
            {
                // The copy runs only while the new file is missing, so a profile already in the
                // new location is not replaced by the legacy one.
                if (!File.Exists(StorePath) && File.Exists(LegacyStorePath))
                {
                    Directory.CreateDirectory(StoreDir);
                    File.Copy(LegacyStorePath, StorePath);
                }

                if (!File.Exists(StorePath))
                    return new List<SavedAccount>();
                var json = File.ReadAllText(StorePath);
                // A file holding the JSON literal null deserializes to null, which becomes an
                // empty list.
                return JsonConvert.DeserializeObject<List<SavedAccount>>(json) ?? new List<SavedAccount>();
            }
            catch when (!throwOnError)
            {
                // Any failure here, including a failed legacy copy or malformed JSON, looks like
                // an empty store.
                return new List<SavedAccount>();
            }
        }

        public static void Save(List<SavedAccount> accounts)
        {
            Directory.CreateDirectory(StoreDir);
            // Overwrites the whole file with the given list; nothing already on disk is merged in.
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(accounts, Formatting.Indented));
        }

        public static List<SavedAccount> AddOrUpdate(string login, string password)
        {
            var all = Load(true);
            // The match ignores case, so saving "Alice" replaces an existing "alice" and keeps the
            // new spelling.
            all.RemoveAll(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
            all.Add(new SavedAccount
            {
                Login = login,
                ProtectedPassword = Protect(password),
            });
            // Sorting case-insensitively before saving keeps both the file and the returned list
            // in login order.
            var sorted = all.OrderBy(a => a.Login, StringComparer.OrdinalIgnoreCase).ToList();
            Save(sorted);
            return sorted;
        }

        public static List<SavedAccount> Remove(string login)
        {
            var all = Load(true);
            // Removes every case-insensitive match. A login that is not present still rewrites the
            // file, unchanged.
            all.RemoveAll(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
            Save(all);
            return all;
        }

        public static string GetPassword(SavedAccount account)
        {
            try
            {
                // Bad Base64, a null ProtectedPassword, or ciphertext from another user or machine
                // all throw, and every one ends in the null return.
                var raw = ProtectedData.Unprotect(
                    Convert.FromBase64String(account.ProtectedPassword),
                    Entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return null; }
        }

        // A valid credential is non-empty and holds no whitespace or quote characters.
        public static bool IsValidCredential(string value)
        {
            // For example, "abc" passes, while "", "a b" and "it's" fail.
            return !string.IsNullOrEmpty(value)
                   && value.All(c => !char.IsWhiteSpace(c) && c != '"' && c != '\'');
        }

        private static string Protect(string password)
        {
            var raw = Encoding.UTF8.GetBytes(password);
            var cipher = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipher);
        }
    }
}
