/*
 * Guards the install against running programs. One check aborts with an
 * InstallerOperationException while any process named Revit exists. The other kills every process
 * with a given name and turns the first failure into an InstallerOperationException.
 */
using System;
using System.Diagnostics;

namespace SeltaFen.Service
{
    internal static class Support
    {
        public static void CheckWorkRevit()
        {
            var processes = Process.GetProcessesByName("Revit");
            if (processes.Length > 0)
            {
                throw new InstallerOperationException(
                    "LBI-REVIT-RUNNING-001",
                    "Проверка запущенных программ",
                    "Revit.exe",
                    "Revit запущен. Закройте его перед продолжением.",
                    null);
            }
        }

        public static void CheckWorkProgram(string nameProces)
        {
            // GetProcessesByName takes the name without ".exe"; the extension is added only to the
            // reported resource.
            var processes = Process.GetProcessesByName(nameProces);
            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        // This waits at most 3000 ms; a process still alive afterwards raises no
                        // error.
                        process.WaitForExit(3000);
                    }
                }
                catch (Exception exception)
                {
                    // The first failing process ends the loop, so later processes in the array are
                    // not stopped.
                    throw new InstallerOperationException(
                        "LBI-UPDATER-STOP-001",
                        "Остановка программы обновления",
                        nameProces + ".exe",
                        "Не удалось остановить программу обновления. Закройте её вручную через диспетчер задач.",
                        exception);
                }
                finally
                {
                    // Each handle is released whether the kill succeeded or threw.
                    process.Dispose();
                }
            }
        }
    }
}
