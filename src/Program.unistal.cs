/*
 * Removes the per-user install in a fixed order under the same lock that installation uses:
 * program files and add-in files, the Start menu shortcut, the autorun value and the uninstall
 * entry, and then ScheduleSelfRemoval. Each step wraps its errors in InstallerOperationException
 * with its own code, and the first failure stops the remaining steps, so later registrations stay
 * in place.
 */
using SeltaFen.Service;
using Microsoft.Win32;
using System;
using System.IO;

namespace SeltaFen
{
    internal static class Unistal
    {
        public static void UnistalAndUnregistrationProgram(bool preserveUserData = true)
        {
            // These checks run before the lock is taken, so a failing check leaves everything
            // installed.
            Service.Support.CheckWorkRevit();
            Service.Support.CheckWorkProgram(CompanyParams.nameProces);

            var files = new Service.InstallationFileService(CompanyParams.userLocalRootFolder);
            using (files.AcquireLock())
            {
                files.CancelDeferredRemoval();
                UnistalProgram(files, preserveUserData);
                DeliteShortcut();
                UnRegistrationProgram();
                UnregisterFromSystem();
                // Called after the registry entries have been removed, while the lock is still
                // held.
                files.ScheduleSelfRemoval();
                Service.AnalyticsService.TrackUninstall();
            }
        }

        private static void UnistalProgram(Service.InstallationFileService files, bool preserveUserData)
        {
            try
            {
                files.RemoveProgramFiles(preserveUserData);
                // Each listed add-in path is deleted separately; paths that are already missing
                // are skipped.
                foreach (var addin in CompanyParams.userAddinFullPath)
                    if (System.IO.File.Exists(addin)) System.IO.File.Delete(addin);
            }
            catch (Exception ex)
            {
                throw new Service.InstallerOperationException("LBI-UNINSTALL-FILES-001", "Удаление файлов плагина",
                    CompanyParams.userLocalRootFolder, "Не удалось удалить файлы плагина.", ex);
            }
        }

        private static void UnRegistrationProgram()
        {
            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                    rk?.DeleteValue(CompanyParams.nameProces, throwOnMissingValue: false);
            }
            catch (Exception ex)
            {
                throw new Service.InstallerOperationException("LBI-UNINSTALL-AUTORUN-001",
                    "Удаление программы обновления из автозапуска",
                    "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
                    "Не удалось удалить программу обновления из автозапуска.", ex);
            }
        }

        private static void UnregisterFromSystem()
        {
            try
            {
                // Passing false means a key that is already gone does not throw.
                Registry.CurrentUser.DeleteSubKey(
                    CompanyParams.UninstallRegistryKey,
                    false);
            }
            catch (Exception ex)
            {
                throw new Service.InstallerOperationException("LBI-UNINSTALL-REGISTRY-001",
                    "Удаление записи из списка установленных программ",
                    CompanyParams.UninstallRegistryKey,
                    "Не удалось удалить запись установщика из системы.", ex);
            }
        }

        private static void DeliteShortcut()
        {
            string shortcutFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                CompanyParams.nameProces + ".lnk");
            try
            {
                if (System.IO.File.Exists(shortcutFile)) System.IO.File.Delete(shortcutFile);
            }
            catch (Exception ex)
            {
                throw new Service.InstallerOperationException("LBI-UNINSTALL-SHORTCUT-001", "Удаление ярлыка",
                    shortcutFile, "Не удалось удалить ярлык из меню Пуск.", ex);
            }
        }
    }
}
