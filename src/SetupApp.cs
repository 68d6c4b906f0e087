/*
 * Turns command-line switches into a mode, package path, target folder, version, calling process
 * id and preview folder. With a preview folder it renders screen previews there and returns 0;
 * otherwise it runs a setup window in install or uninstall mode and returns the application's exit
 * code. NormalizeInstallDir adds the application subfolder to a bare drive root and, when asked,
 * to any path that lacks it.
 */
using System;

namespace CosmicSetupUI
{
    public sealed class SetupApp : System.Windows.Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string mode = "install";
            string payload = "";
            string defaultDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cosmic-bots");
            string version = "0.1.171";
            int parentPid = 0;
            string renderPreviewsDir = "";

            // Switches match by prefix, ignoring case, and unknown arguments are skipped. A later
            // repeat of a switch overrides an earlier one. Each Substring offset equals its prefix
            // length; for example, "--mode=" is 7 characters.
            foreach (string rawArg in args)
            {
                if (rawArg.StartsWith("--mode=", System.StringComparison.OrdinalIgnoreCase))
                {
                    mode = rawArg.Substring(7).Trim().ToLowerInvariant();
                }
                else if (rawArg.StartsWith("--payload=", System.StringComparison.OrdinalIgnoreCase))
                {
                    payload = rawArg.Substring(10).Trim().Trim('"');
                }
                else if (rawArg.StartsWith("--default-dir=", System.StringComparison.OrdinalIgnoreCase))
                {
                    // A drive root such as "D:\" becomes "D:\cosmic-bots". Both this switch and
                    // --install-dir write defaultDir, so whichever comes last wins;
                    // --install-dir's value is used verbatim.
                    defaultDir = NormalizeInstallDir(rawArg.Substring(14).Trim().Trim('"'), false);
                }
                else if (rawArg.StartsWith("--install-dir=", System.StringComparison.OrdinalIgnoreCase))
                {
                    defaultDir = rawArg.Substring(14).Trim().Trim('"');
                }
                else if (rawArg.StartsWith("--version=", System.StringComparison.OrdinalIgnoreCase))
                {
                    version = rawArg.Substring(10).Trim().Trim('"');
                }
                else if (rawArg.StartsWith("--parent-pid=", System.StringComparison.OrdinalIgnoreCase))
                {
                    int parsed;
                    // A value that does not parse leaves parentPid at 0.
                    if (int.TryParse(rawArg.Substring(13).Trim(), out parsed))
                    {
                        parentPid = parsed;
                    }
                }
                else if (rawArg.StartsWith("--render-previews=", System.StringComparison.OrdinalIgnoreCase))
                {
                    renderPreviewsDir = rawArg.Substring(18).Trim().Trim('"');
                }
            }

            if (!string.IsNullOrEmpty(renderPreviewsDir))
            {
                System.IO.Directory.CreateDirectory(renderPreviewsDir);
                SetupApp previewApp = new SetupApp();
                // Run is never called on this instance, and OnExplicitShutdown keeps closing
                // windows from ending it.
                previewApp.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                SetupWindow.RenderAllPreviews(renderPreviewsDir, version, defaultDir);
                return 0;
            }

            SetupApp app = new SetupApp();
            // Any value other than "uninstall", such as "repair", selects Install.
            UiMode uiMode = mode == "uninstall" ? UiMode.Uninstall : UiMode.Install;
            SetupWindow window = new SetupWindow(uiMode, payload, defaultDir, version, parentPid);
            return app.Run(window);
        }

        internal static string NormalizeInstallDir(string path, bool ensureAppSubdir)
        {
            // Null or empty is returned unchanged.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // Trailing separators are removed first, so "E:\" shrinks to "E:" and matches the
            // drive-root case.
            string normalized = path.TrimEnd('\\', '/');
            if (normalized.Length == 2 && normalized[1] == ':')
            {
                normalized += "\\cosmic-bots";
            }

            // The check ignores case, so "C:\Apps\Cosmic-Bots" is kept, while "C:\Apps" becomes
            // "C:\Apps\cosmic-bots".
            if (ensureAppSubdir && !normalized.EndsWith("\\cosmic-bots", StringComparison.OrdinalIgnoreCase))
            {
                normalized = System.IO.Path.Combine(normalized, "cosmic-bots");
            }

            return normalized;
        }
    }
}
