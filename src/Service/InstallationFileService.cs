/*
 * Guards and performs deletion inside one installation root, and prepares the deferred removal of
 * the installer itself. The constructor normalises the root, requires its last segment to be the
 * expected folder name and rejects a root that is a reparse point. Every later deletion passes
 * ValidateChild and RejectLink, so it stays strictly under that root and refuses to descend into
 * or delete a reparse point. AcquireLock holds an exclusive lock file for the duration of an
 * operation. PrepareSelfRemoval writes a random token to a marker file and builds a hidden
 * PowerShell command from an embedded script given the root, token and parent process identity;
 * CancelDeferredRemoval deletes that marker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SeltaFen.Service
{
    /// <summary>
    /// Работа с файлами установки: блокировка, удаление и отложенное самоудаление установщика.
    /// </summary>
    internal sealed class InstallationFileService
    {
        /// <summary>
        /// Both of these names are excluded by RemoveProgramFiles, so the lock held by the running
        /// operation and the removal marker survive a cleanup.
        /// </summary>
        internal const string LockFileName = ".installation.lock";
        internal const string RemovalMarkerName = ".uninstall.pending";

        private readonly string _root;
        private readonly string _data;
        private readonly string _installer;
        internal InstallationFileService(string root)
        {
            // Trailing separators are trimmed so that GetFileName returns the last folder name,
            // and so that ValidateChild can append exactly one separator when building its prefix.
            _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Refuses any root not named DorraVan so recursive deletion cannot be pointed at an
            // unrelated folder.
            if (!string.Equals(Path.GetFileName(_root), "DorraVan", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Неверная папка установки DorraVan.");
            _data = Path.Combine(_root, SeltaFen.Service.CompanyParams.nameFolderData);
            _installer = Path.Combine(_root, "SeltaFen.exe");
            // Checked after the name test; a root that does not exist yet passes, because
            // RejectLink ignores not-found errors.
            RejectLink(_root);
        }

        internal IDisposable AcquireLock()
        {
            RejectLink(_root);
            // Creating the root first lets the lock be taken on a fresh install, before any file
            // exists.
            Directory.CreateDirectory(_root);
            string path = Path.Combine(_root, LockFileName);
            RejectLink(path);
            try
            {
                // FileShare.None makes a second open fail with an IOException, which is rethrown
                // as the already-running message. DeleteOnClose removes the file when the returned
                // stream is disposed, so the lock lasts exactly as long as the caller holds the
                // IDisposable.
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    1,
                    FileOptions.DeleteOnClose);
            }
            catch (IOException ex)
            {
                throw new IOException("Установка или удаление уже выполняется. Дождитесь завершения операции.", ex);
            }
        }

        internal void CancelDeferredRemoval()
        {
            string path = Path.Combine(_root, RemovalMarkerName);
            RejectLink(path);
            // File.Delete does not throw when the marker file is absent but the root exists, so
            // cancelling with nothing scheduled is harmless.
            File.Delete(path);
        }

        internal void RemoveProgramFiles(bool preserveUserData)
        {
            RejectLink(_root);
            if (!Directory.Exists(_root)) return;
            // Takes top-level entries only; the installer, lock and marker always stay, and Data
            // also stays when preserveUserData is true.
            var entries = Directory.GetFileSystemEntries(_root).Where(path =>
                !SamePath(path, _installer) &&
                !SamePath(path, Path.Combine(_root, LockFileName)) &&
                !SamePath(path, Path.Combine(_root, RemovalMarkerName)) &&
                (!preserveUserData || !SamePath(path, _data))).ToArray();
            // Every tree is validated before anything is deleted, so a link found anywhere aborts
            // the call with nothing removed.
            foreach (string path in entries) ValidateTree(path);
            foreach (string path in entries) DeleteEntry(path);
        }

        internal void ResetUserData()
        {
            // ValidateChild proves that Data is a strict child of the root before it is removed
            // and recreated empty.
            ValidateTree(_data);
            if (File.Exists(_data) || Directory.Exists(_data)) DeleteEntry(_data);
            Directory.CreateDirectory(_data);
        }

        internal ProcessStartInfo PrepareSelfRemoval(int parentId, long parentStartedUtcTicks)
        {
            string marker = Path.Combine(_root, RemovalMarkerName);
            RejectLink(marker);
            string token = Guid.NewGuid().ToString("N");
            // Each call creates a fresh 32-hex-digit token and writes it without a byte-order
            // mark, so the file holds exactly the token text.
            File.WriteAllText(marker, token, new UTF8Encoding(false));

            string script;
            // A missing embedded resource raises an IOException after the marker has already been
            // written.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorraVan.RemoveInstaller.ps1"))
            {
                if (stream == null) throw new IOException("Не удалось подготовить завершение удаления.");
                using (var reader = new StreamReader(stream, Encoding.UTF8)) script = reader.ReadToEnd();
            }

            // The script body is wrapped in a script block and invoked with named parameters;
            // string values go through Quote, while the numbers are appended directly.
            string bootstrap = "& {\n" + script + "\n} -Root " + Quote(_root) + " -Token " + Quote(token) +
                               " -ParentId " + parentId + " -ParentStartedUtcTicks " + parentStartedUtcTicks;
            // EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is
            // used; encoding also spares the script from command-line quoting.
            return new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " +
                            Convert.ToBase64String(Encoding.Unicode.GetBytes(bootstrap)),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        internal void ScheduleSelfRemoval()
        {
            // The process id is paired with its UTC start time to identify this exact process
            // instance, since an id alone can be reused after a process exits.
            using (Process current = Process.GetCurrentProcess())
            using (Process cleanup = Process.Start(PrepareSelfRemoval(current.Id, current.StartTime.ToUniversalTime().Ticks)))
            {
                // Disposing the Process handle does not stop the started PowerShell, so the
                // cleanup keeps running after this method returns.
                if (cleanup == null)
                    throw new IOException("Не удалось запустить завершение удаления.");
            }
        }

        private void ValidateTree(string path)
        {
            ValidateChild(path);
            RejectLink(path);
            if (!Directory.Exists(path)) return;
            foreach (string child in Directory.GetFileSystemEntries(path)) ValidateTree(child);
        }

        private void DeleteEntry(string path)
        {
            ValidateChild(path);
            RejectLink(path);
            // Recurses depth-first so each directory is already empty when the non-recursive
            // Directory.Delete overload removes it.
            if (Directory.Exists(path))
            {
                foreach (string child in Directory.GetFileSystemEntries(path)) DeleteEntry(child);
                Directory.Delete(path);
            }
            else File.Delete(path);
        }

        private void ValidateChild(string path)
        {
            string full = Path.GetFullPath(path);
            // Requires a strict child of the root; the root itself or a sibling like "DorraVan2"
            // is rejected.
            if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Удаление за пределами папки DorraVan запрещено.");
            // The root is re-checked on every call, so a link created at the root during an
            // operation stops further deletion.
            RejectLink(_root);
        }

        private static void RejectLink(string path)
        {
            try
            {
                // Reparse points include symbolic links and junctions; the entry itself is tested,
                // not its target, so traversal never crosses into the linked location.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Папка содержит ссылку на другое расположение. Автоматическое удаление остановлено.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        /// <summary>
        /// Full paths are compared case-insensitively, so relative or differently cased forms of
        /// the same path compare equal.
        /// </summary>
        private static bool SamePath(string first, string second)
        {
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }

        private static string Quote(string value)
        {
            // Builds a PowerShell single-quoted literal with embedded quotes doubled; for example,
            // it's becomes 'it''s'.
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
