/*
 * Finds out which Karamba build is present, so that the export components can refuse to run
 * against a build they were not made for. getKarambaVersion and CheckKaramba call detectKaramba
 * only on first use. After that they reuse the result cached in static fields for the rest of the
 * process. detectKaramba tries three sources in turn: loaded assemblies carrying a known Guid
 * attribute, the Rhino plug-in registry, and Karamba.gha files in fixed install folders.
 * CheckKaramba compares the result with ggKaramba.Version and turns a mismatch into a log message.
 */
using Grasshopper.Kernel;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZenviNia
{
    /// <summary>
    /// Result of CheckKaramba; callers treat only Latest as usable and treat any non-empty log as
    /// an error.
    /// </summary>
    internal enum KarambaReference { Latest, Penultimate, None};
    static class ggKarambaDetect
    {
        /// <summary>
        /// Set at the start of detectKaramba, before any probing, so a failed or throwing detection
        /// is not retried; mKarambaVersion then stays None.
        /// </summary>
        private static bool mCheckedVersion = false;
        private static KarambaVersion mKarambaVersion = KarambaVersion.None;
        /// <summary>
        /// Ribbon category and subcategory strings passed to component constructors such as
        /// ggGHExportKaramba.
        /// </summary>
        internal static string category = "MelmeBexAnalysis";
        internal static string subcategory = "Karamba";
        internal static string subcategoryImport = "Karamba";

        /// <summary>
        /// Returns Latest only when the detected version equals ggKaramba.Version exactly. For
        /// example, detecting v2_1 when the build targets v2_2 fills log and returns None. log is
        /// left untouched on success, so callers test it for emptiness.
        /// </summary>
        internal static KarambaReference CheckKaramba(ref string log)
        {
            if (!mCheckedVersion)
                mKarambaVersion = detectKaramba();
            if (mKarambaVersion == KarambaVersion.None)
            {
                log = "Can't locate Karamba Installation, please install or contact support@vendor.example";
                return KarambaReference.None;
            }
            else if (ggKaramba.Version == mKarambaVersion)
                return KarambaReference.Latest;
            log = "Incompatible Karamba Installed " + mKarambaVersion.ToString() + ", GG plugin built for " + ggKaramba.Version.ToString() + " please find compatible installers or contact support@vendor.example";
            return KarambaReference.None;
        }

        internal static KarambaVersion getKarambaVersion()
        {
            if (!mCheckedVersion)
                mKarambaVersion = detectKaramba();
            return mKarambaVersion;
        }

        /// <summary>
        /// Each stage returns as soon as it matches, so later stages run only when earlier ones
        /// found nothing.
        /// </summary>
        private static KarambaVersion detectKaramba()
        {
            KarambaVersion ret = KarambaVersion.None;
            try
            {
                mCheckedVersion = true;
                var targetGuid = new Guid("bc862cda-098e-4d35-b817-d7a4f8ff0e3d");
                // Only assemblies already loaded in the process are seen, so a Karamba that
                // Grasshopper has not loaded yet is missed here and left to the later stages.
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly assembly in assemblies)
                {
                    // Only the first GuidAttribute is compared; assemblies without one are
                    // skipped.
                    object[] att = assembly.GetCustomAttributes(typeof(GuidAttribute), true);
                    if (att != null && att.Length > 0)
                    {
                        GuidAttribute ga = (GuidAttribute)att[0];
                        Guid id = new Guid(ga.Value);
                        if (targetGuid == id)
                        {
                            AssemblyName name = assembly.GetName();
                            int major = name.Version.Major;
                            int minor = name.Version.Minor;
                            // Major.minor mapping: 1.0 gives v1_14, 1.1 gives v1_15_Geb, 1.2 gives
                            // v1_15_Ungeb and 1.3 gives v1_15_Dneg; 2.0 and 2.1 give v2_1, and 2.2
                            // or later gives v2_2. A 1.x with minor above 3, or any other major,
                            // does not return, and the scan moves on to the next assembly.
                            if (major == 1)
                            {
                                if (minor == 0)
                                    return KarambaVersion.v1_14;
                                else if (minor == 1)
                                    return KarambaVersion.v1_15_Geb;
                                else if (minor == 2)
                                    return KarambaVersion.v1_15_Ungeb;
                                else if (minor == 3)
                                    return KarambaVersion.v1_15_Dneg;
                            }
                            else if (major == 2)
                            {
                                if (minor < 2)
                                {
                                    ggBasic.printMessage("!!! Please update to Karamba v2.2");
                                    return KarambaVersion.v2_1;
                                }
                                else
                                    return KarambaVersion.v2_2;
                            }
                        }
                    }
                }
                Rhino.PlugIns.PlugInInfo info = Rhino.PlugIns.PlugIn.GetPlugInInfo(new Guid("06bb1e79-5456-47a1-ad6d-111118cd894b"));
                if (info != null)
                {
                    string version = info.Version;
                    // The trailing dot is removed so that "2.2." becomes "2.2" before parsing.
                    if (version.EndsWith("."))
                        version = version.Substring(0, version.Length - 1);
                    KarambaVersion val = KarambaVersion.None;
                    // First tries the full version string; for example "2.2.0" becomes "v2_2_0",
                    // which parses only if such an enum member exists.
                    if (Enum.TryParse<KarambaVersion>("v" + version.Replace('.', '_'), out val))
                        return val;
                    // Otherwise the string is cut to major.minor: "2.2.0" becomes "2.2" and then
                    // "v2_2". A version with a single dot is left as it is.
                    int ind = version.IndexOf('.');
                    if (ind > 0)
                    {
                        ind = version.IndexOf('.', ind + 1);
                        if (ind > 0)
                            version = version.Substring(0, ind);
                    }
                    val = KarambaVersion.None;
                    if (Enum.TryParse<KarambaVersion>("v" + version.Replace('.', '_'), out val))
                        return val;
                }
                // Probes four locations in order and keeps the first file that exists; an empty
                // path means none was found.
                string ghaPath = Path.Combine(Rhino.ApplicationSettings.FileSettings.InstallFolder.FullName, "Plug-ins", "Karamba", "Karamba.gha");
                if (!File.Exists(ghaPath))
                {
                    ghaPath = Path.Combine(Rhino.ApplicationSettings.FileSettings.InstallFolder.FullName, "Plug-ins", "Karamba.gha");
                    if (!File.Exists(ghaPath))
                    {
                        ghaPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "Libraries", "Karamba.gha");
                        if (!File.Exists(ghaPath))
                        {
                            ghaPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Grasshopper", "Libraries", "Karamba.gha");
                            if (!File.Exists(ghaPath))
                                ghaPath = "";
                        }
                    }
                }
                if (!string.IsNullOrEmpty(ghaPath))
                {
                    string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(ghaPath).FileVersion;
                    if (version.StartsWith("1.15"))
                    {
                        // 1.15 builds are told apart by file size: above 2,000,000 bytes counts as
                        // v1_15_Geb, otherwise v1_15_Dneg. This stage never returns v1_15_Ungeb.
                        if (new FileInfo(ghaPath).Length > 2000000)
                            return KarambaVersion.v1_15_Geb;
                        else
                            return KarambaVersion.v1_15_Dneg;
                    }
                    else if (version.StartsWith("1.14"))
                        return KarambaVersion.v1_14;
                }
            }
            catch (Exception )
            {
            }
            // Reached when nothing matched, or when any exception was thrown and swallowed; the
            // result is then None.
            return ret;
        }
    }
}
