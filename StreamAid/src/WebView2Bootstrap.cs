/*
 * Ensure copies each named manifest resource into the application base folder, overwriting any
 * file whose length differs. It then hooks AssemblyResolve so that requests for the two managed
 * WebView2 assemblies load those copies from that folder.
 */
using System;
using System.IO;
using System.Reflection;

// Writes the WebView2 files embedded in the exe next to it on first use, so the ordinary
// loader finds them like any other reference, and resolves the managed wrappers from the
// program folder.
internal static class WebView2Bootstrap {
    private static readonly string[] Names = new string[] {
        "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2Loader.dll"
    };
    private static readonly object Gate = new object();
    private static bool installed;

    // Safe to call more than once; only the first call does anything.
    internal static void Ensure() {
        lock (Gate) {
            if (installed) return;
            // installed is set before any copying, so a later call does not retry a failed write,
            // and the resolve handler is attached exactly once.
            installed = true;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Assembly self = Assembly.GetExecutingAssembly();
            foreach (string name in Names) {
                try {
                    string path = Path.Combine(dir, name);
                    using (Stream src = self.GetManifestResourceStream(name)) {
                        // A name with no embedded resource is skipped, and any file already at
                        // that path is left alone.
                        if (src == null) continue;
                        // Same length means the right build is already there; leave it.
                        if (File.Exists(path) && new FileInfo(path).Length == src.Length) continue;
                        using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                            src.CopyTo(dst);
                    }
                } catch {
                    // A file that cannot be written is skipped.
                }
            }
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }
    }

    private static Assembly Resolve(object sender, ResolveEventArgs args) {
        try {
            string name = new AssemblyName(args.Name).Name;
            // WebView2Loader.dll is native, so only the two managed names are resolved; any other
            // request returns null, leaving it to the next handler or the default failure.
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms")
                return null;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        } catch {
            return null;
        }
    }
}
