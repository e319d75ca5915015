/*
 * The build this copy is: Number is the last part of the product version (1.0.1.98 is build 98,
 * 0 when it cannot be read). LogStartup appends one line per start to startup.log in the data
 * folder (version, build, OS and runtime), which support reads when a start goes wrong; the file
 * is started afresh once it passes 256 KB.
 */
using System;
using System.IO;
using System.Text;

internal static class BuildInfo {
    internal static int Number {
        get {
            string v = Product.Version ?? "";
            int dot = v.LastIndexOf('.');
            int n;
            return dot >= 0 && int.TryParse(v.Substring(dot + 1), out n) ? n : 0;
        }
    }

    internal static void LogStartup() {
        try {
            string dir = Product.DefaultDataDir;
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "startup.log");
            FileInfo fi = new FileInfo(path);
            if (fi.Exists && fi.Length > 256 * 1024) File.Delete(path);
            string runtime = Type.GetType("Mono.Runtime") != null ? "Mono" : ".NET Framework";
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  start  version " + Product.Version + "  build " + Number
                + "  " + Environment.OSVersion.VersionString + "  " + runtime + " " + Environment.Version
                + (Environment.Is64BitProcess ? "  64-bit" : "  32-bit") + "\r\n";
            File.AppendAllText(path, line, new UTF8Encoding(false));
        } catch { }
    }
}
