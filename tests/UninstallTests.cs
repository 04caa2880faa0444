/*
 * Tests for uninstalling. After a full install, the first uninstall keeps Data and leaves only the
 * installer and a removal marker in the install root, and removes the add-in, shortcut, Run value
 * and uninstall key. It also posts an uninstall event, and a second uninstall with false removes
 * Data. Other tests run the self-removal command from PrepareSelfRemoval, check that a second
 * folder lock is refused, and check that removal throws on a symbolic link.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using SeltaFen.Service;
using Xunit;

namespace SeltaFen.Tests
{
    public class UninstallTests
    {
        [Fact]
        public async Task Uninstall_removes_the_plugin_and_schedules_self_removal()
        {
            using (var site = new Site())
            {
                // The PowerShell file must be in the working directory before uninstalling, as
                // Site.PlacePowerShell describes.
                Site.PlacePowerShell();
                await Instal.InstalAndRegistrationProgram();

                Unistal.UnistalAndUnregistrationProgram(true);

                // The names are sorted ordinally, so the expected array is written in that same
                // order.
                Assert.Equal(new[] { InstallationFileService.RemovalMarkerName, "Data", "SeltaFen.exe" },
                    Directory.GetFileSystemEntries(CompanyParams.userLocalRootFolder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.False(File.Exists(CompanyParams.userAddinFullPath[5]));
                Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), CompanyParams.nameProces + ".lnk")));
                using (var run = Registry.CurrentUser.OpenSubKey(Site.RunKey))
                    Assert.Null(run.GetValue(CompanyParams.nameProces));
                Assert.Null(Registry.CurrentUser.OpenSubKey(CompanyParams.UninstallRegistryKey));
                Assert.True(site.ReceivedEvent("uninstall"));

                // Runs again on an already uninstalled root, this time removing the Data folder
                // itself.
                Unistal.UnistalAndUnregistrationProgram(false);
                Assert.False(Directory.Exists(CompanyParams.userDataFolder));
            }
        }

        [Fact]
        public void Removal_script_deletes_the_installer_after_its_process_while_the_marker_holds_the_token()
        {
            Site.PlacePowerShell();
            string root = Path.Combine(Site.NewFolder(), "DorraVan");
            string installer = Path.Combine(root, "SeltaFen.exe");
            string marker = Path.Combine(root, InstallationFileService.RemovalMarkerName);
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            File.WriteAllText(installer, "installer");
            var files = new InstallationFileService(root);

            // The script gets the id and UTC start ticks of a real process that lives one second,
            // and it must finish within RunAndWait's limit. By then the installer and marker are
            // gone and Data is untouched.
            using (Process parent = Process.Start("sleep", "1"))
                RunAndWait(files.PrepareSelfRemoval(parent.Id, parent.StartTime.ToUniversalTime().Ticks));
            Assert.False(File.Exists(installer));
            Assert.False(File.Exists(marker));
            Assert.True(Directory.Exists(Path.Combine(root, "Data")));

            File.WriteAllText(installer, "installer");
            // Preparing first and then overwriting the marker leaves a token the script did not
            // write, so the installer must survive.
            ProcessStartInfo removal = files.PrepareSelfRemoval(0, 0);
            File.WriteAllText(marker, "another token");
            RunAndWait(removal);
            Assert.True(File.Exists(installer));
        }

        [Fact]
        public void Folder_rules_refuse_a_second_lock_and_any_link()
        {
            string parent = Site.NewFolder();
            string root = Path.Combine(parent, "DorraVan");
            var files = new InstallationFileService(root);
            using (files.AcquireLock())
            {
                // The first lock is still held inside the using, so a second one on the same root
                // throws with the busy message.
                var busy = Assert.Throws<IOException>(() => files.AcquireLock());
                Assert.Equal("Установка или удаление уже выполняется. Дождитесь завершения операции.", busy.Message);
            }

            string plugin = Path.Combine(root, "Dll", "DorraVan_Tools", "DorraVan.Tools.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(plugin));
            File.WriteAllText(plugin, "tools");
            string outside = Directory.CreateDirectory(Path.Combine(parent, "Outside")).FullName;
            // Creates a symbolic link under Dll that points outside the root.
            Process.Start("ln", "-s " + outside + " " + Path.Combine(root, "Dll", "Link")).WaitForExit();
            Assert.Throws<IOException>(() => files.RemoveProgramFiles(false));
            // Removal throws because of the link, and the real plugin file next to it is still
            // there.
            Assert.True(File.Exists(plugin));
        }

        private static void RunAndWait(ProcessStartInfo startInfo)
        {
            using (Process process = Process.Start(startInfo))
                Assert.True(process.WaitForExit(120000));
        }
    }
}
