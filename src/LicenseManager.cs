/*
 * Manages the add-in's license by choosing a writable data folder, building license request XML,
 * and checking a signed license file. The request lists the computer, user domain, a
 * network-adapter address and the modules found on disk. CheckLicense first asks VerifyLicense to
 * check the local file's RSA signature, match the recorded adapter address and read the product's
 * expiry. If that fails and a global license file exists, it asks a SOAP service for a short
 * lease, saves the reply and verifies it again. The static fields licenseState and NextCheck cache
 * the result, so most calls return quickly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.ServiceModel;
using System.Reflection;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Principal;

using ZenviNia;
using ZenviNia.MellaVex;

/// <summary>
/// All state is static and shared by every caller; the static constructor fixes the file paths
/// once, and later checks read and update the cached state.
/// </summary>
internal static class LicenseManager
{
    /// <summary>
    /// While this time is still ahead, CheckLicense and VerifyLicense return the cached
    /// licenseState without reading any file.
    /// </summary>
    static DateTime NextCheck { get { return nextCheck; } set { nextCheck = value; } }

    /// <summary>
    /// Either the common application-data subfolder or the per-user one, as chosen by the static
    /// constructor.
    /// </summary>
    static string dataFolder;
    static string licenseFile;
    static string globalLicenseFile;
    static string serverTimeFile;
    /// <summary>
    /// XML form of the RSA public key that VerifyLicense uses to check license signatures.
    /// </summary>
    static string publicKeyXml;
    static DateTime nextCheck;
    /// <summary>
    /// Time of the last service request; CheckLicense waits at least one minute after it before
    /// sending another.
    /// </summary>
    static DateTime lastServerQuery;
    /// <summary>
    /// Separate throttle time for the alternate-name retry in ValidateLicense, swapped into
    /// lastServerQuery for that one call.
    /// </summary>
    static DateTime lastAlternateQuery;

    /// <summary>
    /// Holds the captured adapter address, but VerifyLicense also overwrites it with each address
    /// it reads from a license file.
    /// </summary>
    internal static string machineId;
    internal static string ModuleElement;
    internal static string MachineIdElement;
    internal static string RootElement;
    internal static string NameAttribute;
    internal static string VersionAttribute;
    internal static string LeaseElement;
    internal static string SignatureElement;
    internal static string SecondaryElement;
    /// <summary>
    /// Starts as Failed; set to Valid by VerifyLicense, to Pending by ValidateLicense and back to
    /// Failed by ClearLicenseState.
    /// </summary>
    internal static LicenseState licenseState;
    /// <summary>
    /// Set by VerifyLicense when a license has expired; CheckLicense then shows msg in a message
    /// box.
    /// </summary>
    internal static bool warnOnFailure;

    static LicenseManager()
    {
        publicKeyXml = ResourceStringLoader.Lookup(22210);
        DateTime now = DateTime.UtcNow;
        // Setting the first check one day in the past makes the first call verify the license
        // instead of returning the cached Failed state.
        nextCheck = now.AddDays(-1);
        now = DateTime.UtcNow;
        // Two minutes back clears the one-minute server throttle, so the first failed check can
        // reach the service right away.
        lastServerQuery = now.AddMinutes(-2);
        lastAlternateQuery = lastServerQuery;
        machineId = ResourceStringLoader.Lookup(21341);
        ModuleElement = ResourceStringLoader.Lookup(21337);
        MachineIdElement = ResourceStringLoader.Lookup(21420);
        RootElement = ResourceStringLoader.Lookup(21405);
        NameAttribute = ResourceStringLoader.Lookup(21397);
        VersionAttribute = ResourceStringLoader.Lookup(21389);
        LeaseElement = ResourceStringLoader.Lookup(21381);
        SignatureElement = ResourceStringLoader.Lookup(21491);
        SecondaryElement = ResourceStringLoader.Lookup(21478);
        licenseState = LicenseState.Failed;
        warnOnFailure = false;

        try
        {
            // b is the per-user fallback folder, used when the common folder is missing,
            // unwritable or cannot be created.
            string b = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ResourceStringLoader.Lookup(21337));
            dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ResourceStringLoader.Lookup(21337));
            if (Directory.Exists(dataFolder))
            {
                // An existing but unwritable common folder is skipped in favour of the per-user
                // folder.
                if (!HasWriteAccess(dataFolder))
                {
                    Directory.CreateDirectory(b);
                    dataFolder = b;
                }
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(dataFolder);
                    if (!HasWriteAccess(dataFolder))
                    {
                        Directory.CreateDirectory(b);
                        dataFolder = b;
                    }
                }
                catch
                {
                    // Any failure to create the common folder falls back to the per-user folder,
                    // which is created if needed.
                    dataFolder = b;
                    if (!Directory.Exists(dataFolder))
                        Directory.CreateDirectory(dataFolder);
                }
            }

            licenseFile = Path.Combine(dataFolder, ResourceStringLoader.Lookup(21442));
            if (!File.Exists(licenseFile))
            {
                // A license or global license file found only in the per-user folder moves the
                // data folder there, even when the common folder is writable.
                if (File.Exists(Path.Combine(b, ResourceStringLoader.Lookup(21442))) || File.Exists(Path.Combine(b, ResourceStringLoader.Lookup(23935))))
                {
                    dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ResourceStringLoader.Lookup(21337));
                    licenseFile = Path.Combine(dataFolder, ResourceStringLoader.Lookup(21442));
                }
            }
            // The global and server-time files always sit in the chosen data folder. An exception
            // from any step leaves later paths null, and the constructor swallows it.
            globalLicenseFile = Path.Combine(dataFolder, ResourceStringLoader.Lookup(23935));
            serverTimeFile = Path.Combine(dataFolder, ResourceStringLoader.Lookup(24455));
        }
        catch
        { }
    }

    /// <summary>
    /// Prints the folder path, then opens it with a program named by resource strings: on macOS a
    /// fixed command, elsewhere an executable formed from an environment variable plus a suffix.
    /// </summary>
    internal static void OpenDataFolder()
    {
        string message = ResourceStringLoader.Lookup(24556) + dataFolder;
        ggBasic.printMessage(message);
        if (Rhino.Runtime.HostUtils.RunningOnOSX)
        {
            Process.Start(ResourceStringLoader.Lookup(24536), ResourceStringLoader.Lookup(24528) + dataFolder + ResourceStringLoader.Lookup(24523));
            return;
        }
        string command = Environment.GetEnvironmentVariable(ResourceStringLoader.Lookup(24521));
        Process p2 = new Process();
        p2.StartInfo.FileName = command + ResourceStringLoader.Lookup(24514);
        p2.StartInfo.Arguments = dataFolder;
        p2.Start();
    }

    /// <summary>
    /// Returns true only when at least one rule grants all Write bits and no rule denies them;
    /// inherited rules are included. For example, one Allow Write rule plus one Deny Write rule
    /// gives false.
    /// </summary>
    static bool HasWriteAccess(string a)
    {
        bool b = false;
        bool c = false;
        DirectorySecurity sec = null;
        try
        {
            sec = Directory.GetAccessControl(a);
        }
        catch (DirectoryNotFoundException)
        {
            // A missing directory becomes a generic exception rather than false, so callers must
            // handle the throw; the static constructor's try does.
            throw new Exception(ResourceStringLoader.Lookup(24089));
        }
        if (sec == null)
            return false;
        AuthorizationRuleCollection rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier));
        if (rules == null)
            return false;

        foreach (FileSystemAccessRule rule in rules)
        {
            if ((rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write)
            {
                if (rule.AccessControlType == AccessControlType.Allow)
                {
                    b = true;
                }
                else if (rule.AccessControlType == AccessControlType.Deny)
                {
                    c = true;
                }
            }
        }
        if (!b)
            return false;
        return !c;
    }

    /// <summary>
    /// Stops at the first adapter whose physical address string is non-empty. If every address is
    /// empty, machineId ends as the last empty string and a message is printed; with no adapters it
    /// keeps its previous value.
    /// </summary>
    internal static void CaptureMachineId()
    {
        try
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                string s = adapter.GetPhysicalAddress().ToString();
                machineId = s;
                if (machineId != null && machineId != string.Empty)
                    return;
            }
            ggBasic.printMessage(ResourceStringLoader.Lookup(24184));
        }
        catch (Exception e)
        {
            ggBasic.printMessage(ResourceStringLoader.Lookup(24143) + e.StackTrace);
            ggBasic.printMessage(e.Message);
            ggBasic.printMessage(ResourceStringLoader.Lookup(24184));
        }
    }

    /// <summary>
    /// Compares machineId, ignoring case, against every adapter's address and returns true on the
    /// first match. Adapters with empty addresses are skipped, and any exception gives false.
    /// </summary>
    internal static bool MatchesStoredMachineId()
    {
        try
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                string s = adapter.GetPhysicalAddress().ToString();
                if (s != null && s != string.Empty)
                {
                    if (string.Compare(machineId, s, true) == 0)
                        return true;
                }
            }
            return false;
        }
        catch (Exception e)
        {
            ggBasic.printMessage(ResourceStringLoader.Lookup(22750) + e.StackTrace);
            ggBasic.printMessage(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false when there is no license file to delete, true after deleting it.
    /// </summary>
    internal static bool DeleteLicenseFile()
    {
        bool b = File.Exists(licenseFile);
        if (!b)
            return false;
        File.Delete(licenseFile);
        ggBasic.printMessage(ResourceStringLoader.Lookup(23422));
        return true;
    }

    /// <summary>
    /// A lease of zero minutes selects the local request path in BuildLicenseRequest, which also
    /// writes the file and copies it to the clipboard.
    /// </summary>
    internal static string CreateLicenseXml(string the5, string the6)
    {
        return BuildLicenseRequest(the5, the6, 0);
    }

    /// <summary>
    /// Builds the license request XML in one of two modes. With mins above zero it builds a service
    /// request for a lease that many minutes long and returns it without writing anything. With
    /// zero it lists modules found on disk with a 32-day request, writes the XML to disk and the
    /// clipboard, and returns the text or an error message.
    /// </summary>
    static string BuildLicenseRequest(string s, string licences, int mins)
    {
        // ser is the module being requested; an empty name falls back to the product id.
        string ser = string.IsNullOrEmpty(s) ? Product.id : s;
        CaptureMachineId();
        string licloc = licenseFile;
        XmlDocument doc = new XmlDocument();
        XmlDeclaration declaration = doc.CreateXmlDeclaration(ResourceStringLoader.Lookup(23385), null, null);
        doc.AppendChild(declaration);
        XmlElement ggLicEl = doc.CreateElement(RootElement);
        doc.AppendChild(ggLicEl);
        XmlElement computerN = doc.CreateElement(ResourceStringLoader.Lookup(23484));
        computerN.InnerText = ResourceStringLoader.Lookup(23469);
        try
        {
            // MachineName can throw, in which case the element keeps the default text set just
            // before.
            computerN.InnerText = Environment.MachineName;
        }
        catch (Exception)
        { }
        ggLicEl.AppendChild(computerN);
        XmlElement netn = doc.CreateElement(ResourceStringLoader.Lookup(23461));
        netn.InnerText = Environment.UserDomainName;
        ggLicEl.AppendChild(netn);
        XmlElement macad = doc.CreateElement(MachineIdElement);
        macad.InnerText = machineId;
        ggLicEl.AppendChild(macad);
        DateTime time11 = DateTime.UtcNow;
        // Requested end time: 32 days ahead by default, or mins minutes ahead for a service lease.
        // With mins 25, a request at 10:00 asks until 10:25.
        DateTime check = time11.AddDays(32);
        if (mins > 0)
            check = time11.AddMinutes(mins);
        XmlElement requestT = doc.CreateElement(TagNames.Resolve(ResourceStringLoader.Lookup(23442)));
        requestT.InnerText = ggBasic.ggDateToString(time11, false);
        ggLicEl.AppendChild(requestT);
        XmlTextWriter writer;
        // ext records module names already added, so each name gets at most one element.
        HashSet<string> ext = new HashSet<string>();
        // force is true when s equals one fixed name; then the existing license file is not
        // consulted.
        bool force = string.Compare(s, ResourceStringLoader.Lookup(23542)) == 0;
        if (mins > 0)
        {
            string v = ResourceStringLoader.Lookup(23530) + ggBasic.ggDateToString(check, true);
            // Carries forward modules from the current license file that still have a future end
            // date, so the lease request keeps them.
            if (File.Exists(licenseFile) && !force)
            {
                XmlDocument doc2 = new XmlDocument();
                StreamReader stream = new StreamReader(licenseFile, System.Text.Encoding.UTF8);
                string s11 = stream.ReadToEnd();
                stream.Close();
                doc2.LoadXml(s11);
                XmlNodeList nodelist = doc2.GetElementsByTagName(ModuleElement);
                if (nodelist != null)
                {
                    for (int i = 0; i < nodelist.Count; i++)
                    {
                        XmlNode k = nodelist[i];
                        string name = k.Attributes[NameAttribute].Value;
                        // Skips names already copied, the fixed force name and the module being
                        // requested, which is added separately below.
                        if (ext.Contains(name) || string.Compare(name, ResourceStringLoader.Lookup(23542), true) == 0 || string.Compare(name, ser, true) == 0)
                            continue;
                        // Each module's text is split into entries and each entry into fields;
                        // fields 1 and 2 are rejoined with the field separator and parsed as the
                        // end date. An entry needs at least three fields to be considered.
                        string[] lns = k.InnerText.Split(ResourceStringLoader.Lookup(23524).ToCharArray());
                        int m = lns.GetUpperBound(0);
                        for (int j = 0; j <= m; j++)
                        {
                            string[] parts = lns[j].Split(ResourceStringLoader.Lookup(23506).ToCharArray());
                            if (parts.GetUpperBound(0) > 1)
                            {
                                string sss = parts[1] + ResourceStringLoader.Lookup(23506) + parts[2];
                                DateTime start = DateTime.UtcNow;
                                DateTime end = DateTime.UtcNow;
                                if (ggBasic.parseSSIDate(sss, ref end) && end > start)
                                {
                                    XmlElement licn = doc.CreateElement(ModuleElement);
                                    licn.SetAttribute(NameAttribute, name);
                                    licn.SetAttribute(VersionAttribute, k.Attributes[VersionAttribute].Value);
                                    licn.InnerText = v;
                                    ggLicEl.AppendChild(licn);
                                    ext.Add(name);
                                }
                            }
                        }
                    }
                }
            }
            // Between this block and the next, ser always gets exactly one element: here when not
            // forced, below when forced, because the forced path never filled ext.
            if (!force)
            {
                string versionText = Product.Version;
                if (!ext.Contains(ser))
                {
                    XmlElement licn0 = doc.CreateElement(ModuleElement);
                    licn0.SetAttribute(NameAttribute, ser);
                    licn0.SetAttribute(VersionAttribute, versionText);
                    licn0.InnerText = v;
                    ggLicEl.AppendChild(licn0);
                    ext.Add(ser);
                }
            }
            if (!ext.Contains(ser))
            {
                XmlElement licna = doc.CreateElement(ModuleElement);
                licna.SetAttribute(NameAttribute, ser);
                licna.SetAttribute(VersionAttribute, Product.Version);
                licna.InnerText = v;
                ggLicEl.AppendChild(licna);
            }
            // The lease path returns the indented XML here and never writes files or the
            // clipboard.
            StringWriter stringWriter = new StringWriter();
            writer = new XmlTextWriter(stringWriter);
            writer.Formatting = Formatting.Indented;
            doc.WriteTo(writer);
            writer.Flush();
            writer.Close();
            return stringWriter.ToString();
        }
        string output = "";
        // When a license file exists, the request is written to a side file named from it instead,
        // so the existing license stays untouched; a stale side file is deleted first.
        if (File.Exists(licloc))
        {
            licloc = licloc + ResourceStringLoader.Lookup(17807);
            if (File.Exists(licloc))
                File.Delete(licloc);
        }

        string vv = ggBasic.ggDateToString(check, false);
        // ext is always empty on this path, so any non-empty s adds its module, with licences as
        // the version.
        if (!string.IsNullOrEmpty(s) && !ext.Contains(ser))
        {
            XmlElement licN = doc.CreateElement(ModuleElement);
            licN.SetAttribute(NameAttribute, s);
            licN.SetAttribute(VersionAttribute, licences);
            // One fixed module name gets fixed text instead of a dated end entry.
            licN.InnerText = string.Compare(ser, ResourceStringLoader.Lookup(17896), true) == 0 ? ResourceStringLoader.Lookup(17888) : ResourceStringLoader.Lookup(23530) + vv;
            ggLicEl.AppendChild(licN);
            ext.Add(ser);
        }

        // exclDirs collects folders whose module files are all listed: the running assembly's
        // folder plus matching subfolders of the install locations below.
        HashSet<string> exclDirs = new HashSet<string>();
        string rhpdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        exclDirs.Add(rhpdir);
        List<string> parentDirs = new List<string>();
        parentDirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ResourceStringLoader.Lookup(17466)));
        parentDirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), ResourceStringLoader.Lookup(17466)));
        string taTest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ResourceStringLoader.Lookup(17513), ResourceStringLoader.Lookup(17499));
        parentDirs.Add(taTest);
        if (Directory.Exists(taTest))
            parentDirs.AddRange(Directory.GetDirectories(taTest));

        foreach (var s2 in parentDirs)
        {
            if (Directory.Exists(s2))
            {
                var parent = new DirectoryInfo(s2);
                foreach (var parentDir in parent.GetDirectories())
                {
                    // Only subfolders whose lower-case name starts with a fixed prefix are added.
                    if (parentDir.Name.ToLower().StartsWith(ResourceStringLoader.Lookup(17490)))
                        exclDirs.Add(parentDir.FullName);
                }
            }
        }

        string appdataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ResourceStringLoader.Lookup(17591), ResourceStringLoader.Lookup(17584));
        if (Directory.Exists(appdataDir))
        {
            var parent = new DirectoryInfo(appdataDir);
            // Searches this folder tree recursively. The last four characters of each file name
            // are dropped to get the module name; only names with a fixed prefix or the fixed
            // special name are listed.
            foreach (var file in parent.GetFiles(ResourceStringLoader.Lookup(17645), SearchOption.AllDirectories))
            {
                string k = file.Name.Substring(0, file.Name.Length - 4);
                if (string.Compare(s, k, true) == 0 || ext.Contains(k))
                    continue;
                if (k.StartsWith(ResourceStringLoader.Lookup(18022)) || string.Compare(k, ResourceStringLoader.Lookup(17896), true) == 0)
                {
                    XmlElement licM = doc.CreateElement(ModuleElement);
                    licM.SetAttribute(NameAttribute, k);
                    try
                    {
                        // The file is loaded as an assembly to read its version; if it cannot be
                        // loaded, a fixed fallback version string is used.
                        Assembly a = Assembly.LoadFrom(file.FullName);
                        licM.SetAttribute(VersionAttribute, a.GetName().Version.ToString());
                    }
                    catch (Exception)
                    {
                        licM.SetAttribute(VersionAttribute, ResourceStringLoader.Lookup(18000));
                    }

                    licM.InnerText = string.Compare(k, ResourceStringLoader.Lookup(17896), true) == 0 ? ResourceStringLoader.Lookup(17888) : ResourceStringLoader.Lookup(23530) + vv;
                    ggLicEl.AppendChild(licM);
                    ext.Add(k);
                }
            }
        }

        // Every matching file in these folders is listed, with no name filter, unless it is the
        // requested module or was already added.
        foreach (string directory in exclDirs)
        {
            DirectoryInfo di = new DirectoryInfo(directory);
            if (di == null)
                continue;
            FileInfo[] plugins = di.GetFiles(ResourceStringLoader.Lookup(17645));
            foreach (FileInfo fi in plugins)
            {
                string k = fi.Name.Substring(0, fi.Name.Length - 4);
                if (string.Compare(s, k, true) == 0 || ext.Contains(k))
                    continue;

                XmlElement licM = doc.CreateElement(ModuleElement);
                licM.SetAttribute(NameAttribute, k);
                try
                {
                    Assembly a = Assembly.LoadFrom(fi.FullName);
                    licM.SetAttribute(VersionAttribute, a.GetName().Version.ToString());
                }
                catch (Exception)
                {
                    licM.SetAttribute(VersionAttribute, ResourceStringLoader.Lookup(18000));
                }

                licM.InnerText = string.Compare(k, ResourceStringLoader.Lookup(17896), true) == 0 ? ResourceStringLoader.Lookup(17888) : ResourceStringLoader.Lookup(23530) + vv;
                ggLicEl.AppendChild(licM);
                ext.Add(k);
            }
        }

        // The mere existence of this folder adds one fixed module entry with the fallback version.
        string revitdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ResourceStringLoader.Lookup(18099));
        if (Directory.Exists(revitdir))
        {
            XmlElement lic = doc.CreateElement(ModuleElement);
            lic.SetAttribute(NameAttribute, ResourceStringLoader.Lookup(18159));
            lic.SetAttribute(VersionAttribute, ResourceStringLoader.Lookup(18000));
            lic.InnerText = ResourceStringLoader.Lookup(23530) + vv;
            ggLicEl.AppendChild(lic);
        }

        revitdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ResourceStringLoader.Lookup(18121));
        // If the first folder is missing, a fixed absolute path is tried instead.
        if (!Directory.Exists(revitdir))
            revitdir = ResourceStringLoader.Lookup(16667);
        if (Directory.Exists(revitdir))
        {
            DirectoryInfo arch2017 = new DirectoryInfo(revitdir);
            foreach (FileInfo f in arch2017.GetFiles(ResourceStringLoader.Lookup(16735)))
            {
                // Only files whose name starts with the prefix, ignoring case, are listed here,
                // and ext is not checked for them.
                if (!f.Name.StartsWith(ResourceStringLoader.Lookup(18022), true, System.Globalization.CultureInfo.CurrentCulture))
                    continue;

                XmlElement lic = doc.CreateElement(ModuleElement);
                lic.SetAttribute(NameAttribute, f.Name.Substring(0, f.Name.Length - 4));
                try
                {
                    Assembly a = Assembly.LoadFrom(f.FullName);
                    lic.SetAttribute(VersionAttribute, a.GetName().Version.ToString());
                }
                catch (Exception)
                {
                    lic.SetAttribute(VersionAttribute, ResourceStringLoader.Lookup(18000));
                }

                lic.InnerText = ResourceStringLoader.Lookup(23530) + vv;
                ggLicEl.AppendChild(lic);
            }
        }

        try
        {
            StringWriter rv = new StringWriter();
            writer = new XmlTextWriter(rv);
            writer.Formatting = Formatting.Indented;
            doc.WriteTo(writer);
            // The request text goes to the clipboard before the file is written; a failure in
            // either step returns the exception message instead of XML.
            Clipboard.SetText(output = rv.ToString());
            writer = new XmlTextWriter(licloc, System.Text.Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            doc.WriteTo(writer);
            writer.Flush();
            writer.Close();
            return output;
        }
        catch (Exception e)
        {
            ggBasic.printMessage(ResourceStringLoader.Lookup(16720) + e.StackTrace);
            ggBasic.printMessage(e.Message);
            return e.Message;
        }
    }

    internal static void ReservedHook()
    {
    }

    /// <summary>
    /// Joins two resource strings and the product id into one string and passes it to Process.Start
    /// as the file name.
    /// </summary>
    internal static void StartProcess(string productId)
    {
        Process process = new Process();
        string url = ResourceStringLoader.Lookup(20476);
        url = url + ResourceStringLoader.Lookup(20068) + productId;
        process.StartInfo.FileName = url;
        process.Start();
    }

    internal static bool IsLicenseCheckEnabled()
    {
        return true;
    }

    /// <summary>
    /// Prints the message only when the state is not Valid and a message was produced.
    /// </summary>
    internal static LicenseState GetLicenseState()
    {
        string msg = "";
        LicenseState s = EvaluateLicense(true, "", ref msg);
        if (s != LicenseState.Valid && !string.IsNullOrEmpty(msg))
            ggBasic.printMessage(msg);
        return s;
    }

    internal static LicenseState RefreshLicenseState()
    {
        string msg = "";
        LicenseState s = EvaluateLicense(true, "", ref msg);
        if (s != LicenseState.Valid && !string.IsNullOrEmpty(msg))
            ggBasic.printMessage(msg);
        return s;
    }

    internal static LicenseState QueryLicenseState()
    {
        string msg = "";
        return ValidateLicense(ref msg);
    }

    /// <summary>
    /// Adds a retry under an alternate module name to the normal check. Pending counts as Valid
    /// with no message. Otherwise the cache is cleared and the check runs again; success there
    /// stores Pending and returns Valid.
    /// </summary>
    internal static LicenseState ValidateLicense(ref string msg)
    {
        LicenseState s = EvaluateLicense(true, "", ref msg);
        if (s == LicenseState.Valid)
            return s;
        if (s == LicenseState.Pending)
        {
            msg = "";
            return LicenseState.Valid;
        }
        msg = "";
        // Moving NextCheck into the past makes the retry verify again instead of returning the
        // cached failure.
        NextCheck = DateTime.UtcNow.AddMinutes(-1);
        DateTime previousQuery = lastServerQuery;
        // For the retry, the alternate query time replaces lastServerQuery, so the retry has its
        // own one-minute throttle. The original time is restored afterwards, and the retry time is
        // recorded in lastAlternateQuery.
        lastServerQuery = lastAlternateQuery;
        if (EvaluateLicense(true, ResourceStringLoader.Lookup(19071), ref msg) == LicenseState.Valid)
        {
            // Storing Pending here means later calls made before NextCheck return Pending from the
            // cache, and this method turns that into Valid again.
            licenseState = LicenseState.Pending;
            s = LicenseState.Valid;
        }
        lastServerQuery = previousQuery;
        lastAlternateQuery = DateTime.UtcNow;
        return s;
    }

    internal static LicenseState ReadLicenseState(ref string msg)
    {
        return EvaluateLicense(true, "", ref msg);
    }

    static LicenseState EvaluateLicense(bool checkGlobal, string alternateName, ref string msg)
    {
        return CheckLicense(checkGlobal, alternateName, ref msg);
    }

    /// <summary>
    /// Returns the cached state while NextCheck is ahead. Otherwise it verifies the local license
    /// and, if that fails, may request a lease from the service through the global license file.
    /// The result is returned but not cached, except on the Failed path, which clears the cache so
    /// the next call checks again.
    /// </summary>
    static LicenseState CheckLicense(bool checkGlobal, string alternateName, ref string msg)
    {
        if (licenseState == LicenseState.Initial)
            return licenseState;
        bool b5 = NextCheck > DateTime.UtcNow;
        if (b5)
            return licenseState;
        // Cleared before each verification, so a warning only follows an expiry found in this
        // call.
        warnOnFailure = false;
        LicenseState s = VerifyLicense("", alternateName, ref msg);
        if (s == LicenseState.Valid)
            return s;

        try
        {
            // A service request is made at most once per minute, and only when a global license
            // file exists and checkGlobal is set.
            DateTime limitTime = lastServerQuery.AddMinutes(1);
            if (File.Exists(globalLicenseFile) && checkGlobal && limitTime < DateTime.UtcNow)
            {
                lastServerQuery = DateTime.UtcNow;
                StreamReader sw = new StreamReader(globalLicenseFile, System.Text.Encoding.UTF8);
                string data = sw.ReadToEnd();
                sw.Close();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(data);
                // The global file may supply the address passed to the service and the display
                // name; the name defaults to the address, which defaults to a fixed value.
                XmlNodeList nodeList = doc.GetElementsByTagName(ResourceStringLoader.Lookup(19039));
                string address = ResourceStringLoader.Lookup(19023);
                if (nodeList.Count > 0)
                    address = nodeList[0].InnerText;

                string licencingName = address;
                nodeList = doc.GetElementsByTagName(ResourceStringLoader.Lookup(19011));
                if (nodeList.Count > 0)
                    licencingName = nodeList[0].InnerText;

                // This ServicePointManager setting applies to later HTTP requests in the whole
                // process, not only this client.
                ServicePointManager.Expect100Continue = false;
                try
                {
                    EndpointAddress endPointAddress = new EndpointAddress(ResourceStringLoader.Lookup(19134));
                    BasicHttpBinding binding = new BasicHttpBinding();
                    binding.UseDefaultWebProxy = true;
                    using (ServiceGGServerClient client = new ServiceGGServerClient(binding, endPointAddress))
                    {
                        if (client != null && lastServerQuery.AddMinutes(1) > DateTime.UtcNow)
                        {
                            ggBasic.printMessage(ResourceStringLoader.Lookup(19090) + licencingName + ResourceStringLoader.Lookup(19076));
                            // Lease length in minutes; 25 unless the global file gives a value. A
                            // value that is not a number throws and is swallowed by the outer
                            // catch below.
                            int timeoutval = 25;
                            nodeList = doc.GetElementsByTagName(ResourceStringLoader.Lookup(19165));
                            if (nodeList.Count > 0)
                                timeoutval = int.Parse(nodeList[0].InnerText);

                            string the3 = BuildLicenseRequest(alternateName, "", timeoutval);
                            try
                            {
                                // Sends the request XML with the address, product id and user
                                // name; the reply is either a license document or an error text.
                                string the4 = client.LicenseRequest(address, the3, Product.id, Environment.UserName);
                                try
                                {
                                    // Close can throw on a faulted channel, so Abort is the
                                    // fallback.
                                    client.Close();
                                }
                                catch (Exception)
                                {
                                    client.Abort();
                                }
                                // A reply with the expected prefix replaces the license file;
                                // write errors are ignored because the reply is verified directly
                                // from memory.
                                if (the4.StartsWith(ResourceStringLoader.Lookup(19156)))
                                {
                                    try
                                    {
                                        File.Delete(licenseFile);
                                        StreamWriter lw = new StreamWriter(licenseFile, false, System.Text.Encoding.UTF8);
                                        lw.Write(the4);
                                        lw.Flush();
                                        lw.Close();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    s = VerifyLicense(the4, alternateName, ref msg);
                                    if (s == LicenseState.Valid)
                                        ggBasic.printMessage(ResourceStringLoader.Lookup(19154) + timeoutval.ToString() + ResourceStringLoader.Lookup(29977));
                                    else
                                    {
                                        if (string.IsNullOrEmpty(msg))
                                            msg = ResourceStringLoader.Lookup(30048);
                                    }
                                }
                                else
                                {
                                    ggBasic.printMessage(the4 + ResourceStringLoader.Lookup(30114));
                                    // An error reply containing a fixed marker, compared in upper
                                    // case, becomes Denied and is passed back as msg; other errors
                                    // leave the earlier state.
                                    if (the4.ToUpper().Contains(ResourceStringLoader.Lookup(30091)))
                                    {
                                        s = LicenseState.Denied;
                                        msg = the4;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                client.Abort();
                            }
                        }
                        else
                            ggBasic.printMessage(ResourceStringLoader.Lookup(30205));
                    }
                }
                catch (Exception)
                { }
            }
            else
            {
                // This path runs when the service was not tried; a Failed result also clears the
                // cache so the next call checks again.
                if (warnOnFailure)
                {
                    string caption = ResourceStringLoader.Lookup(30233);
                    MessageBox.Show(msg, caption, MessageBoxButtons.OK);
                }
                if (s == LicenseState.Failed)
                    ClearLicenseState();
            }
        }
        catch (Exception e)
        {
            // Exceptions while reading the global file are reported through msg; s keeps the
            // earlier verification result.
            msg = e.ToString() + ResourceStringLoader.Lookup(30215) + e.Message + ResourceStringLoader.Lookup(30329);
        }
        return s;
    }

    /// <summary>
    /// Verifies license XML from data or, when data is empty, from the license file. Checks in
    /// order: signature, a recorded adapter address matching this machine, a module named for the
    /// product, an optional build-date limit, then the expiry. Valid results set licenseState and
    /// NextCheck; any exception gives Missing.
    /// </summary>
    static LicenseState VerifyLicense(string data, string the5, ref string s1)
    {
        try
        {
            string prod = string.IsNullOrEmpty(the5) ? Product.id : the5;
            DateTime now = DateTime.UtcNow;
            string msgFull = ResourceStringLoader.Lookup(30337) + MessageText.SupportNote + ResourceStringLoader.Lookup(28959);
            // Only a cached Valid state short-circuits; Pending or Failed still re-verify.
            if (licenseState == LicenseState.Valid && now < NextCheck)
                return LicenseState.Valid;

            string ld = data;
            if (string.IsNullOrEmpty(data) && File.Exists(licenseFile))
            {
                DateTime created = Directory.GetCreationTime(dataFolder);
                // A data folder whose creation time lies in the future fails the local file.
                // ResetLicense sets that time 99 days ahead; data passed in directly, as from the
                // service, skips this check.
                if (created.ToUniversalTime() > now)
                {
                    s1 = s1 + ResourceStringLoader.Lookup(28948) + msgFull;
                    return LicenseState.Failed;
                }
                StreamReader streamReader = new StreamReader(licenseFile, System.Text.Encoding.UTF8);
                ld = streamReader.ReadToEnd();
                streamReader.Close();
            }
            if (string.IsNullOrEmpty(ld))
            {
                s1 = s1 + msgFull;
                return LicenseState.Missing;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ld);
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
            RSA.FromXmlString(publicKeyXml);

            SignedXml verifyXml = new SignedXml(doc);
            XmlNode xmlNode;
            try
            {
                // The signature element is looked up by name and namespace; if it is missing or
                // not an element, the license counts as Invalid.
                xmlNode = doc.GetElementsByTagName(ResourceStringLoader.Lookup(29044), ResourceStringLoader.Lookup(29034))[0];
                verifyXml.LoadXml((XmlElement)xmlNode);
            }
            catch
            {
                s1 = ResourceStringLoader.Lookup(28999);
                s1 = s1 + ResourceStringLoader.Lookup(28959) + msgFull;
                return LicenseState.Invalid;
            }
            // A bad signature and the later failures are all reported as Unreachable.
            if (!verifyXml.CheckSignature(RSA))
            {
                s1 = s1 + ResourceStringLoader.Lookup(32171);
                return LicenseState.Unreachable;
            }

            DateTime time11 = DateTime.UtcNow;
            XmlNodeList nodes = doc.GetElementsByTagName(MachineIdElement);
            if (nodes == null)
            {
                s1 = s1 + ResourceStringLoader.Lookup(32171);
                return LicenseState.Unreachable;
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                // Each recorded address is stored in machineId before the comparison, so the field
                // holds the last one tried afterwards.
                machineId = nodes[i].InnerText;
                if (MatchesStoredMachineId())
                {
                    // Only the first matching address is used; from here every path returns.
                    nodes = doc.GetElementsByTagName(ModuleElement);
                    if (nodes != null)
                    {
                        for (int j = 0; j < nodes.Count; j++)
                        {
                            XmlNode n = nodes[j];
                            // Warning threshold in days. With 100, any daysLeft below 8 shows the
                            // message box, because daysLeft can then never equal 100.
                            int days = 100;
                            if (string.Compare(n.Attributes[NameAttribute].Value, prod, true) != 0)
                                continue;

                            // An optional attribute holds a date; a license whose date is earlier
                            // than this build's timestamp is rejected. The fallback date is five
                            // days from local now.
                            XmlAttribute qe = n.Attributes[ResourceStringLoader.Lookup(28700)];
                            if (qe != null)
                            {
                                DateTime time32 = DateTime.Now.AddDays(5);
                                ggBasic.parseSSIDate(qe.Value, ref time32);
                                DateTime time31 = Timestamp.BuildAt;
                                if (time32 < time31)
                                {
                                    s1 = ResourceStringLoader.Lookup(28926);
                                    return LicenseState.Failed;
                                }
                            }
                            string probe = n.InnerText;
                            // Text equal to a fixed value counts as an open license and is
                            // rechecked after one day.
                            if (string.Compare(probe, ResourceStringLoader.Lookup(29450), true) == 0)
                            {
                                licenseState = LicenseState.Valid;
                                NextCheck = now.AddDays(1);
                                return LicenseState.Valid;
                            }
                            string[] parts = probe.Split(ResourceStringLoader.Lookup(29531).ToCharArray());
                            string[] date = parts[0].Split(ResourceStringLoader.Lookup(29628).ToCharArray());
                            ggBasic.parseSSIDate(date[1], ref time11);
                            TimeSpan icm = time11 - now;
                            // TimeSpan.Days truncates toward zero, then one is added. An end 2.5
                            // days ahead gives 3; 1.5 days past gives -1 + 1 = 0, which still
                            // passes; 2.5 days past gives -1, which fails.
                            int daysLeft = icm.Days + 1;
                            if (daysLeft >= 0)
                            {
                                // A third field gives an end time of day, read from its first four
                                // characters as hours and minutes. After that time the state is
                                // cleared; before it, the next check is set one minute past the
                                // end.
                                if (date.GetUpperBound(0) > 1)
                                {
                                    string endt = date[2];
                                    time11 = new DateTime(time11.Year, time11.Month, time11.Day, int.Parse(endt.Substring(0, 2)), int.Parse(endt.Substring(2, 2)), 0);
                                    if (now > time11)
                                    {
                                        ClearLicenseState();
                                        return LicenseState.Failed;
                                    }
                                    NextCheck = time11.AddMinutes(1);
                                    licenseState = LicenseState.Valid;
                                    return LicenseState.Valid;
                                }
                                // Licenses with under eight days left warn the user but stay
                                // valid.
                                if (daysLeft < 8 && days >= daysLeft)
                                {
                                    string totalLittle = Product.id + ResourceStringLoader.Lookup(29575) + daysLeft.ToString();
                                    if (daysLeft == days)
                                        ggBasic.printMessage(totalLittle);
                                    else
                                        MessageBox.Show(totalLittle, ResourceStringLoader.Lookup(29235), MessageBoxButtons.OK);
                                }
                                // Dated licenses are re-verified every 25 minutes.
                                NextCheck = DateTime.UtcNow.AddMinutes(25);
                                licenseState = LicenseState.Valid;
                                return LicenseState.Valid;
                            }
                            s1 = s1 + Product.id + ResourceStringLoader.Lookup(29265);
                            if (days < daysLeft)
                                warnOnFailure = true;
                            return LicenseState.Failed;
                        }
                        // Reached when the machine matches but no module has the requested name;
                        // the message uses the5, which may be empty.
                        s1 = s1 + the5 + ResourceStringLoader.Lookup(29331);
                        return LicenseState.Unreachable;
                    }
                }
            }

            // No recorded address matched any adapter on this machine.
            ggBasic.printMessage(ResourceStringLoader.Lookup(29417) + MessageText.SupportNote + ResourceStringLoader.Lookup(32082));
            return LicenseState.Unreachable;
        }
        catch (Exception)
        {
            return LicenseState.Missing;
        }
    }

    /// <summary>
    /// Deletes the license file and moves the data folder's creation time 99 days ahead.
    /// VerifyLicense then fails any license read from the file until that time passes; only
    /// licenses passed in directly are still accepted.
    /// </summary>
    internal static bool ResetLicense()
    {
        bool found = File.Exists(licenseFile);
        if (found)
            File.Delete(licenseFile);
        Directory.SetCreationTime(dataFolder, DateTime.Now.AddDays(99));
        ggBasic.printMessage(ResourceStringLoader.Lookup(31916) + machineId);
        return true;
    }

    /// <summary>
    /// Marks the state as Failed and moves NextCheck into the past, so the next check verifies
    /// again instead of using the cache.
    /// </summary>
    internal static bool ClearLicenseState()
    {
        licenseState = LicenseState.Failed;
        NextCheck = DateTime.UtcNow.AddMinutes(-1);
        return true;
    }

    /// <summary>
    /// Copies a user-chosen license into the data folder and checks it. Returns true only when the
    /// check gives Valid.
    /// </summary>
    internal static bool ImportLicenseFile()
    {
        Rhino.UI.OpenFileDialog openDialog = new Rhino.UI.OpenFileDialog();
        Rhino.UI.OpenFileDialog openFile = openDialog;
        string filt = ResourceStringLoader.Lookup(32698);
        openFile.Filter = filt;
        bool b = openDialog.ShowOpenDialog();
        if (!b)
            return false;

        string v = ResourceStringLoader.Lookup(30907) + dataFolder + ResourceStringLoader.Lookup(30964);
        string messageFailu = v;

        // Picking the license file itself moves it aside first, so the backup and rewrite below
        // cannot remove the only copy.
        if (string.Compare(openDialog.FileName, licenseFile, true) == 0)
        {
            if (File.Exists(licenseFile + ResourceStringLoader.Lookup(31534)))
                File.Delete(licenseFile + ResourceStringLoader.Lookup(31534));
            File.Move(openDialog.FileName, licenseFile + ResourceStringLoader.Lookup(31534));
            openDialog.FileName = licenseFile + ResourceStringLoader.Lookup(31534);
        }

        if (!Directory.Exists(dataFolder))
        {
            Directory.CreateDirectory(dataFolder);
            if (!Directory.Exists(dataFolder))
            {
                MessageBox.Show(messageFailu, ResourceStringLoader.Lookup(31507), MessageBoxButtons.OK);
                return false;
            }
        }
        // The current license is backed up under another name; if it is still in place after the
        // move, the import stops.
        if (File.Exists(licenseFile))
        {
            if (File.Exists(licenseFile + ResourceStringLoader.Lookup(31612)))
                File.Delete(licenseFile + ResourceStringLoader.Lookup(31612));
            File.Move(licenseFile, licenseFile + ResourceStringLoader.Lookup(31612));
            if (File.Exists(licenseFile))
                return false;
        }
        StreamReader sr = new StreamReader(openDialog.FileName, System.Text.Encoding.UTF8);
        string contents = sr.ReadToEnd();
        sr.Close();
        // Lines are split on the separator characters. The first two lines are skipped, then any
        // leading lines that start with a marker or are empty. The remaining non-empty lines are
        // appended to a fixed prefix string to form the XML.
        string[] lines = contents.Split(ResourceStringLoader.Lookup(31591).ToCharArray());
        string output = ResourceStringLoader.Lookup(26036);
        int jp = 2;
        int jp2 = lines.GetUpperBound(0) + 1;
        while (jp < jp2 && (lines[jp].Trim().StartsWith(ResourceStringLoader.Lookup(27759)) || lines[jp] == ""))
            jp++;
        while (jp < jp2)
        {
            if (lines[jp] != "")
                output = output + lines[jp] + ResourceStringLoader.Lookup(31591);
            jp++;
        }

        try
        {
            XmlDocument doc22 = new XmlDocument();
            doc22.LoadXml(output);
            XmlTextWriter writer;
            XmlNodeList isGlob = doc22.GetElementsByTagName(ResourceStringLoader.Lookup(28226));
            // A document containing the marker element is saved as the global license file, any
            // other as the local license file.
            string f = isGlob == null || isGlob.Count == 0 ? licenseFile : globalLicenseFile;

            writer = new XmlTextWriter(f, System.Text.Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            doc22.WriteTo(writer);
            writer.Flush();
            writer.Close();
            // The import counts only if the check returns Valid; the check writes its message into
            // contents.
            if (File.Exists(f) && CheckLicense(true, Product.id, ref contents) == LicenseState.Valid)
            {
                MessageBox.Show(ResourceStringLoader.Lookup(28296), ResourceStringLoader.Lookup(28377));
                return true;
            }
        }
        catch (Exception)
        {
            // On a parse or write error, the text is put on the clipboard (a fixed text if it was
            // empty) and an error box is shown.
            if (contents == "")
                contents = ResourceStringLoader.Lookup(28355);
            Clipboard.SetText(contents);
            MessageBox.Show(ResourceStringLoader.Lookup(26916), ResourceStringLoader.Lookup(31507), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }
        MessageBox.Show(ResourceStringLoader.Lookup(27038), ResourceStringLoader.Lookup(31507));
        return false;
    }

    /// <summary>
    /// Only Valid means licensed. Pending is the stored form of a successful alternate-name retry,
    /// and Initial makes CheckLicense return without checking.
    /// </summary>
    internal enum LicenseState : int
    {
        Failed = 0,
        Valid = 1,
        Pending = 2,
        Unreachable = 3,
        Missing = 4,
        Invalid = 5,
        Initial = 6,
        Denied = 7
    }
}
