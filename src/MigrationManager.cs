/*
 * Finds and removes a legacy Silverlight out-of-browser installation on this machine. It locates
 * the launcher executable, takes the newest app folder whose name ends with the install domain and
 * reads the origin URI from its metadata file, and picks the isolated-storage folder whose id.dat
 * contains the domain to read registration settings and invoice lists. Each public query catches
 * its exceptions and returns null or false, so a read failure looks the same as a missing
 * installation. UninstallSlApplication combines the launcher and origin lookups, then runs the
 * origin lookup again to confirm removal.
 */
using System;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace MelneLia
{
    public class MigrationManager
    {
        /// <summary>
        /// Only the production domain is ever assigned.
        /// </summary>
        private const string testInstallDomain = "testregister.vendor.example";
        private const string productionInstallDomain = "register.vendor.example";

        /// <summary>
        /// Used as a folder-name suffix in GetClientInstallationOrigin and as a "://" substring in
        /// getStoragePath, so both lookups depend on this one host name.
        /// </summary>
        private string _installDomain = productionInstallDomain;

        public MigrationManager()
        {
            _installDomain = productionInstallDomain;
        }

        public bool IsSilverlightAllavikRunning()
        {
            // Matching is by process name only, so any running launcher process counts, whichever
            // app it hosts.
            return Process.GetProcessesByName("sllauncher").Any();
        }

        public string GetSlLauncherExecutable()
        {
            string path = null;

            // On 64-bit systems the x86 Program Files folder is tried first; if the file is not
            // there, control falls through to the general check below.
            if (Environment.Is64BitOperatingSystem)
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft Silverlight\sllauncher.exe");
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // Stripping " (x86)" maps a redirected x86 folder to the plain Program Files folder;
            // the null guard keeps Path.Combine from receiving null.
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)?.Replace(" (x86)", "") ?? "", @"Microsoft Silverlight\sllauncher.exe");
            if (File.Exists(path))
            {
                return path;
            }

            return null;
        }

        public string GetClientInstallationOrigin()
        {
            try
            {
                // When several app folders end with the domain, the one with the latest creation
                // time is used.
                var appFolder = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Silverlight\OutOfBrowser"), "*." + _installDomain)
                    .Select(f => new DirectoryInfo(f))
                    .OrderByDescending(f => f.CreationTime)
                    .FirstOrDefault();

                if (appFolder == null)
                {
                    return null;
                }

                // The metadata file is read as UTF-16; Multiline lets ^ and $ match at each line,
                // but $ matches only before \n, so a CRLF file leaves a trailing \r in the lazy
                // capture, which Trim removes below.
                var match = Regex.Match(File.ReadAllText(Path.Combine(appFolder.FullName, "metadata"), Encoding.Unicode), "^OriginalSourceUri=(.+?)$", RegexOptions.Multiline);
                if (!match.Success || !match.Groups[1].Success)
                {
                    return null;
                }

                return match.Groups[1].Value.Trim();
            }
            catch { }

            return null;
        }

        public Registration GetClientRegistration()
        {
            try
            {
                var storagePath = getStoragePath();

                // The key is cut from the __LocalSettings XML text by regex, and the Value pattern
                // allows attributes on that element. With no match, Groups[1].Value is an empty
                // string, so an empty key can be returned instead of an exception.
                var registrationKey = Regex.Match(File.ReadAllText(Path.Combine(storagePath, "__LocalSettings"), Encoding.UTF8), "<Key>RegistrationKey</Key><Value.+?>(.+?)</Value>", RegexOptions.Multiline).Groups[1].Value.Trim();

                // Json.NET reads JSON integers as long, hence the int casts on the dynamic values;
                // a missing Company, Location or Terminal object throws and the method returns
                // null.
                dynamic settings = JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(Path.Combine(storagePath, "Inc.Blagajna.Web.Client.Library.Settings.json"), Encoding.UTF8), new ExpandoObjectConverter());

                return new Registration
                {
                    RegistrationKey = registrationKey,
                    CompanyID = (int)settings.Company.ID,
                    LocationID = (int)settings.Location.ID,
                    TerminalID = (int)settings.Terminal.ID
                };
            }
            catch { }

            return null;
        }

        private string getStoragePath()
        {
            string storagePath = null;

            // "Low" is appended by string concatenation, not as a path segment, giving the sibling
            // LocalLow folder. Every __LocalSettings file in the tree is found, newest write
            // first.
            var directories = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low", @"Microsoft\Silverlight\is"), "__LocalSettings", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f))
                .OrderByDescending(fi => fi.LastWriteTime)
                .Select(fi => fi.Directory);

            foreach (var directory in directories)
            {
                // id.dat is in the parent of the folder that holds __LocalSettings; it is
                // lowercased, and the domain constant is already lowercase, so case does not
                // matter. The first match wins.
                if (File.ReadAllText(Path.Combine(directory.Parent.FullName, "id.dat")).ToLower().Contains("://" + _installDomain))
                {
                    storagePath = directory.FullName;
                    break;
                }
            }

            if (storagePath == null)
            {
                // Public callers catch this and report null or false.
                throw new ApplicationException("Isolated storage path not found");
            }

            return storagePath;
        }

        public bool HasUnsyncedInvoices()
        {
            try
            {
                var dirtyList = JsonConvert.DeserializeObject(File.ReadAllText(Path.Combine(getStoragePath(), "Inc.Blagajna.Web.Client.Library.DirtyList.json"), Encoding.UTF8)) as JArray;
                // A missing file (caught below), content that is not an array, or an empty array
                // all count as no unsynced invoices.
                return dirtyList != null && dirtyList.Count != 0;
            }
            catch { }

            return false;
        }

        public bool IsTerminalNotClosed()
        {
            try
            {
                var storagePath = getStoragePath();
                var invoicesFile = Path.Combine(storagePath, "Inc.Blagajna.Web.Client.Library.Invoices.json");

                if (!File.Exists(invoicesFile))
                {
                    return false;
                }

                var invoices = JsonConvert.DeserializeObject(File.ReadAllText(invoicesFile, Encoding.UTF8)) as JArray;
                // Any remaining entry in the invoices array is reported as the terminal not being
                // closed.
                return invoices != null && invoices.Count != 0;
            }
            catch { }

            return false;
        }

        public bool UninstallSlApplication()
        {
            try
            {
                var origin = GetClientInstallationOrigin();
                var launcher = GetSlLauncherExecutable();

                if (origin == null || launcher == null)
                {
                    // Thrown inside the try, so it reaches the catch and the method returns false.
                    throw new ApplicationException("Application not installed");
                }

                using (var process = new Process())
                {
                    // Double quotes are removed from the origin so it cannot end the quoted
                    // /origin: argument early.
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = launcher,
                        Arguments = "/uninstall /origin:\"" + origin.Replace("\"", "") + "\""
                    };
                    process.Start();

                    // All three must hold: exit within 5 seconds, exit code 0, and no app folder
                    // found afterwards. If the process is still running at the timeout, && stops
                    // before ExitCode is read.
                    return process.WaitForExit(5000) && process.ExitCode == 0 && GetClientInstallationOrigin() == null;
                }
            }
            catch { }

            return false;
        }
    }
}
