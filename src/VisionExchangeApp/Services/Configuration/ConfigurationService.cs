/*
 * Keeps key-value settings in a JSON object backed by the config file. The object is loaded on the
 * first Get or Set and kept in memory, and every Set rewrites the whole file. Both run under one
 * lock, and enums are written and read as their names.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using VisionExchangeApp.Infrastructures.FileSystem;

namespace VisionExchangeApp.Services.Configuration
{
    public class ConfigurationService : IConfigurationService
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        private readonly object _lock = new object();
        private readonly IFile _file;
        private JsonObject _values;

        public ConfigurationService(IFileSystem fileSystem)
        {
            _file = fileSystem.GetConfigFile();
        }

        public T Get<T>(string key)
        {
            lock (_lock)
            {
                var value = Values[key];
                // An absent key gives default(T), such as null for a string or false for a bool.
                return value == null ? default : value.Deserialize<T>(JsonOptions);
            }
        }

        public void Set<T>(string key, T value)
        {
            lock (_lock)
            {
                Values[key] = JsonSerializer.SerializeToNode(value, JsonOptions);
                _file.Save(Values.ToJsonString(JsonOptions));
            }
        }

        private JsonObject Values => _values ??= Load();

        private JsonObject Load()
        {
            try
            {
                // Content that is not a JSON object, such as an array or the literal null, starts
                // an empty object instead.
                return JsonNode.Parse(_file.Load()) as JsonObject ?? new JsonObject();
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                return new JsonObject();
            }
        }
    }
}
