// Stand-in for Xamarin.Essentials' Clipboard, the phone's clipboard: its text is the content of the
// file named by the setting CLIPBOARD_FILE, and null when there is no such file.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        public static Task<string> GetTextAsync()
        {
            var path = Environment.GetEnvironmentVariable("CLIPBOARD_FILE");
            return Task.FromResult(!string.IsNullOrEmpty(path) && File.Exists(path) ? File.ReadAllText(path) : null);
        }
    }
}
