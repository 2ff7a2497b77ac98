/*
 * Holds the identifiers and key read from the legacy client; runMigrationCheck serializes it as
 * JSON into the migration result.
 */
namespace MelneLia
{
    public class Registration
    {
        public int ID { set; get; }
        public int CompanyID { get; set; }
        public int TerminalID { get; set; }
        public int LocationID { get; set; }
        public string RegistrationKey { get; set; }
        public string Error { get; set; }
        public string Warning { get; set; }
        public bool IsConfirmed { set; get; }
    }
}
