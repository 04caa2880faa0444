/*
 * Installs the plugin for the current user. It calls the Support checks, takes the lock from
 * AcquireLock, fetches and validates a JSON manifest, downloads each listed component as a zip,
 * verifies its SHA-256 when the manifest gives one, and unpacks it into its own folder. The
 * manifest is saved locally only after every component has been unpacked, and
 * IsLatestVersionInstalledAsync later compares that saved copy with the server. Registration
 * follows: an autorun value, a Start menu shortcut, a saved copy of the installer and an uninstall
 * entry, and then the updater is started. Failures are wrapped in InstallerOperationException,
 * which carries a code, the step, the path or URL involved and a message for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;

using SeltaFen.Service;
using Microsoft.Win32;


namespace SeltaFen
{
    internal static class Instal
    {
        /// <summary>
        /// DataContractJsonSerializer builds this object without running the initializer, so a
        /// manifest that lacks "projects" leaves Projects null; ParseManifestProjects checks for
        /// that.
        /// </summary>
        [DataContract]
        private class ManifestData
        {
            [DataMember(Name = "projects")]
            public List<ProjectEntry> Projects { get; set; } = new List<ProjectEntry>();
        }

        /// <summary>
        /// Name is used both as the zip name and as the target folder name, Version and Sha256 feed
        /// the up-to-date check, and an empty Sha256 turns verification off.
        /// </summary>
        [DataContract]
        private class ProjectEntry
        {
            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "version")]
            public string Version { get; set; }

            [DataMember(Name = "sha256")]
            public string Sha256 { get; set; }
        }

        /// <summary>
        /// Shared by the manifest requests, so the five-minute timeout applies to each of them;
        /// IsLatestVersionInstalledAsync also cancels its own request after fifteen seconds.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// progress receives (current, total, message), where a total of 0 marks a status-only
        /// message rather than a counted step; passing false for preserveUserData resets user data
        /// before registration.
        /// </summary>
        public static async Task InstalAndRegistrationProgram(Action<int, int, string> progress = null, bool preserveUserData = true)
        {
        
            Report(progress, 0, 0, "Подготовка установки...");
            // Both checks run before the lock is taken, so an exception from either one stops the
            // install before any folder or file is touched.
            Service.Support.CheckWorkRevit();
            Service.Support.CheckWorkProgram(CompanyParams.nameProces);

            var files = new Service.InstallationFileService(CompanyParams.userLocalRootFolder);
            // The lock is held for the whole download and registration sequence and is released by
            // Dispose even when a step throws.
            using (files.AcquireLock())
            {
                // Called while the lock is held, before any files are written.
                files.CancelDeferredRemoval();

                await InstallFilesAndRegisterAsync(progress, files, preserveUserData);
            }
        }

        private static async Task InstallFilesAndRegisterAsync(Action<int, int, string> progress,
            InstallationFileService files, bool preserveUserData)
        {
            // The folders must exist first, because DownloadAndExtract writes its temporary zip
            // into the temp storage folder.
            CreateFolders();
            await DownloadAllComponentsAsync(progress);

            Report(progress, 0, 0, "Завершение установки...");
            // Runs only after all downloads have succeeded, so a failed download leaves existing
            // user data in place.
            if (!preserveUserData) files.ResetUserData();
            // The autorun value, the shortcut and the first start all point at the updater
            // executable that the download step has just unpacked.
            RegistrationProgram();
            CreateShortcut();
            // The installer copy must be in place before RegisterUninstall, because its
            // UninstallString and DisplayIcon name that copy.
            CopyInstaller();
            RegisterUninstall();
            FirstStartProgram();
            AnalyticsService.TrackInstall();
        }

        private static async Task DownloadAllComponentsAsync(Action<int, int, string> progress)
        {
            Report(progress, 0, 0, "Подготовка загрузки...");

            var manifestSource = CompanyParams.GetManifestUrl();
            string manifestJson;
            try
            {
                manifestJson = await _httpClient.GetStringAsync(manifestSource);
            }
            catch (Exception ex)
            {
                // A network failure and a malformed manifest get separate codes, so the user can
                // see which step failed.
                throw new InstallerOperationException("LBI-MANIFEST-001",
                    "Получение списка файлов manifest.json", manifestSource,
                    "Не удалось получить список файлов для установки.", ex);
            }

            List<ProjectEntry> projects;
            try
            {
                projects = ParseManifestProjects(manifestJson);
            }
            catch (Exception ex)
            {
                throw new InstallerOperationException("LBI-MANIFEST-CONTENT-001",
                    "Проверка содержимого manifest.json", manifestSource,
                    "Список файлов установки повреждён или имеет неверный формат.", ex);
            }

            // The two updater entries go to fixed folders instead of the DLL storage, so they are
            // split off here; this match is exact and case-sensitive.
            var pluginProjects = new List<ProjectEntry>();
            foreach (var proj in projects)
                if (proj.Name != "DorraVan_PluginUpdate"
                    && proj.Name != "DorraVan_ProgramUpdate")
                    pluginProjects.Add(proj);

            // Two updater downloads plus one per plugin project. For example, a manifest of five
            // entries that includes both updaters gives three plugin projects and a total of 5,
            // reported as 1 and 2 for the updaters and then 3, 4 and 5.
            int total = pluginProjects.Count + 2;
            ReportDownloaded(progress, 0, total);

            // If the manifest has no entry for an updater, FindExpectedSha256 returns null and the
            // download goes ahead unverified.
            await DownloadAndExtract(
                CompanyParams.GetPluginUpdateSource(),
                CompanyParams.userPluginUpdateFolder,
                "DorraVan_PluginUpdate",
                FindExpectedSha256(projects, "DorraVan_PluginUpdate"));
            ReportDownloaded(progress, 1, total);

            await DownloadAndExtract(
                CompanyParams.GetProgramUpdateSource(),
                CompanyParams.userProgramUpdateFolder,
                "DorraVan_ProgramUpdate",
                FindExpectedSha256(projects, "DorraVan_ProgramUpdate"));
            ReportDownloaded(progress, 2, total);


            for (int i = 0; i < pluginProjects.Count; i++)
            {
                var proj = pluginProjects[i];
                // Both the URL and the folder are built from the entry name, which
                // ParseManifestProjects has already checked for separators, "." and "..".
                string url = CompanyParams.GetProjectZipUrl(proj.Name);
                string targetFolder = Path.Combine(CompanyParams.userDllStorageFolder, proj.Name);
                await DownloadAndExtract(url, targetFolder, proj.Name, proj.Sha256);

                // After extraction, this project's .addin files are also copied into the per-year
                // Addins folders under roaming AppData.
                if (proj.Name == "DorraVan_AddinsProject")
                    ApplyAddinsProject(targetFolder);

                ReportDownloaded(progress, i + 3, total);
            }

            Report(progress, 0, 0, "Завершение установки...");
            // Reached only after every component has been unpacked. A write failure is ignored,
            // and the up-to-date check then finds either no local copy or an older one.
            SaveLocalManifest(manifestJson);
        }

        /// <summary>
        /// Returns true when the local and remote manifests match and every component is on disk,
        /// and false when anything differs or is missing. It returns null when it cannot tell: a
        /// missing local manifest, a network error, a non-success status, the fifteen-second
        /// timeout or an unreadable manifest all end in the catch.
        /// </summary>
        internal static async Task<bool?> IsLatestVersionInstalledAsync()
        {
            try
            {
                if (!File.Exists(CompanyParams.LocalManifestPath)) return null;

                var localProjects = ParseManifestProjects(
                    File.ReadAllText(CompanyParams.LocalManifestPath));

                string remoteManifestJson;
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                using (var response = await _httpClient.GetAsync(
                           CompanyParams.GetManifestUrl(), timeout.Token))
                {
                    response.EnsureSuccessStatusCode();
                    remoteManifestJson = await response.Content.ReadAsStringAsync();
                }

                var remoteProjects = ParseManifestProjects(remoteManifestJson);
                // A different entry count already means a change, which also catches projects that
                // were removed from the server.
                if (localProjects.Count != remoteProjects.Count) return false;

                // This cannot throw on duplicate names, because ParseManifestProjects rejects
                // names that are equal when case is ignored.
                var local = localProjects.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var remote in remoteProjects)
                {
                    // Versions are compared ignoring case. Hashes are compared only when the
                    // server gives one, so an entry without Sha256 is matched on its version
                    // alone.
                    if (!local.TryGetValue(remote.Name, out var current)
                        || !string.Equals(current.Version, remote.Version, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrEmpty(remote.Sha256)
                            && !string.Equals(current.Sha256, remote.Sha256, StringComparison.OrdinalIgnoreCase)))
                        return false;

                    // Updater entries are checked by their executable file rather than by a DLL
                    // folder, matching where the install puts them.
                    if (remote.Name == "DorraVan_PluginUpdate")
                    {
                        if (File.Exists(CompanyParams.userPluginUpdateFullPath)) continue;
                        return false;
                    }
                    if (remote.Name == "DorraVan_ProgramUpdate")
                    {
                        if (File.Exists(CompanyParams.userProgramAutoUpdateFullPath)) continue;
                        return false;
                    }

                    string folder = Path.Combine(CompanyParams.userDllStorageFolder, remote.Name);
                    // Any file anywhere under the project folder counts as installed; a missing or
                    // empty folder does not.
                    if (!Directory.Exists(folder)
                        || !Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any())
                        return false;
                }
                return true;
            }
            catch { return null; }
        }


        /// <summary>
        /// The .addin name must end in _&lt;folder name&gt;; for example, Tools_2024.addin goes to
        /// Addins\2024. Names without an underscore, and names whose folder does not exist, are
        /// skipped, and any error is swallowed so that placing add-ins never fails the install.
        /// </summary>
        private static void ApplyAddinsProject(string extractedFolder)
        {
            try
            {
                string appDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string revitAddinsRoot = Path.Combine(appDataRoaming, @"Autodesk\Revit\Addins");

                var addinFiles = Directory.GetFiles(extractedFolder, "*.addin");
                foreach (var addinFile in addinFiles)
                {
                    string fileName = Path.GetFileName(addinFile);
                    string baseName = Path.GetFileNameWithoutExtension(addinFile);

                    int lastUnderscore = baseName.LastIndexOf('_');
                    if (lastUnderscore < 0) continue;

                    string revitYear = baseName.Substring(lastUnderscore + 1);
                    string targetDir = Path.Combine(revitAddinsRoot, revitYear);

                    if (!Directory.Exists(targetDir)) continue;

                    // The placeholder roaming path in the template is replaced with this user's
                    // real roaming folder before the file is written.
                    string text = File.ReadAllText(addinFile);
                    text = text.Replace(
                        @"C:\Users\UserName\AppData\Roaming",
                        appDataRoaming);

                    // Overwrites any existing file of the same name; Encoding.UTF8 writes a
                    // byte-order mark.
                    File.WriteAllText(Path.Combine(targetDir, fileName), text, System.Text.Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private static void SaveLocalManifest(string manifestJson)
        {
            try
            {
                // Written as UTF-8 without a byte-order mark; errors are ignored, so install
                // success does not depend on this file.
                File.WriteAllText(CompanyParams.LocalManifestPath, manifestJson,
                    new System.Text.UTF8Encoding(false));
            }
            catch
            {
            }
        }

        private static void CreateFolders()
        {
            // Only missing folders are created; the first failure stops the loop and is reported
            // against the root folder.
            string[] folders =
            {
                CompanyParams.userDllStorageFolder,
                CompanyParams.userTempStorageFolder,
                CompanyParams.userLogStorageFolder,
                CompanyParams.userPluginUpdateFolder,
                CompanyParams.userProgramUpdateFolder,
                CompanyParams.userDataFolder
            };

            try
            {
                foreach (var folder in folders)
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                throw new InstallerOperationException("LBI-FOLDERS-001",
                    "Создание папок установки", CompanyParams.userLocalRootFolder,
                    "Не удалось создать папки для установки.", ex);
            }
        }

        private static string FindExpectedSha256(List<ProjectEntry> projects, string name)
        {
            // The lookup ignores case; a missing entry and a missing hash both give null, which
            // VerifySha256 treats as nothing to check.
            var entry = projects.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            return entry?.Sha256;
        }

        private static void VerifySha256(string file, string expectedSha256)
        {
            // A null or blank expected hash skips verification entirely.
            if (string.IsNullOrWhiteSpace(expectedSha256)) return;
            byte[] hash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                hash = sha.ComputeHash(stream);
            // BitConverter gives pairs such as "AB-CD-..."; removing the dashes leaves 64 hex
            // characters, which are compared, ignoring case, with the trimmed expected value. A
            // mismatch ends up in DownloadAndExtract as LBI-COMPONENT-PREPARE-001.
            string actual = BitConverter.ToString(hash).Replace("-", "");
            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Checksum mismatch for " + Path.GetFileName(file) + ".");
        }

        /// <summary>
        /// Passes null as the expected hash, which makes VerifySha256 skip the checksum.
        /// </summary>
        private static Task DownloadAndExtract(string source, string targetFolder, string displayName)
        {
            return DownloadAndExtract(source, targetFolder, displayName, null);
        }

        /// <summary>
        /// Downloads to &lt;temp&gt;\&lt;name&gt;.zip, verifies the hash, and unpacks to
        /// &lt;temp&gt;\&lt;name&gt;_extract. It then replaces targetFolder completely with the
        /// contents of the archive's Dll folder, or of the whole archive if there is no Dll folder.
        /// Temporary files are removed whatever the outcome.
        /// </summary>
        private static async Task DownloadAndExtract(string source, string targetFolder, string displayName,
            string expectedSha256)
        {
            string tempZip = Path.Combine(CompanyParams.userTempStorageFolder, displayName + ".zip");
            string tempExtract = Path.Combine(CompanyParams.userTempStorageFolder, displayName + "_extract");
            InstallerOperationException operationFailure = null;

            try
            {
                await Service.Downloader.DownloadFileAsync(source, tempZip);
                VerifySha256(tempZip, expectedSha256);

                // A leftover extract folder from an earlier run is cleared first, because
                // ExtractToDirectory throws when a target file already exists.
                if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, true);
                Directory.CreateDirectory(tempExtract);
                ZipFile.ExtractToDirectory(tempZip, tempExtract);

                string dllFolder = Path.Combine(tempExtract, "Dll");
                string sourceFolder = Directory.Exists(dllFolder) ? dllFolder : tempExtract;

                // The old target is deleted only after the download, checksum and extraction have
                // all succeeded, so a failure before this point leaves the previous install in
                // place.
                if (Directory.Exists(targetFolder)) Directory.Delete(targetFolder, true);
                Directory.CreateDirectory(targetFolder);

                foreach (string file in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    // For a sourceFolder of ...\X_extract\Dll and a file
                    // ...\X_extract\Dll\sub\a.dll, this gives sub\a.dll, which keeps the archive's
                    // subfolders.
                    string relativePath = file.Substring(sourceFolder.Length).TrimStart(Path.DirectorySeparatorChar);
                    string destFile = Path.Combine(targetFolder, relativePath);
                    string destDir = Path.GetDirectoryName(destFile);
                    if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                    File.Copy(file, destFile, true);
                }
            }
            catch (HttpRequestException ex)
            {
                // A 404 is recognised from the exception message text; any other HTTP failure gets
                // the general network code.
                if (ex.Message.Contains("404") || ex.Message.Contains("Not Found"))
                    operationFailure = new InstallerOperationException("LBI-COMPONENT-404",
                        "Загрузка компонента " + displayName, source,
                        "Файл компонента " + displayName + " не найден на сервере.", ex);
                else
                    operationFailure = new InstallerOperationException("LBI-COMPONENT-NETWORK-001",
                        "Загрузка компонента " + displayName, source,
                        "Не удалось загрузить компонент " + displayName + ".", ex);
                throw operationFailure;
            }
            catch (TaskCanceledException ex)
            {
                // An HttpClient timeout surfaces as TaskCanceledException, so it is reported with
                // the timeout code.
                operationFailure = new InstallerOperationException("LBI-COMPONENT-TIMEOUT-001",
                    "Загрузка компонента " + displayName, source,
                    "Сервер не ответил вовремя при загрузке компонента " + displayName + ".", ex);
                throw operationFailure;
            }
            catch (Exception ex)
            {
                // Everything else lands here, including a checksum mismatch and extraction or copy
                // errors; the exceptions thrown from the catch blocks above are not caught again
                // by this one.
                operationFailure = new InstallerOperationException("LBI-COMPONENT-PREPARE-001",
                    "Подготовка компонента " + displayName, source,
                    "Не удалось загрузить или подготовить компонент " + displayName + ".", ex);
                throw operationFailure;
            }
            finally
            {
                // Cleanup runs on success and on failure. When the operation has failed, a cleanup
                // error is attached to that failure; when the operation succeeded, a cleanup error
                // is thrown and makes the whole call fail.
                Exception cleanupFailure = CleanupTemporaryFiles(tempZip, tempExtract);
                if (cleanupFailure != null)
                {
                    if (operationFailure != null) operationFailure.AttachCleanupException(cleanupFailure);
                    else throw new InstallerOperationException("LBI-COMPONENT-CLEANUP-001",
                        "Очистка временных файлов компонента " + displayName, tempExtract,
                        "Не удалось удалить временные файлы компонента " + displayName + ".", cleanupFailure);
                }
            }
        }

        /// <summary>
        /// The two deletions are attempted independently, so one failure does not skip the other.
        /// Two failures are combined into an AggregateException, and none gives null.
        /// </summary>
        private static Exception CleanupTemporaryFiles(string tempZip, string tempExtract)
        {
            Exception cleanupFailure = null;
            try { if (File.Exists(tempZip)) File.Delete(tempZip); }
            catch (Exception ex) { cleanupFailure = ex; }
            try { if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, true); }
            catch (Exception ex)
            {
                cleanupFailure = cleanupFailure == null ? ex : new AggregateException(cleanupFailure, ex);
            }
            return cleanupFailure;
        }

        private static void CopyInstaller()
        {
            try
            {
                // When the running file already is the saved installer, for example in a reinstall
                // started from that copy, the copy onto itself is skipped.
                string currentPath = Assembly.GetExecutingAssembly().Location;
                if (string.Equals(Path.GetFullPath(currentPath),
                        Path.GetFullPath(CompanyParams.userInstallerFullPath),
                        StringComparison.OrdinalIgnoreCase))
                    return;
                File.Copy(currentPath, CompanyParams.userInstallerFullPath, true);
            }
            catch (Exception ex)
            {
                throw new InstallerOperationException("LBI-INSTALLER-COPY-001",
                    "Сохранение установщика", CompanyParams.userInstallerFullPath,
                    "Не удалось сохранить установщик.", ex);
            }
        }

        private static void RegisterUninstall()
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so a reinstall overwrites the
                // values.
                using (var key = Registry.CurrentUser.CreateSubKey(
                           CompanyParams.UninstallRegistryKey))
                {
                    string uninstallCommand = "\"" + CompanyParams.userInstallerFullPath + "\" /uninstall";
                    long sizeKb = EstimateInstallSizeKb();
                    key.SetValue("DisplayName", "DorraVan — Плагин для Revit");
                    key.SetValue("DisplayVersion", GetAssemblyVersion());
                    key.SetValue("Publisher", "DorraVan");
                    key.SetValue("DisplayIcon", CompanyParams.userInstallerFullPath);
                    key.SetValue("UninstallString", uninstallCommand);
                    // The size must be cast to int to be stored as a DWORD; NoModify and NoRepair
                    // hide those actions in the installed-programs list.
                    key.SetValue("EstimatedSize", (int)sizeKb, RegistryValueKind.DWord);
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                throw new InstallerOperationException("LBI-REGISTRY-UNINSTALL-001",
                    "Регистрация в списке установленных программ",
                    CompanyParams.UninstallRegistryKey,
                    "Не удалось зарегистрировать установщик в системе.", ex);
            }
        }

        private static string GetAssemblyVersion()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("{0}.{1}", v.Major, v.Minor);
        }

        /// <summary>
        /// Sums the sizes of all files under the root folder and divides by 1024 with truncation,
        /// so 3,500,000 bytes gives 3417; any error yields 0 rather than failing registration.
        /// </summary>
        private static long EstimateInstallSizeKb()
        {
            try
            {
                long totalBytes = 0;
                if (Directory.Exists(CompanyParams.userLocalRootFolder))
                    foreach (var f in Directory.GetFiles(CompanyParams.userLocalRootFolder, "*", SearchOption.AllDirectories))
                        totalBytes += new FileInfo(f).Length;
                return totalBytes / 1024;
            }
            catch { return 0; }
        }

        private static void RegistrationProgram()
        {
            try
            {
                // Writes under the current user's Run key, so the updater starts at this user's
                // logon; an existing value with the same name is replaced.
                using (var rk = Registry.CurrentUser.OpenSubKey(
                           "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                    rk.SetValue(CompanyParams.nameProces, CompanyParams.userPluginUpdateFullPath);
            }
            catch (Exception ex)
            {
                throw new InstallerOperationException("LBI-REGISTRY-AUTORUN-001",
                    "Добавление программы обновления в автозапуск",
                    "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
                    "Не удалось добавить программу обновления в автозапуск.", ex);
            }
        }

        private static void CreateShortcut()
        {
            // The shortcut goes in the current user's Start menu root, named after the process,
            // and DeliteShortcut uses the same path to find it again.
            string shortcutFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                CompanyParams.nameProces + ".lnk");
            try
            {
                // Creates the shortcut through the Windows Script Host COM object.
                var wsh = new IWshRuntimeLibrary.WshShell();
                var sc = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(shortcutFile);
                sc.TargetPath = CompanyParams.userPluginUpdateFullPath;
                sc.Save();
            }
            catch (Exception ex)
            {
                throw new InstallerOperationException("LBI-SHORTCUT-001",
                    "Создание ярлыка", shortcutFile,
                    "Не удалось создать ярлык в меню Пуск.", ex);
            }
        }

        private static void FirstStartProgram()
        {
            try
            {
                // UseShellExecute starts the updater as a separate process, and the installer does
                // not wait for it.
                var psi = new ProcessStartInfo(CompanyParams.userPluginUpdateFullPath)
                {
                    WorkingDirectory = CompanyParams.userPluginUpdateFolder,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                throw new InstallerOperationException("LBI-UPDATER-START-001",
                    "Первый запуск программы обновления", CompanyParams.userPluginUpdateFullPath,
                    "Не удалось запустить программу обновления.", ex);
            }
        }

        private static void Report(Action<int, int, string> progress, int cur, int tot, string msg)
        {
            // A null progress is allowed; every report then does nothing.
            if (progress != null) progress(cur, tot, msg);
        }

        private static void ReportDownloaded(Action<int, int, string> progress, int current, int total)
        {
            // For example, current 2 and total 5 give a message showing 2 of 5.
            Report(progress, current, total,
                string.Format("Загружено {0} из {1}", current, total));
        }

        /// <summary>
        /// The serializer reads from a stream, so the text is first encoded as UTF-8 bytes. Any
        /// failure, including the validation below, is rethrown as InvalidDataException with a
        /// message for the user and the cause as the inner exception.
        /// </summary>
        private static List<ProjectEntry> ParseManifestProjects(string json)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                using (var ms = new MemoryStream(bytes))
                {
                    var serializer = new DataContractJsonSerializer(typeof(ManifestData));
                    var manifest = (ManifestData)serializer.ReadObject(ms);

                    if (manifest?.Projects == null || manifest.Projects.Count == 0)
                        throw new InvalidDataException("Manifest has no projects.");

                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var project in manifest.Projects)
                    {
                        // Names become folder and zip file names through Path.Combine, so empty
                        // names, "." and "..", and any character that is invalid in a file name,
                        // including path separators, are rejected. Blank versions and names
                        // repeated when case is ignored are rejected as well.
                        if (project == null || string.IsNullOrWhiteSpace(project.Name)
                                            || project.Name == "." || project.Name == ".."
                                            || project.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                                            || string.IsNullOrWhiteSpace(project.Version)
                                            || !names.Add(project.Name))
                            throw new InvalidDataException("Manifest contains an invalid or duplicate project.");
                    }

                    return manifest.Projects;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Не удалось прочитать список файлов для установки. Повторите попытку позже.", ex);
            }
        }
    }
}
