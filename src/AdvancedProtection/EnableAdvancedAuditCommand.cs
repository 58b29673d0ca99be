/*
 * Enable-Audit cmdlet: after the stored password is confirmed, it turns advanced logging on, or
 * off when -Disable is given, and saves that setting.
 */
using System.Management.Automation;
using Enterprise.Configuration.Subsets.AdvancedProtection;

namespace Enterprise.Automation.AdvancedProtection
{
    [Cmdlet(VerbsLifecycle.Enable, "Audit")]
    public class EnableAdvancedAuditCommand : AdvancedSecurityUsingCommandBase
    {
        [Parameter]
        public SwitchParameter Disable { get; set; }

        protected override void ProcessAdvancedProtection()
        {
            // Audit cannot be toggled at all while password protection is off; the second string
            // is written instead.
            IfAuthorized("Для управления аудитом введите пароль: ", 
                         "Чтобы включать/выключать аудит сначала включите режим защиты и установите пароль.", 
                         () =>
                         {
                            var configurationSubset = ConfigurationManager.Load<IAdvancedLoggingSettingsSubset>();
                            if (Disable)
                            {
                                configurationSubset.IsAdvancedLoggingEnabled = false;
                                WriteObject("Аудит выключен.");
                            }
                            else
                            {
                                configurationSubset.IsAdvancedLoggingEnabled = true;
                                WriteObject("Аудит включен.");
                            }
                            // One Save after either branch persists the flag. The confirmation
                            // text is written before Save runs.
                            ConfigurationManager.Save(configurationSubset);
                        });
        }
    }
}
