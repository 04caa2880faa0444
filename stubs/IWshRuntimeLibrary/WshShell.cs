// Stand-in for the Windows Script Host COM object (WshShell), which exists only on Windows.
// It has only the members the installer calls: CreateShortcut returns a shortcut whose Save
// writes a plain file at its path holding the target path.
namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private sealed class Shortcut : IWshShortcut
        {
            internal Shortcut(string fullName)
            {
                FullName = fullName;
            }

            public string FullName { get; }

            public string TargetPath { get; set; }

            public void Save()
            {
                System.IO.File.WriteAllText(FullName, TargetPath);
            }
        }
    }
}
