/*
 * Prepares one test's world. A temporary folder holds builder/Release with four component archives
 * and a manifest.json giving each project's version and SHA-256. A local PluginServer serves that
 * folder, and DORRAVAN_SERVER is set to its URL. Site then deletes the shared install root,
 * creates the add-in folder and makes sure the Run key exists. The environment variable, registry
 * and install root are process- or user-wide, which is why the assembly attribute turns off
 * parallel tests.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Microsoft.Win32;
using SeltaFen.Service;
using SeltaFen.Stubs;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SeltaFen.Tests
{
    /// <summary>
    /// A release folder at &lt;site&gt;/builder/Release served by the stand-in server, which
    /// DORRAVAN_SERVER points at, and a clean install folder with the host state Windows has.
    /// </summary>
    internal sealed class Site : IDisposable
    {
        /// <summary>
        /// Per-user Run key; the installer's value under it is named nameProces.
        /// </summary>
        internal const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Root path written into the add-in template; installing must replace it.
        /// </summary>
        internal const string AddinPlaceholder = @"C:\Users\UserName\AppData\Roaming";

        private readonly string _folder = NewFolder();
        /// <summary>
        /// Maps project name to the uppercase hex SHA-256 of its archive; filled by AddZip and read
        /// by WriteManifest.
        /// </summary>
        private readonly Dictionary<string, string> _sha256 = new Dictionary<string, string>();

        internal Site()
        {
            Release = Path.Combine(_folder, "builder", "Release");
            Directory.CreateDirectory(Release);
            // Compiles DorraVan_PluginUpdate.cs from the working directory into a real executable,
            // so starting it leaves a visible "started" file.
            var results = new CSharpCodeProvider().CompileAssemblyFromFile(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = ReleaseFile("DorraVan_PluginUpdate.exe") },
                "DorraVan_PluginUpdate.cs");
            Assert.False(results.Errors.HasErrors);

            // The compiled executable stays in Release as well as inside its archive.
            AddZip("DorraVan_PluginUpdate", "DorraVan_PluginUpdate.exe", File.ReadAllBytes(ReleaseFile("DorraVan_PluginUpdate.exe")));
            AddZip("DorraVan_ProgramUpdate", "DorraVan_ProgramUpdate.exe", Encoding.UTF8.GetBytes("program update"));
            AddZip("DorraVan_AddinsProject", "DorraVan_2024.addin",
                Encoding.UTF8.GetBytes("<Assembly>" + AddinPlaceholder + @"\DorraVan\Dll\DorraVan_Tools\DorraVan.Tools.dll</Assembly>"));
            // The Dll/ prefix inside the archive is what the install test expects to find under
            // userDllStorageFolder/DorraVan_Tools.
            AddZip("DorraVan_Tools", "Dll/DorraVan.Tools.dll", Encoding.UTF8.GetBytes("tools"));
            // Must follow every AddZip, because the manifest lists only the projects hashed so
            // far.
            WriteManifest("1.0");

            // The server is rooted at the site folder, not at Release, so request paths include
            // builder/Release.
            Server = new PluginServer(_folder);
            Environment.SetEnvironmentVariable("DORRAVAN_SERVER", Server.BaseUrl);

            // Deletes whatever an earlier test installed, so each test starts from a missing
            // install root.
            if (Directory.Exists(CompanyParams.userLocalRootFolder)) Directory.Delete(CompanyParams.userLocalRootFolder, true);
            Directory.CreateDirectory(Path.GetDirectoryName(CompanyParams.userAddinFullPath[5]));
            // CreateSubKey opens or creates the key; the handle is closed at once, since the point
            // is only that the key exists.
            Registry.CurrentUser.CreateSubKey(RunKey).Dispose();
        }

        internal string Release { get; }

        internal PluginServer Server { get; }

        internal string ReleaseFile(string name) => Path.Combine(Release, name);

        internal void AddZip(string project, string entry, byte[] content)
        {
            using (var archive = ZipFile.Open(ReleaseFile(project + ".zip"), ZipArchiveMode.Create))
            using (Stream stream = archive.CreateEntry(entry).Open())
                stream.Write(content, 0, content.Length);
            // Hashes the finished file after the archive is disposed, so the value matches the
            // bytes the server sends.
            using (var sha = SHA256.Create())
                _sha256[project] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(ReleaseFile(project + ".zip")))).Replace("-", "");
        }

        internal void WriteManifest(string version)
        {
            // For version "1.0" each entry reads
            // {"name":"DorraVan_Tools","version":"1.0","sha256":"<hex>"}; the version goes in
            // unescaped.
            File.WriteAllText(ReleaseFile("manifest.json"), "{\"projects\":[" + string.Join(",", _sha256.Select(p =>
                "{\"name\":\"" + p.Key + "\",\"version\":\"" + version + "\",\"sha256\":\"" + p.Value + "\"}")) + "]}");
        }

        /// <summary>Waits up to 30 seconds for a condition that another process or thread makes true.</summary>
        internal static bool Eventually(Func<bool> condition)
        {
            // At most 300 tries 100 ms apart, about 30 seconds; the last check after the loop
            // gives the result.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        internal bool ReceivedEvent(string eventType)
        {
            // Matches the raw body text, so the JSON must have no space around the colon. The lock
            // is needed because the server thread adds to Events.
            return Eventually(() => { lock (Server.Events) return Server.Events.Any(e => e.Contains("\"event_type\":\"" + eventType + "\"")); });
        }

        internal static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call makes a new empty
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "seltafen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Puts the PowerShell stand-in where the installer looks for it under Mono: the working
        /// directory, under the literal Windows name and under the path Mono then runs.
        /// </summary>
        internal static void PlacePowerShell()
        {
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "powershell");
            // The paths are relative, so they resolve against the current working directory, not
            // the test assembly's folder.
            Directory.CreateDirectory("WindowsPowerShell/v1.0");
            File.Copy(stub, "WindowsPowerShell/v1.0/powershell.exe", true);
            // Off Windows the backslash is an ordinary file name character, so this makes a second
            // file in the working directory whose name contains backslashes.
            File.Copy(stub, @"WindowsPowerShell\v1.0\powershell.exe", true);
        }

        public void Dispose()
        {
            // Stops the listener before deleting the folder it serves.
            Server.Dispose();
            Directory.Delete(_folder, true);
        }
    }
}
