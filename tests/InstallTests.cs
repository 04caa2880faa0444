/*
 * Tests that drive the installer end to end against a fresh Site, one per test. Site serves four
 * component archives and a manifest over local HTTP and clears the shared install root. The tests
 * check what a full install leaves behind: files, the registered add-in, registry values, the
 * Start menu shortcut, the started updater, the posted event and the progress messages. They also
 * check the version check against the server manifest, whether a reinstall keeps or clears Data,
 * and the error codes and report lines for each way the site is broken.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using SeltaFen.Service;
using Xunit;

namespace SeltaFen.Tests
{
    public class InstallTests
    {
        [Fact]
        public async Task Install_places_components_and_registers_the_plugin()
        {
            using (var site = new Site())
            {
                var messages = new List<string>();
                // The callback keeps only the message text. The second argument is the same flag
                // that Reinstall_keeps_or_clears_Data shows keeps the Data folder when true.
                await Instal.InstalAndRegistrationProgram((cur, tot, msg) => messages.Add(msg), true);

                Assert.True(File.Exists(CompanyParams.userPluginUpdateFullPath));
                Assert.True(File.Exists(CompanyParams.userProgramAutoUpdateFullPath));
                Assert.True(File.Exists(Path.Combine(CompanyParams.userDllStorageFolder, "DorraVan_Tools", "DorraVan.Tools.dll")));
                // Entry 5 of userAddinFullPath is the one whose folder Site creates, and the only
                // one these tests read.
                string addin = File.ReadAllText(CompanyParams.userAddinFullPath[5]);
                // The add-in in the archive names its assembly under AddinPlaceholder, so the
                // installed copy must have that path replaced by userRootDirection.
                Assert.DoesNotContain(Site.AddinPlaceholder, addin);
                Assert.Contains(CompanyParams.userRootDirection, addin);
                // The local manifest must equal the served manifest.json character for character;
                // IsLatestVersionInstalledAsync later compares against it.
                Assert.Equal(File.ReadAllText(site.ReleaseFile("manifest.json")), File.ReadAllText(CompanyParams.LocalManifestPath));
                using (var run = Registry.CurrentUser.OpenSubKey(Site.RunKey))
                    Assert.Equal(CompanyParams.userPluginUpdateFullPath, run.GetValue(CompanyParams.nameProces));
                using (var uninstall = Registry.CurrentUser.OpenSubKey(CompanyParams.UninstallRegistryKey))
                    Assert.Equal("\"" + CompanyParams.userInstallerFullPath + "\" /uninstall", uninstall.GetValue("UninstallString"));
                Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), CompanyParams.nameProces + ".lnk")));
                Assert.True(File.Exists(CompanyParams.userInstallerFullPath));
                // The compiled updater writes "started" into its working directory, so this file
                // proves it was launched with userPluginUpdateFolder as that directory; polling is
                // needed because the process runs on its own.
                Assert.True(Site.Eventually(() => File.Exists(Path.Combine(CompanyParams.userPluginUpdateFolder, "started"))));
                // The install event arrives as a POST body to /api/events, possibly after the call
                // returns, so ReceivedEvent polls.
                Assert.True(site.ReceivedEvent("install"));
                // Site adds exactly four archives, so the last progress message counts 4 of 4.
                Assert.Contains("Загружено 4 из 4", messages);
            }
        }

        [Fact]
        public async Task Version_check_compares_the_local_manifest_with_the_server()
        {
            using (var site = new Site())
            {
                // Before any install there is no local manifest, and the check gives null rather
                // than false.
                Assert.Null(await Instal.IsLatestVersionInstalledAsync());
                await Instal.InstalAndRegistrationProgram();
                Assert.True(await Instal.IsLatestVersionInstalledAsync());
                // Rewriting the served manifest with version 2.0 keeps every hash, so only the
                // version differs from the installed 1.0 and the check turns false.
                site.WriteManifest("2.0");
                Assert.False(await Instal.IsLatestVersionInstalledAsync());
            }
        }

        [Fact]
        public async Task Reinstall_keeps_or_clears_Data()
        {
            using (new Site())
            {
                await Instal.InstalAndRegistrationProgram();
                string kept = Path.Combine(CompanyParams.userDataFolder, "settings.json");
                File.WriteAllText(kept, "{}");
                // Reinstalling with true leaves a file that the user put in Data.
                await Instal.InstalAndRegistrationProgram(null, true);
                Assert.True(File.Exists(kept));
                await Instal.InstalAndRegistrationProgram(null, false);
                // With false the Data folder still exists but is emptied.
                Assert.Empty(Directory.EnumerateFileSystemEntries(CompanyParams.userDataFolder));
            }
        }

        [Fact]
        public async Task Install_failures_carry_their_error_codes()
        {
            // Deleting manifest.json makes the server answer 404.
            Assert.Contains("Код ошибки: LBI-MANIFEST-001",
                (await InstallFailure(site => File.Delete(site.ReleaseFile("manifest.json")))).Message);
            Assert.Contains("Код ошибки: LBI-MANIFEST-CONTENT-001",
                (await InstallFailure(site => File.WriteAllText(site.ReleaseFile("manifest.json"), "not json"))).Message);
            // Two entries whose names differ only in case and that carry no sha256 are rejected
            // with the same content code as text that is not JSON.
            Assert.Contains("Код ошибки: LBI-MANIFEST-CONTENT-001", (await InstallFailure(site => File.WriteAllText(site.ReleaseFile("manifest.json"),
                "{\"projects\":[{\"name\":\"DorraVan_Tools\",\"version\":\"1\"},{\"name\":\"dorravan_tools\",\"version\":\"1\"}]}"))).Message);

            var missing = await InstallFailure(site => File.Delete(site.ReleaseFile("DorraVan_Tools.zip")));
            Assert.Contains("Код ошибки: LBI-COMPONENT-404", missing.Message);
            Assert.Contains("Этап: Загрузка компонента DorraVan_Tools", missing.Report);
            // The report names the stage and the exact URL that GetProjectZipUrl builds for the
            // missing archive.
            Assert.Contains("Ресурс: " + CompanyParams.GetProjectZipUrl("DorraVan_Tools"), missing.Report);

            // Appending bytes changes the archive's SHA-256 while the manifest still holds the
            // hash taken when Site built it, so preparing the component fails.
            var altered = await InstallFailure(site => File.AppendAllText(site.ReleaseFile("DorraVan_Tools.zip"), "altered"));
            Assert.Contains("Причина: Checksum mismatch for DorraVan_Tools.zip.", altered.Message);
            Assert.Contains("Код ошибки: LBI-COMPONENT-PREPARE-001", altered.Message);

            // /bin/sleep is copied under the name Revit, so a process of that name runs for 30
            // seconds while the install is tried on an unbroken site.
            string revit = Path.Combine(Site.NewFolder(), "Revit");
            File.Copy("/bin/sleep", revit);
            using (Process running = Process.Start(revit, "30"))
            {
                try
                {
                    // The kill in finally ends the Revit process even when this assertion fails.
                    Assert.Contains("Код ошибки: LBI-REVIT-RUNNING-001", (await InstallFailure(site => { })).Message);
                }
                finally { running.Kill(); }
            }
        }

        /// <summary>
        /// Builds its own Site, lets the caller break it, and requires the install to throw. It
        /// returns the user message and the report that InstallerDiagnostics builds from the
        /// exception; the site is disposed only after both are built.
        /// </summary>
        private static async Task<(string Message, string Report)> InstallFailure(Action<Site> breakSite)
        {
            using (var site = new Site())
            {
                breakSite(site);
                var exception = await Assert.ThrowsAnyAsync<Exception>(() => Instal.InstalAndRegistrationProgram());
                return (InstallerDiagnostics.BuildUserMessage(exception), InstallerDiagnostics.CreateReport("Установка DorraVan", exception));
            }
        }
    }
}
