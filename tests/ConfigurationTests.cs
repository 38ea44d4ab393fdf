using System.IO;
using BootLoadApp.Class;
using Xunit;

namespace BootLoadApp.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SavedSettingsReadBackAndMissingFileGivesNull()
        {
            // The random folder under the temp path is never created here, so the first Read finds
            // no file and must return null.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string path = Path.Combine(folder, "BootLoad.conf");
            Assert.Null(Configuration.Read(path));

            Configuration config = new Configuration();
            config.Add("com", "COM3");
            config.Add("parity", 2);
            Configuration.Save(config, path);

            // A fresh Read from disk, not the in-memory config, checks that both values survive
            // saving.
            Configuration reader = Configuration.Read(path);
            Assert.Equal("COM3", reader.GetString("com"));
            Assert.Equal(2, reader.GetInt("parity"));
            // This only runs if every assert passes.
            Directory.Delete(folder, true);
        }
    }
}
