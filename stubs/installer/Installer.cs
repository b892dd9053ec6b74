// Stand-in for emtroly.exe, the real installer that the bootstrapper downloads and starts.
// It only records that it was started: it writes started.txt into its working directory,
// holding that directory, prints the same line and exits 0.
using System;
using System.IO;

namespace IxneVio.EmTroLy.Setup.Stubs
{
    internal static class Installer
    {
        private static Int32 Main()
        {
            String line = "started in " + Environment.CurrentDirectory;
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "started.txt"), line);
            Console.WriteLine(line);
            return 0;
        }
    }
}
