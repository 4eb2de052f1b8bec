using System;
using System.IO;
using System.Threading;
using Universal.Configuration;
using Xunit;

namespace DALDEVEX.Tests.Universal
{
    public class ConfigurationTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "daldevex-config-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        public class ModuleConfig
        {
            public int Port { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void ApplicationConfigStoresAndLoads()
        {
            string file = Path.Combine(_dir, "Server.xml");
            Assert.Null(ApplicationConfig.LoadModuleConfiguration<ModuleConfig>(file));
            ApplicationConfig.StoreModuleConfiguration(file, new ModuleConfig { Port = 5618, Name = "srv" });
            var back = ApplicationConfig.LoadModuleConfiguration<ModuleConfig>(file);
            Assert.Equal(5618, back.Port);
            Assert.Equal("srv", back.Name);
            Assert.EndsWith(Path.Combine("App", "Config"), ApplicationConfig.GetConfigLocation("App"));
        }

        [Fact]
        public void ApplicationConfigTreatsOnlySmallBrokenFilesAsMissing()
        {
            string file = Path.Combine(_dir, "Broken.xml");
            File.WriteAllText(file, "<ModuleConfig>");
            Assert.Null(ApplicationConfig.LoadModuleConfiguration<ModuleConfig>(file));
            File.WriteAllText(file, "<ModuleConfig><Port>x</Port>" + new string(' ', 100) + "</ModuleConfig>");
            Assert.Throws<InvalidOperationException>(() => ApplicationConfig.LoadModuleConfiguration<ModuleConfig>(file));
            Assert.Throws<ArgumentNullException>(() => ApplicationConfig.LoadModuleConfiguration<ModuleConfig>(" "));
        }

        private class TextConfigService : ConfigService<string>
        {
            public string Failure;

            public TextConfigService(string file) : base(file, true)
            {
            }

            protected override string ReadConfiguration(string configFile)
            {
                return File.ReadAllText(configFile);
            }

            protected override void OnReadingFailed(string obj)
            {
                Failure = obj;
                base.OnReadingFailed(obj);
            }
        }

        [Fact]
        public void ConfigServiceReloadsChangedFile()
        {
            string file = Path.Combine(_dir, "watched.txt");
            File.WriteAllText(file, "one");
            var changed = new AutoResetEvent(false);
            using (var service = new TextConfigService(file))
            {
                service.ConfigurationChanged += (s, e) => changed.Set();
                SpinWait.SpinUntil(() => service.CurrentConfiguration == "one", 60000);
                Assert.Equal("one", service.CurrentConfiguration);
                File.WriteAllText(file, "two");
                Assert.True(SpinWait.SpinUntil(() => service.CurrentConfiguration == "two", 60000));
            }
        }

        [Fact]
        public void ConfigServiceReportsReadingFailure()
        {
            using (var service = new TextConfigService(Path.Combine(_dir, "missing.txt")))
            {
                Assert.True(SpinWait.SpinUntil(() => service.Failure != null, 60000));
                Assert.Contains("FileNotFoundException", service.Failure);
                Assert.Null(service.CurrentConfiguration);
            }
        }
    }
}
