/*
 * Tests ServerSetting against the Configurations folder beside the test binaries. CreateAppSetting
 * turns one app.conf of per-port dictionaries into one app_<port>.conf per port. Load reads
 * server.conf so servers can be found by port, and so a client id is made once and saved.
 */
using Newtonsoft.Json.Linq;
using ObdeNix.Japan.ImageProcessing.MultiServerManager.Setting;
using System;
using System.IO;
using Xunit;

namespace MultiServerManager.Tests
{
    // One class, so these tests never share the Configurations folder at the same time.
    public class ServerSettingTests
    {
        static readonly string Conf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurations");

        [Fact]
        public void CreateAppSettingSplitsAppConfPerKeyAndKeepsExistingFiles()
        {
            Directory.CreateDirectory(Conf);
            // Old per-port files are cleared, so only the files made here and the one placed next
            // are present.
            foreach (var f in Directory.GetFiles(Conf, "app*.conf")) File.Delete(f);
            File.WriteAllText(Path.Combine(Conf, "app_9003.conf"), "keep");
            // The two dictionaries cover different ports. Port 9001 is in both, 9002 is only in
            // the bad-plate one and 9003 is only in the debug-image one.
            File.WriteAllText(Path.Combine(Conf, "app.conf"),
                "{\"AllowSaveDebugImageDict\":{\"9001\":false,\"9003\":false},\"AllowBadPlateVerifyDict\":{\"9001\":true,\"9002\":false}}");

            new ServerSetting().CreateAppSetting();

            var a = JObject.Parse(File.ReadAllText(Path.Combine(Conf, "app_9001.conf")));
            var b = JObject.Parse(File.ReadAllText(Path.Combine(Conf, "app_9002.conf")));
            // Port 9001 takes both values from the file. Port 9002 has no debug-image entry, and
            // the test expects true for it.
            Assert.Equal(new[] { false, true }, new[] { (bool)a["AllowSaveDebugImage"], (bool)a["AllowBadPlateVerify"] });
            Assert.Equal(new[] { true, false }, new[] { (bool)b["AllowSaveDebugImage"], (bool)b["AllowBadPlateVerify"] });
            // Port 9003 already had a file, which must be left unchanged, and app.conf must be
            // removed once it has been split.
            Assert.Equal("keep", File.ReadAllText(Path.Combine(Conf, "app_9003.conf")));
            Assert.False(File.Exists(Path.Combine(Conf, "app.conf")));
        }

        [Fact]
        public void LoadFindsServersByPortAndGetClientIdIsMadeAndSavedOnce()
        {
            Directory.CreateDirectory(Conf);
            string path = Path.Combine(Conf, "server.conf");
            File.WriteAllText(path, "{\"ServerInfos\":[{\"Port\":8081},{\"Port\":8082}]}");
            var setting = new ServerSetting();
            setting.Load();

            Assert.Equal(8082, setting.FindServerByPort(8082).Port);
            Assert.Null(setting.FindServerByPort(9999));

            // The first call makes a GUID. Later calls and a fresh Load return the same id, so it
            // must have been written to server.conf.
            string id = setting.GetClientId();
            Assert.True(Guid.TryParse(id, out _));
            Assert.Equal(id, setting.GetClientId());
            var reloaded = new ServerSetting();
            reloaded.Load();
            Assert.Equal(id, reloaded.GetClientId());

            // A null server list must make Load throw.
            File.WriteAllText(path, "{\"ServerInfos\":null}");
            Assert.ThrowsAny<Exception>(() => new ServerSetting().Load());
        }
    }
}
