// Stand-in for Xamarin.Essentials' SecureStorage, the phone's key store, which the served package
// does not implement on net10.0. Values are kept in a JSON file in the folder named by the setting
// SECURE_STORAGE_DIR (by default a folder under the user's home).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private static readonly object Gate = new object();

        private static string FilePath
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("SECURE_STORAGE_DIR");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".syvitra");
                }
                return Path.Combine(folder, "secure-storage.json");
            }
        }

        public static Task<string> GetAsync(string key)
        {
            lock (Gate)
            {
                return Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (Gate)
            {
                var values = Read();
                values[key] = value;
                Write(values);
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (Gate)
            {
                var values = Read();
                var removed = values.Remove(key);
                Write(values);
                return removed;
            }
        }

        private static Dictionary<string, string> Read()
        {
            var path = FilePath;
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }

        private static void Write(Dictionary<string, string> values)
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Values are written as plain JSON text, whereas Xamarin.Essentials keeps them
            // encrypted through the platform's key store (the Keychain on iOS, the Android
            // KeyStore).
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }
}
