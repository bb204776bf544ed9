using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelroRen.Launcher;
using VelroRen.Patching;
using VelroRen.Stubs;
using Xunit;

namespace VelroRen.Launcher.Tests
{
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temp tree. Dispose
        /// deletes that tree recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "velroren-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string served;
        private readonly string client;
        private PatchServer server;

        public LauncherTests()
        {
            // This keeps the forms built here from installing a WinForms synchronization context.
            // Without a message loop, awaits posted to such a context would never resume.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            served = Path.Combine(root, "served");
            client = Path.Combine(root, "client");
            Directory.CreateDirectory(served);
            Directory.CreateDirectory(client);
        }

        public void Dispose()
        {
            // This is null in tests that never start a server.
            if (server != null)
                server.Stop();
            Directory.Delete(root, true);
        }

        [Fact]
        public void StartRefusesBadConfigurationAndUsesDefaultTitle()
        {
            // No launcher-config.json exists yet.
            Assert.Throws<FileNotFoundException>(() => new MainForm(client));

            // An empty object, http to a host that is not loopback, and loopback http without the
            // allow flag are all refused.
            WriteConfig("{}");
            Assert.Throws<InvalidDataException>(() => new MainForm(client));
            WriteConfig("{\"manifestUrl\":\"http://example.com/manifest.json\",\"allowHttpForLocalTesting\":true}");
            Assert.Throws<InvalidDataException>(() => new MainForm(client));
            WriteConfig("{\"manifestUrl\":\"http://127.0.0.1:8931/manifest.json\"}");
            Assert.Throws<InvalidDataException>(() => new MainForm(client));

            // With https and no title, the default title is used.
            WriteConfig("{\"manifestUrl\":\"https://patch.example.com/manifest.json\"}");
            using (MainForm form = new MainForm(client))
                Assert.Equal("VelroRen Launcher", form.Text);
        }

        [Fact]
        public async Task CheckDownloadsMissingAndChangedFilesAndRecordsVersion()
        {
            WriteFile(served, "current.txt", "acelasi continut");
            WriteFile(served, "data/changed.bin", "versiunea noua");
            WriteFile(served, "data/missing.txt", "fisier nou");
            WriteFile(client, "current.txt", "acelasi continut");
            WriteFile(client, "data/changed.bin", "versiunea veche");

            // current.txt is identical and must stay. changed.bin differs and missing.txt is
            // absent, so both must be downloaded.
            using (MainForm form = StartLauncher("2.0.1"))
            {
                await (Task)Call(form, "CheckAndPatchAsync", false);

                AssertClientMatchesServer();
                Assert.Contains("\"version\":\"2.0.1\"", File.ReadAllText(Path.Combine(client, ".velroren", "state.json")));
                // The play button is enabled only after a successful check.
                Assert.True(((Button)Field(form, "playButton")).Enabled);
            }
        }

        [Fact]
        public async Task RepairRestoresFileThatPlainCheckSkips()
        {
            WriteFile(served, "data/map.txt", "harta originala");
            using (MainForm form = StartLauncher("3.0"))
            {
                await (Task)Call(form, "CheckAndPatchAsync", false);
                WriteFile(client, "data/map.txt", "harta modificata");

                // The recorded version already matches, so a plain check leaves the edited file
                // alone. Only a repair (true) restores it.
                await (Task)Call(form, "CheckAndPatchAsync", false);
                Assert.Equal("harta modificata", File.ReadAllText(Path.Combine(client, "data", "map.txt")));

                await (Task)Call(form, "CheckAndPatchAsync", true);
                AssertClientMatchesServer();
            }
        }

