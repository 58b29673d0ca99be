/*
 * Set-Password cmdlet: it refuses while protection is already on, asks for a new password twice,
 * and rejects a blank or mismatched entry. It then stores only the password's hash and enables
 * protection. There is no IfAuthorized guard, because no password exists yet at this point.
 */
using System.Management.Automation;
using Enterprise.Common;
using Enterprise.Configuration.Subsets.AdvancedProtection;

namespace Enterprise.Automation.AdvancedProtection
{
    [Cmdlet(VerbsCommon.Set, "Password")]
    public class SetPasswordCommand : AdvancedSecurityUsingCommandBase
    {
        protected override void ProcessAdvancedProtection()
        {
            var configurationSubset = ConfigurationManager.Load<IAdvancedProtectionSubset>();
            // An existing password must first be removed with Reset-Password.
            if (configurationSubset.IsPasswordProtectionEnabled)
            {
                WriteObject("Пароль уже установлен! Для того, чтобы ввести новый пароль, сбросьте старый пароль командой Reset-Password.");
                return;
            }

            // With the Password parameter set, both reads return that same value, so the
            // confirmation always matches.
            string newPassword = ReadPasswordFromUser("Задайте пароль: ");
            if (newPassword.IsNullOrWhiteSpace())
            {
                WriteObject("Вы не можете задать пустой пароль.");
                return;
            }

            string confirmationPassword = ReadPasswordFromUser("Подтвердите пароль: ");
            if (newPassword != confirmationPassword)
            {
                WriteObject("Пароли не совпадают!");
                return;
            }
            configurationSubset.IsPasswordProtectionEnabled = true;
            // Only the hash is stored. IfAuthorized later checks entered passwords against this
            // subset through PasswordServices.
            configurationSubset.PasswordHash = PasswordServices.CreateHash(newPassword);
            ConfigurationManager.Save(configurationSubset);
            WriteObject("Пароль успешно установлен. Защита по паролю включена.");
        }
    }
}
