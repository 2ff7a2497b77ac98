// Stand-in for the RawPrint library: the file's bytes go unchanged, as one job, to the named
// print queue.
using System.IO;
using System.Printing;

namespace RawPrint
{
    public interface IPrinter
    {
        void PrintRawFile(string printer, string path, string documentName, bool paused);
    }

    public class Printer : IPrinter
    {
        public void PrintRawFile(string printer, string path, string documentName, bool paused)
        {
            // A network printer is named \\server\queue.
            var split = printer.LastIndexOf('\\');
            var queue = printer.StartsWith(@"\\")
                ? new PrintServer(printer.Substring(0, split)).GetPrintQueue(printer.Substring(split + 1))
                : new LocalPrintServer().GetPrintQueue(printer);

            using (queue)
            {
                var job = queue.AddJob(documentName);
                using (var source = File.OpenRead(path))
                using (var target = job.JobStream)
                {
                    source.CopyTo(target);
                }
                if (paused)
                {
                    job.Pause();
                }
            }
        }
    }
}
