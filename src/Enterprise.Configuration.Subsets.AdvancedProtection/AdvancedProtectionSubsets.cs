namespace Enterprise.Configuration.Subsets.AdvancedProtection
{
    public interface IAdvancedProtectionSubset
    {
        bool IsPasswordProtectionEnabled { get; set; }

        /// <summary>
        /// Salt and hash in one string, as PasswordServices.CreateHash makes it; empty when no
        /// password is set.
        /// </summary>
        string PasswordHash { get; set; }
    }

    public interface IAdvancedLoggingSettingsSubset
    {
        bool IsAdvancedLoggingEnabled { get; set; }
    }

    public class AdvancedProtectionSubset : IAdvancedProtectionSubset
    {
        public bool IsPasswordProtectionEnabled { get; set; }

        public string PasswordHash { get; set; } = string.Empty;
    }

    public class AdvancedLoggingSettingsSubset : IAdvancedLoggingSettingsSubset
    {
        public bool IsAdvancedLoggingEnabled { get; set; }
    }
}
