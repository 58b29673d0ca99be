/*
 * Reset-Password cmdlet: after the current password is confirmed, it clears the stored hash and
 * turns password protection off, then saves both changes together.
 */
using System.Management.Automation;
using Enterprise.Configuration.Subsets.AdvancedProtection;

namespace Enterprise.Automation.AdvancedProtection
{
    [Cmdlet(VerbsCommon.Reset, "Password")]
    public class ResetPasswordCommand : AdvancedSecurityUsingCommandBase
    {
        protected override void ProcessAdvancedProtection()
        {
            // When protection is already off, nothing is changed and only the second message is
            // written.
            IfAuthorized("Для отключения режима доступа по паролю введите пароль: ",
                         "Режим доступа по паролю уже был отключен ранее или не включался.",
                         () =>
                         {
                             var configurationSubset = ConfigurationManager.Load<IAdvancedProtectionSubset>();
                             // The hash and the flag are both cleared before the single Save, so
                             // the stored subset never keeps a hash with protection disabled.
                             configurationSubset.PasswordHash = string.Empty;
                             configurationSubset.IsPasswordProtectionEnabled = false;
                             ConfigurationManager.Save(configurationSubset);
                             WriteObject("Пароль сброшен. Защита по паролю выключена.");
                        });
        }
    }
}
