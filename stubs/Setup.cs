// Stand-in for the SolsaVik Active Protect setup that the download API serves. With or without /S it
// lays out what the real setup installs under {ProgramFilesX86}/cs: the app executable (an empty
// payload of random bytes in place of the desktop app, which is not rebuilt) and csdaemon.exe, both
// carried as resources.
using System;
using System.IO;
using System.Reflection;

class Setup
{
    static void Main(string[] args)
    {
        string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "cs");
        string app = Path.Combine(installDir, "SolsaVikActiveProtect-win32-x64\\SolsaVikActiveProtect.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(app));
        Extract("csdaemon.exe", Path.Combine(installDir, "csdaemon.exe"));
        Extract("app.bin", app);
        Console.WriteLine("Installed to " + Path.GetFullPath(installDir) + (args.Length > 0 ? " " + args[0] : ""));
    }

    static void Extract(string resource, string path)
    {
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (FileStream target = File.Create(path))
        {
            source.CopyTo(target);
        }
    }
}