        [Fact]
        public void PlayStartsGameInClientFolder()
        {
            string stubClient = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Client.exe");
            File.Copy(stubClient, Path.Combine(client, "Client.exe"));
            using (MainForm form = StartLauncher("1.0"))
                Call(form, "StartGame");

            // The stub client writes this file in its working directory, so finding it here proves
            // the game started in the client folder. The loop polls for up to 300 × 100 ms = 30 s.
            string marker = Path.Combine(client, "client-started.txt");
            for (int wait = 0; wait < 300 && !File.Exists(marker); wait++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void ManifestValidationRefusesUnsafeOrIncompleteEntries()
        {
            using (MainForm form = StartLauncher("1.0"))
            {
                Call(form, "ValidateManifest", Manifest(Entry("data/a.txt"), Entry("b.txt")));

                // These cover a parent reference, escaping through a subfolder, a rooted path, a
                // drive letter and an empty segment.
                foreach (string path in new[] { "../x", "data/../../x", "/etc/x", "C:/x", "data//x" })
                    Assert.Throws<InvalidDataException>(() => Call(form, "ValidateManifest", Manifest(Entry(path))));
                // The two paths differ only in case and separator, so they count as duplicates.
                Assert.Throws<InvalidDataException>(() => Call(form, "ValidateManifest", Manifest(Entry("Data/A.txt"), Entry("data\\a.txt"))));

                PatchFile shortHash = Entry("a.txt");
                // This leaves 63 characters, one short of a SHA-256 hex string.
                shortHash.Sha256 = shortHash.Sha256.Substring(1);
                Assert.Throws<InvalidDataException>(() => Call(form, "ValidateManifest", Manifest(shortHash)));

                PatchManifest format = Manifest(Entry("a.txt"));
                format.Format = 2;
                Assert.Throws<InvalidDataException>(() => Call(form, "ValidateManifest", format));

                PatchManifest remoteHttp = Manifest(Entry("a.txt"));
                remoteHttp.BaseUrl = "http://patch.example.com/files/";
                Assert.Throws<InvalidDataException>(() => Call(form, "ValidateManifest", remoteHttp));
            }
        }

        [Fact]
        public async Task InstallKeepsClientFilesWhenHashDiffersOrInstallFails()
        {
            WriteFile(served, "a.txt", "continut nou");
            WriteFile(served, "b/b.txt", "alt continut nou");
            WriteFile(client, "a.txt", "continut vechi");
            WriteFile(client, "b", "un fisier unde trebuie un folder");

            using (MainForm form = StartLauncher("4.0"))
            {
                PatchManifest manifest = await (Task<PatchManifest>)Call(form, "DownloadManifestAsync");
                // The stub sorts paths ordinally, so "a.txt" comes before "b/b.txt".
                PatchFile first = manifest.Files[0];
                string realHash = first.Sha256;
                first.Sha256 = new string('0', 64);
                // A hash mismatch must abort the install before the old file is replaced.
                await Assert.ThrowsAsync<InvalidDataException>(() => (Task)Call(form, "DownloadAndInstallAsync", manifest, new List<PatchFile> { first }));
                Assert.Equal("continut vechi", File.ReadAllText(Path.Combine(client, "a.txt")));

                first.Sha256 = realHash;
                // "b" is a file where b/b.txt needs a folder, so the install fails. a.txt must
                // still hold its old content even though its own download succeeded.
                await Assert.ThrowsAnyAsync<IOException>(() => (Task)Call(form, "DownloadAndInstallAsync", manifest, manifest.Files));
                Assert.Equal("continut vechi", File.ReadAllText(Path.Combine(client, "a.txt")));
            }
        }

        private MainForm StartLauncher(string version)
        {
            // Port 0 lets the OS pick a free port. The probe is stopped so the patch server can
            // bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string prefix = "http://127.0.0.1:" + port + "/";
            server = new PatchServer(served, version, prefix);
            server.Start();
            // The allow flag is what lets the launcher accept this loopback http URL.
            WriteConfig("{\"manifestUrl\":\"" + prefix + "manifest.json\",\"allowHttpForLocalTesting\":true}");
            return new MainForm(client);
        }

        private void AssertClientMatchesServer()
        {
            foreach (string file in Directory.GetFiles(served, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(client, file.Substring(served.Length + 1))));
        }

        private void WriteConfig(string json)
        {
            WriteFile(client, "launcher-config.json", json);
        }

        private static void WriteFile(string folder, string relative, string content)
        {
            string path = Path.Combine(folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private static PatchFile Entry(string path)
        {
            // The hash only has a valid form. Validation never downloads the entry, so its content
            // does not matter.
            return new PatchFile { Path = path, Size = 1, Sha256 = new string('a', 64) };
        }

        private static PatchManifest Manifest(params PatchFile[] files)
        {
            return new PatchManifest { Format = 1, Version = "1.0", BaseUrl = "http://127.0.0.1/files/", Files = new List<PatchFile>(files) };
        }

        private static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static object Call(object target, string name, params object[] arguments)
        {
            try
            {
                // The members under test are private instance members, so they are reached through
                // reflection.
                return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                // This rethrows the real exception with its stack, so Assert.Throws sees its type
                // and not TargetInvocationException. The throw below is never reached but is
                // required by the compiler.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
