/*
 * Holds the constants and derived paths for the local install tree and the update server. Local
 * paths hang off the roaming AppData folder: a product folder with Dll, Temp, LogError and Data
 * subfolders and two updater subfolders, plus one add-in manifest path per supported version year.
 * Server URLs are built from ServerBaseUrl, the mainUser segment and the Release folder, and are
 * recomputed on each access. The static path fields, by contrast, are computed once when the class
 * is first used. The Get…Url methods simply forward to those server addresses.
 */
using System;
using System.IO;
using System.Linq;

namespace SeltaFen.Service
{
    public static class CompanyParams
    {
        public const string companyTabName = "DorraVan";
        public const string serverFolder = "Release";

        public const string companyNameFileUpdate =
            "DorraVan_PluginUpdate.exe";

        public const string companyNameFileAutoUpdate =
            "DorraVan_ProgramUpdate.exe";

        public const string nameFolderUpdate = "PluginUpdate";
        public const string nameFolderProgramUpdate = "ProgramUpdate";
        public const string nameFolderDll = "Dll";
        public const string nameFolderTemp = "Temp";
        public const string nameFolderLog = "LogError";
        public const string nameFolderData = "Data";
        public const string UninstallRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DorraVan";
        /// <summary>
        /// The DORRAVAN_SERVER environment variable, read on each use, points at another server.
        /// </summary>
        public static string ServerBaseUrl =>
            Environment.GetEnvironmentVariable("DORRAVAN_SERVER") ?? "https://plugins.example";
        /// <summary>
        /// Forms the second segment of every server URL, so for example the manifest lives at base
        /// + /builder/Release/manifest.json.
        /// </summary>
        public const string mainUser = "builder";
        /// <summary>
        /// Process name is the updater file name without extension: "DorraVan_PluginUpdate".
        /// </summary>
        public static readonly string nameProces =
            companyNameFileUpdate.Replace(".exe", "");

        /// <summary>
        /// The order and contents of this list drive userAddinFullPath, which gets one manifest
        /// path per entry, eight in all.
        /// </summary>
        public static readonly string[] versRevit = new[]
        {
            "2019", "2020", "2021", "2022",
            "2023", "2024", "2025", "2026"
        };

        /// <summary>
        /// These static fields are initialised in textual order, and each later path reads the ones
        /// above it. Moving a declaration above its dependency would hand null to Path.Combine,
        /// which throws while the class initialises.
        /// </summary>
        public static string userRootDirection =
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// This is the install root; InstallationFileService requires the last segment of any root
        /// it is given to equal this same folder name.
        /// </summary>
        public static string userLocalRootFolder =
            Path.Combine(userRootDirection, "DorraVan");


        public static string userDllStorageFolder =
            Path.Combine(userLocalRootFolder, nameFolderDll);

        public static string userTempStorageFolder =
            Path.Combine(userLocalRootFolder, nameFolderTemp);

        public static string userLogStorageFolder =
            Path.Combine(userLocalRootFolder, nameFolderLog);

        public static string userDataFolder =
            Path.Combine(userLocalRootFolder, nameFolderData);

        public static string userPluginUpdateFolder =
            Path.Combine(userLocalRootFolder, nameFolderUpdate);

        public static string userProgramUpdateFolder =
            Path.Combine(userLocalRootFolder, nameFolderProgramUpdate);

        /// <summary>
        /// The updater in the PluginUpdate folder; its existence marks the add-in as installed.
        /// </summary>
        public static string userPluginUpdateFullPath =
            Path.Combine(userPluginUpdateFolder, companyNameFileUpdate);

        public static string userProgramAutoUpdateFullPath =
            Path.Combine(userProgramUpdateFolder, companyNameFileAutoUpdate);

        /// <summary>
        /// The installer copy sits directly in the root, and RemoveProgramFiles skips a file with
        /// this name so the running uninstaller is not deleted.
        /// </summary>
        public static string userInstallerFullPath =
            Path.Combine(userLocalRootFolder, "SeltaFen.exe");

        /// <summary>
        /// One manifest path per supported Revit year, e.g.
        /// ...\Autodesk\Revit\Addins\2024\DorraVan_2024.addin.
        /// </summary>
        public static string[] userAddinFullPath =
            versRevit.Select(ver => Path.Combine(
                userRootDirection,
                @"Autodesk\Revit\Addins",
                ver,
                $"DorraVan_{ver}.addin")).ToArray();

        /// <summary>Полный путь к manifest.json внутри локального кэша.</summary>
        public static string LocalManifestPath
            => Path.Combine(userLocalRootFolder, "manifest.json");

        // ── Удалённый сервер ───────────

        private static string ServerRoot =>
            ServerBaseUrl + "/" + mainUser + "/" + serverFolder;

        /// <summary>
        /// Resolves to ServerRoot followed by the plugin updater archive name; the program updater
        /// URL below follows the same pattern.
        /// </summary>
        public static string PluginUpdateZipUrl =>
            ServerRoot + "/DorraVan_PluginUpdate.zip";

        public static string ProgramUpdateZipUrl =>
            ServerRoot + "/DorraVan_ProgramUpdate.zip";

        /// <summary>
        /// Returns a constant false; the Get…Source methods below likewise return only server URLs.
        /// </summary>
        public static bool IsLocalSource() => false;

        /// <summary>ZIP-архив PluginUpdate на сервере.</summary>
        public static string GetPluginUpdateSource()
           => PluginUpdateZipUrl;

        /// <summary>ZIP-архив ProgramUpdate на сервере.</summary>
        public static string GetProgramUpdateSource()
            => ProgramUpdateZipUrl;

        /// <summary>
        ///  Адрес JSON-манифеста на сервере.
        /// </summary>
        public static string GetManifestServerUrl()
            => ServerRoot + "/manifest.json";

        public static string GetManifestUrl()
            => GetManifestServerUrl();

        /// <summary>Адрес ZIP архива проекта на сервере.</summary>
        public static string GetProjectServerZipUrl(string projectName)
            => ServerRoot + "/" + projectName + ".zip";

        /// <summary>
        /// projectName is concatenated as is, with no URL encoding, so spaces or slashes in a name
        /// land in the path verbatim.
        /// </summary>
        public static string GetProjectZipUrl(string projectName)
            => GetProjectServerZipUrl(projectName);

    }
}
