using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static Tests.Web.MaintenanceTests;

namespace Tests.RenviraUpdater
{
    /// <summary>Runs RenviraUpdater.exe as 002's SystemUpdater starts it, on a package made here.</summary>
    public class UpdaterTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N"));
        private readonly string _target, _zip, _siteFile;

        public UpdaterTests()
        {
            _target = Path.Combine(_dir, "target");
            _zip = Path.Combine(_dir, "patch.zip");
            _siteFile = Path.Combine(_dir, "iis", "sites", "RENVIRA");
            Directory.CreateDirectory(_target);
            Directory.CreateDirectory(Path.GetDirectoryName(_siteFile));
            File.WriteAllText(Path.Combine(_target, "Web.config"), "old");
            File.WriteAllText(_siteFile, "Started");
            // the updater's unzip creates no folder for a file, so the package carries its folders (as Zip writes them)
            File.WriteAllBytes(_zip, Zip("pkg/site/ReleaseNotes/2.0.txt", "notes", "pkg/site/Web.config", "new", "pkg/site/bin/app.dll", "dll", "pkg/site/ExtKits/tool.exe", "tool"));
        }

        private void RunUpdater(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "RenviraUpdater.exe \"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            start.EnvironmentVariables["IIS_STANDIN_ROOT"] = Path.Combine(_dir, "iis");
            using (Process p = Process.Start(start))
                Assert.True(p.WaitForExit(60000));
        }

        [Fact]
        public void UpdatesTargetFromPackageAndRestartsSite()
        {
            File.WriteAllText(_siteFile, "Started");
            RunUpdater(_target, _zip, "RENVIRA");

            Assert.Equal("new", File.ReadAllText(Path.Combine(_target, "Web.config")));
            Assert.Equal("dll", File.ReadAllText(Path.Combine(_target, "bin", "app.dll")));
            Assert.True(File.Exists(Path.Combine(_target, "ReleaseNotes", "2.0.txt")));
            Assert.False(Directory.Exists(Path.Combine(_target, "ExtKits")));
            Assert.Equal("Started", File.ReadAllLines(_siteFile)[0]);
        }

        [Fact]
        public void WrongArgumentCountChangesNothing()
        {
            RunUpdater(_target, _zip, "RENVIRA", "extra");

            Assert.Equal("old", File.ReadAllText(Path.Combine(_target, "Web.config")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "patch")));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }
    }
}
