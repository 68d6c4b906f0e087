/*
 * Stand-in for the app's silent setup executable, which cannot be had here. It lets the setup
 * window's install and uninstall jobs run end to end. "/S /D=dir" installs: it creates dir and
 * copies this executable into it as "Cosmic Bots.exe" (the app) and as "uninstall.exe". "/S"
 * without "/D=" uninstalls: it deletes the "Cosmic Bots.exe" that stands beside it; the stand-in
 * app keeps no data, so "--delete-app-data" has nothing more to remove. Without "/S" it was
 * started as the app and exits at once. Any failure prints its message to standard error and
 * exits with 1.
 */
using System;
using System.IO;
using System.Reflection;

namespace CosmicSetupUI.Stubs
{
    public static class SilentSetup
    {
        private const string AppExeName = "Cosmic Bots.exe";

        public static int Main(string[] args)
        {
            try
            {
                if (Array.FindIndex(args, a => string.Equals(a, "/S", StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    return 0;
                }

                string self = Assembly.GetExecutingAssembly().Location;
                // The folder is the rest of the command line after "/D=", so a path with spaces
                // that arrives split over several arguments is joined back together.
                int dirIndex = Array.FindIndex(args, a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));
                if (dirIndex >= 0)
                {
                    string installDir = string.Join(" ", args, dirIndex, args.Length - dirIndex).Substring(3);
                    Directory.CreateDirectory(installDir);
                    File.Copy(self, Path.Combine(installDir, AppExeName), true);
                    File.Copy(self, Path.Combine(installDir, "uninstall.exe"), true);
                }
                else
                {
                    File.Delete(Path.Combine(Path.GetDirectoryName(self), AppExeName));
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
