/*
 * Reads Settings from a JSON file at the path given to Initialize and writes them back with Save.
 * It falls back to defaults when the file is absent or holds null.
 */
using System.IO;
using System.Text.Json;

namespace VisionExchangeApp.Services.Configuration
{
    public class SettingService : ISettingService
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        private string _path;

        public Settings Settings { get; private set; } = new Settings();

        public void Initialize(string userName, string path)
        {
            _path = path;
            Settings = File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), JsonOptions) ?? new Settings() : new Settings();
            // A file that holds an explicit null for this property would otherwise leave it null.
            Settings.LastVersionUsed ??= "";
        }

        public void Save()
        {
            // Needs Initialize to have set the path first, and creates the parent directory if it
            // is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonSerializer.Serialize(Settings, JsonOptions));
        }
    }
}
