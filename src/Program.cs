/*
 * Runs one task per process. A command-line keyword selects a migration task; with no keyword, the
 * process runs a single print job. Tasks exchange data through files in the app's local cache
 * folder. The print path reads and deletes the job file, prints, and writes a result file.
 * Migration tasks write their result there, or to the working directory when the cache folder
 * cannot be obtained. Before printing, the printer name is resolved and the file header is checked
 * to choose between rendering a PDF through a viewer control and sending the bytes raw to the
 * printer.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf.Import;
using Windows.Storage;

namespace MelneLia
{
    class Program
    {
        private static readonly string _documentPrefix = "Allavik.hr - ";
        private static readonly string _defaultDocumentName = "ispis";

        public static readonly string ResultFile = "print-task.result";
        public static readonly string MigrationResultFile = "migration-task.result";
        public static readonly string JobFile = "print-task.job";
        
        /// <summary>
        /// Each entry path sets this before any result is written; GetPrintTask and both result
        /// writers read its Path.
        /// </summary>
        private static StorageFolder _storageFolder = null;
     

        /// <summary>
        /// WPF controls, including the viewer and PrintDialog used in printPdf, require a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Keywords may appear anywhere in args, and the first match in this order wins;
            // anything else goes to the print job.
            if (args.Contains("migration-check"))
            {
                runMigrationCheck();
                return;
            }
            else if (args.Contains("migration-possiblecheck"))
            {
                runMigrationPossibleCheck();
                return;
            }
            else if (args.Contains("migration-uninstallsl"))
            {
                runMigrationUninstallSl();
                return;
            }
            else
            {
                runUwpIntegration();
            }
        }

        private static void runMigrationUninstallSl()
        {
            try
            {
                // If the app data folder cannot be obtained the exception is swallowed, and
                // _storageFolder stays null, so WriteMigrationTaskResult writes to a relative
                // path.
                try { _storageFolder = ApplicationData.Current.LocalCacheFolder; } catch { }

                var migrationManager = new MigrationManager();

                // No output lines are given here, so only the status line is written.
                WriteMigrationTaskResult(migrationManager.UninstallSlApplication(), null);
            }
            catch (Exception ex)
            {
                WriteMigrationTaskResult(false, ex.Message);
            }
        }

        private static void runMigrationCheck()
        {
            try
            {
                try { _storageFolder = ApplicationData.Current.LocalCacheFolder; } catch { }
                var output = new List<string>();
                var migrationManager = new MigrationManager();

                // A running launcher stops the check; the message becomes an output line of a "0"
                // result.
                if (migrationManager.IsSilverlightAllavikRunning()) throw new ApplicationException("Molimo ugasite stari ALLAVIK.HR program prije nastavka postupka nadogradnje.");

                var slLaunch = migrationManager.GetSlLauncherExecutable();
                var installOrigin = migrationManager.GetClientInstallationOrigin();
                var registration = migrationManager.GetClientRegistration();

                // All lookups must succeed, and the empty key that the regex gives when it finds
                // nothing also counts as no valid installation.
                if (slLaunch == null || installOrigin == null || registration == null || string.IsNullOrEmpty(registration.RegistrationKey))
                    throw new ApplicationException("Nadogradnja nije moguća. Valjana instalacija stare aplikacije nije pronađena.");

                // The serialized Registration becomes the data after "|"; unset properties such as
                // Error and Warning are included with default or null values.
                var json = JsonConvert.SerializeObject(registration);

                // These warnings are informational only; the status stays 1 when they are added.
                if (migrationManager.HasUnsyncedInvoices())
                    output.Add("Blagajna na staroj aplikaciji ima nesinkronizirane račune." + Environment.NewLine + "VAŽNO: nesinkronizirani računi NEĆE biti preneseni na ovu aplikaciju!");

                if (migrationManager.IsTerminalNotClosed())
                    output.Add("Zatvaranje blagajne na staroj aplikaciji nije obavljeno.");

                WriteMigrationTaskResult(true, json, output.ToArray());
            }
            catch (Exception ex)
            {
                // The message goes into the output lines, so the file holds "0" on one line and
                // the message on the next.
                WriteMigrationTaskResult(false, null, ex.Message);
            }
        }

        private static void runMigrationPossibleCheck()
        {
            try
            {
                try { _storageFolder = ApplicationData.Current.LocalCacheFolder; } catch { }
                var migrationManager = new MigrationManager();

                // Only the origin lookup decides this status; launcher or registration problems do
                // not affect it.
                WriteMigrationTaskResult(migrationManager.GetClientInstallationOrigin() != null, null);
            }
            catch (Exception ex)
            {
                WriteMigrationTaskResult(false, ex.Message);
            }
        }

        private static void runUwpIntegration()
        {
            // Unlike the migration paths, this is outside the try, so if the cache folder is
            // unavailable the process ends without writing a result file.
            _storageFolder = ApplicationData.Current.LocalCacheFolder;

            try
            {
                var options = GetPrintTask();

                // Forcing this means Run's finally block deletes the printed file whatever the job
                // file said.
                options.DeleteFile = true;

                // Relative names are resolved against the cache folder, where the job file also
                // lives.
                if (!Path.IsPathRooted(options.Filename))
                {
                    options.Filename = Path.Combine(_storageFolder.Path, options.Filename);
                }

                Run(options);
                WritePrintTaskResult();
            }
            catch (Exception ex)
            {
                WritePrintTaskResult(ex);
            }
        }

        /// <summary>
        /// Writes the status "1" or "0", then "|" and the data if there is any, then each output
        /// string on its own line. For example, true, the registration JSON and one warning give
        /// "1|{...}" followed by the warning line. Trim removes whitespace around the whole text.
        /// </summary>
        private static void WriteMigrationTaskResult(bool status, string data, params string[] output)
        {
            var file = _storageFolder != null ? Path.Combine(_storageFolder.Path, MigrationResultFile) : MigrationResultFile;
            var data_out = status ? "1" : "0";
            if (!string.IsNullOrEmpty(data))
            {
                data_out = $"{data_out}|{data}";
            }
            if (output.Length != 0)
            {
                data_out = $"{data_out}{Environment.NewLine}{string.Join(Environment.NewLine, output)}";
            }
            File.WriteAllText(file, data_out.Trim());
        }

        private static void WritePrintTaskResult(Exception ex = null)
        {
            var file = Path.Combine(_storageFolder.Path, ResultFile);
            // Success is written as "0" alone; failure is "1" followed by a line with the
            // exception message.
            var data = ex == null ? "0" : "1" + Environment.NewLine + ex.Message;

            File.WriteAllText(file, data);
        }

        private static PrintOptions GetPrintTask()
        {
            PrintOptions options = null;
            var file = Path.Combine(_storageFolder.Path, JobFile);
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                var serializer = new DataContractSerializer(typeof(PrintOptions));
                options = (PrintOptions)serializer.ReadObject(stream);
            }

            // The job file is deleted only after a successful read; if deserialization throws, the
            // file stays and the error goes to the result file.
            File.Delete(file);
            return options;
        }

        private static void Run(PrintOptions options)
        {
            // This check runs before the try/finally, so a missing file is reported without
            // attempting the delete.
            if (!File.Exists(options.Filename))
            {
                throw new ApplicationException("Supplied file doesn't exist.");
            }

            try
            {
                bool isPdf = checkPdf(options.Filename);

                // Produces, e.g., "Allavik.hr - ispis" when no name was given.
                options.DocumentName = _documentPrefix + (string.IsNullOrEmpty(options.DocumentName) ? _defaultDocumentName : options.DocumentName);

                if (!string.IsNullOrEmpty(options.PrinterName))
                {
                    // The supplied name is matched case-insensitively and replaced by the
                    // installed spelling; SingleOrDefault throws if more than one installed name
                    // matches.
                    options.PrinterName = PrinterSettings.InstalledPrinters.OfType<string>().SingleOrDefault(x => x.Equals(options.PrinterName, StringComparison.InvariantCultureIgnoreCase));

                    if (options.PrinterName == null)
                    {
                        throw new ApplicationException("Selected printer not found.");
                    }
                }
                else
                {
                    // Resolving the default queue by name gives both print paths a concrete
                    // printer name.
                    options.PrinterName = System.Printing.LocalPrintServer.GetDefaultPrintQueue().Name;
                }

                Console.WriteLine($"Printing {(isPdf ? "PDF" : "binary")} document \"{options.DocumentName}\" from file \"{options.Filename}\" on printer \"{options.PrinterName}\" {(options.DeleteFile ? "with delete" : "")}");

                if (isPdf)
                {
                    printPdf(options);
                }
                else
                {
                    printPos(options);
                }
            }
            finally
            {
                // Runs whether printing succeeded or failed, once the file is known to exist.
                if (options.DeleteFile)
                {
                    try { File.Delete(options.Filename); } catch { }
                }
            }
        }

        /// <summary>
        /// A file counts as PDF only if its first four bytes are "%PDF"; a shorter file leaves zero
        /// bytes in the buffer and fails the comparison.
        /// </summary>
        private static bool checkPdf(string filename)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                var header = new byte[4];
                fs.Read(header, 0, header.Length);
                return Encoding.ASCII.GetString(header).Equals("%PDF", StringComparison.Ordinal);

            }
        }

        private static void printPos(PrintOptions options)
        {
            // The bytes are sent unchanged, so the printer itself must understand the file's
            // format.
            RawPrint.IPrinter p = new RawPrint.Printer();
            p.PrintRawFile(options.PrinterName, options.Filename, options.DocumentName, false);
        }

        private static void printPdf(PrintOptions options)
        {

            using (FileStream fs = new FileStream(options.Filename, FileMode.Open, FileAccess.Read))
            {

                // OnDemand reading loads document content as it is needed from the open stream, so
                // printing stays inside this using block.
                var importSettings = new PdfImportSettings { ReadingMode = Telerik.Windows.Documents.Fixed.FormatProviders.ReadingMode.OnDemand };
                var provider = new PdfFormatProvider { ImportSettings = importSettings };
                var fixedDocument = provider.Import(fs);

                RadPdfViewer viewer = new RadPdfViewer();
                viewer.Document = fixedDocument;


                var printDialog = new System.Windows.Controls.PrintDialog();

                // A UNC name such as \\server\queue is split into server and queue, because a
                // remote queue has to be opened through a PrintServer for that server.
                if (options.PrinterName.StartsWith(@"\\"))
                {
                    //PrintQueue requires network printer name to be like this: \\printserver\printername
                    //Determine printserver name and printer name
                    var arr = options.PrinterName.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    var printserver = arr[0];
                    var printername = arr[1];

                    printDialog.PrintQueue = new System.Printing.PrintServer(@"\\" + printserver, System.Printing.PrintSystemDesiredAccess.None).GetPrintQueue(printername);
                }
                else
                {
                    printDialog.PrintQueue = new System.Printing.LocalPrintServer(System.Printing.PrintSystemDesiredAccess.None).GetPrintQueue(options.PrinterName);
                }

                // With UseDefaultPrinter false, the viewer prints to the queue set on the dialog
                // above.
                viewer.Print(printDialog, new Telerik.Windows.Documents.Fixed.Print.PrintSettings
                {
                    DocumentName = options.DocumentName,
                    UseDefaultPrinter = false
                });
            }
        }

    }
}
