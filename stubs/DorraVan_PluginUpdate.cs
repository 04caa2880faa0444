// Stand-in for the updater that the plugin server ships (DorraVan_PluginUpdate.exe): it only
// records its start as a file "started" in its working directory.
static class Program { static void Main() { System.IO.File.WriteAllText("started", ""); } }
