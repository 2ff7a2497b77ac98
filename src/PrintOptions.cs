/*
 * Describes one print request and carries attributes for two readers: DataMember for the
 * DataContract job file and Option for command-line parsing.
 */
using System.Runtime.Serialization;
using CommandLine;

namespace MelneLia
{
    /// <summary>
    /// The explicit contract name fixes the root element name that the serializer expects in the
    /// job file.
    /// </summary>
    [DataContract(Name= "PrintOptions")]
    public class PrintOptions
    {
        [DataMember]
        [Option("filename", Required = true, HelpText = "Path to file for printing. Only PDF documents are rendered, all others are sent to printer as binary.")]
        public string Filename { get; set; }

        [DataMember]
        [Option("document", Required = false, HelpText = "Document name - visible in print queue")]
        public string DocumentName { get; set; }

        [DataMember]
        [Option("printer", Required = false, HelpText = "Printer name used to print the document. If not supplied - default printer is used.")]
        public string PrinterName { get; set; }

        [DataMember]
        [Option("delete", Default = false, Required = false, HelpText = "Delete file after printing is finished (even if an error occured)")]
        public bool DeleteFile { get; set; }

    }
}
