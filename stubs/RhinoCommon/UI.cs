// Stand-in for RhinoCommon (Rhino.UI, Rhino.PlugIns, Rhino.Runtime, Rhino.ApplicationSettings): file dialogs answered by the host side, plug-in lookup and host facts, written for ZenviNia's calls.
using System;
using System.IO;

namespace Rhino.UI
{
    public class OpenFileDialog
    {
        public static string NextFileName { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Shows no dialog, unlike RhinoCommon: NextFileName, when set, replaces FileName, and true
        /// means FileName is non-empty.
        /// </summary>
        public bool ShowOpenDialog()
        {
            if (!string.IsNullOrEmpty(NextFileName))
                FileName = NextFileName;
            return !string.IsNullOrEmpty(FileName);
        }
    }

    public class SaveFileDialog
    {
        public static string NextFileName { get; set; }
        public string Filter { get; set; }
        public string DefaultExt { get; set; }
        public string FileName { get; set; }
        public bool ShowSaveDialog()
        {
            if (!string.IsNullOrEmpty(NextFileName))
                FileName = NextFileName;
            return !string.IsNullOrEmpty(FileName);
        }
    }
}

namespace Rhino.PlugIns
{
    public class PlugInInfo
    {
        internal PlugInInfo(string version) => Version = version;
        public string Version { get; private set; }
    }

    public abstract class PlugIn
    {
        /// <summary>
        /// Always null, as if no plug-in were installed, unlike RhinoCommon for a loaded plug-in.
        /// </summary>
        public static PlugInInfo GetPlugInInfo(Guid pluginId) => null;
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningOnOSX => Environment.OSVersion.Platform == PlatformID.MacOSX || (Environment.OSVersion.Platform == PlatformID.Unix && Directory.Exists("/System/Library/CoreServices"));
    }
}

namespace Rhino.ApplicationSettings
{
    public static class FileSettings
    {
        public static DirectoryInfo InstallFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("RHINO_INSTALL_FOLDER");
                return new DirectoryInfo(string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder);
            }
        }
    }
}
