namespace Enterprise.Logging.AdvancedProtection
{
    /// <summary>
    /// One row of the audit log, as the product's service writes it.
    /// </summary>
    public class AdvancedProtectionCsvLogEntryBase
    {
        public string EventType { get; set; }

        public string EventResult { get; set; }

        public string SubjectId { get; set; }

        public string User { get; set; }

        public string SettingChanged { get; set; }

        public string BasesIssueDate { get; set; }

        public string AntivirusScanMode { get; set; }

        public string AntivirusScanSettings { get; set; }

        public string ThreatDescription { get; set; }
    }
}
