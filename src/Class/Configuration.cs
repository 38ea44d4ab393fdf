using System.IO;
using Newtonsoft.Json.Linq;

namespace BootLoadApp.Class
{
    /// <summary>
    /// Saved settings as JSON keys and values.
    /// </summary>
    public class Configuration
    {
        private JObject json = new JObject();

        public void Add(string key, string value)
        {
            json[key] = value;
        }

        public void Add(string key, int value)
        {
            json[key] = value;
        }

        public string GetString(string key)
        {
            return (string)json[key];
        }

        public int GetInt(string key)
        {
            return (int)json[key];
        }

        /// <summary>
        /// Writes the settings to path, creating its folder when it is missing.
        /// </summary>
        public static void Save(Configuration config, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, config.json.ToString());
        }

        /// <summary>
        /// Returns null when there is no such file.
        /// </summary>
        public static Configuration Read(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return new Configuration() { json = JObject.Parse(File.ReadAllText(path)) };
        }
    }

}
