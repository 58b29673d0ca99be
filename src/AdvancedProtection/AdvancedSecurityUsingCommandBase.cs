/*
 * Builds a configuration manager over file-backed storage in a "Configuration" folder beside the
 * executing assembly, then passes control to the subclass through ProcessAdvancedProtection.
 * Subclasses call IfAuthorized to guard an action with the stored password. It loads the
 * protection subset and reports a message when password protection is off. Otherwise it reads a
 * password from the Password parameter or from masked console input, and runs the action only when
 * that password matches. ConfigurationManager is set only inside Process, so subclasses can use it
 * only from ProcessAdvancedProtection onward.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Text;
using Enterprise.Common;
using Enterprise.Common.Helpers;
using Enterprise.Common.XmlSerialization;
using Enterprise.Configuration;
using Enterprise.Configuration.Cryptography;
using Enterprise.Configuration.Loader;
using Enterprise.Configuration.Logging;
using Enterprise.Configuration.Persistence;
using Enterprise.Configuration.Storage;
using Enterprise.Configuration.Subsets;
using Enterprise.Configuration.Subsets.AdvancedProtection;
using Enterprise.Configuration.UpdateNotifications;

namespace Enterprise.Automation.AdvancedProtection
{
    public abstract class AdvancedSecurityUsingCommandBase : CommandBase
    {
        protected override void Process()
        {
            // One SubsetTypeManager instance is shared by the serializer provider, the defaults
            // provider, the instantiator and the manager, so they all resolve subset types the
            // same way.
            var subsetTypeManager = new SubsetTypeManager();
            var xmlSerializersCache = new XmlSerializersCache(new NullableTypesSupportingXmlSerializersProvider(new StoredXmlSerializersProvider("StoredSerializers")));
            var xmlSubsetSerializerProvider = new XmlSubsetSerializerProvider(subsetTypeManager, xmlSerializersCache);
            // The same codec provider goes both to file storage and to the manager.
            var cryptographyCodecProvider = new CryptographyCodecProvider(new TransparentCodec(), new UserSpecificCryptographyCodec());
            var storageFactory =
                new SubsetStorageFactorySkeleton(
                    new FileStorageFactory(Path.Combine(PathHelper.GetExecutingAssemblyDirectoryName(), "Configuration"),
                                           new SerializableConfigurationStorageFactoryParameters(xmlSubsetSerializerProvider, cryptographyCodecProvider, new EmptyConfigurationLogger())));

            var logger = new EmptyComponentLogger();
            var defaultSubsetsProvider = new DefaultSubsetsProvider(subsetTypeManager);

            var subsetInstantiator = new SubsetInstantiator(storageFactory, subsetTypeManager)
            {
                DefaultSubsetsProvider = defaultSubsetsProvider
            };

            // ConfigurationManager is assigned before ProcessAdvancedProtection runs, so subclass
            // code can rely on it being set there.
            ConfigurationManager = new ConfigurationManager(logger, cryptographyCodecProvider, subsetInstantiator, xmlSubsetSerializerProvider, storageFactory, new SubsetUpdatingNotifier(), subsetTypeManager, null);
            ProcessAdvancedProtection();
        }

        protected abstract void ProcessAdvancedProtection();

        /// <summary>
        /// Runs onAuthorized only when password protection is enabled and the entered password
        /// matches. When protection is off, the action is refused, not allowed freely: only
        /// noPasswordProtectionMessage is written.
        /// </summary>
        protected void IfAuthorized(string prompt, string noPasswordProtectionMessage, Action onAuthorized)
        {
            var advancedProtectionSubset = ConfigurationManager.Load<IAdvancedProtectionSubset>();
            if (!advancedProtectionSubset.IsPasswordProtectionEnabled)
            {
                WriteObject(noPasswordProtectionMessage);
                return;
            }
            var providedPassword = ReadPasswordFromUser(prompt);
            // CheckPassword writes its own failure message, so this branch returns without further
            // output.
            if (!CheckPassword(advancedProtectionSubset, providedPassword))
            {
                return;
            }

            onAuthorized();
        }

        [Parameter]
        public string Password { get; set; }

        /// <summary>
        /// A non-blank Password parameter is returned without prompting. Otherwise keys are read
        /// without echo until Enter, and each kept character shows as '*'. For example, the keys a,
        /// b, Backspace, c, Enter return "ac".
        /// </summary>
        protected string ReadPasswordFromUser(string message)
        {
            if (!Password.IsNullOrWhiteSpace())
            {
                return Password;
            }
            Console.Write(message);
            var password = new StringBuilder();
            while (true)
            {
                var input = Console.ReadKey(true);
                if (input.Key == ConsoleKey.Enter)
                {
                    break;
                }

                if (input.Key == ConsoleKey.Backspace)
                {
                    // Backspace on an empty buffer is ignored, so the prompt text is never erased.
                    if (password.Length > 0)
                    {
                        password.Remove(password.Length - 1, 1);
                        // "\b \b" moves back, overwrites the star with a space, and moves back
                        // again.
                        Console.Write("\b \b");
                    }
                }
                else
                {
                    password.Append(input.KeyChar);
                    Console.Write("*");
                }
            }
            Console.WriteLine();
            return password.ToString();
        }

        /// <summary>
        /// Matching is delegated to PasswordServices.PasswordMatches against the loaded subset. It
        /// writes a failure message and returns false when protection is off or the password does
        /// not match.
        /// </summary>
        private bool CheckPassword(IAdvancedProtectionSubset advancedProtectionSubset, string password)
        {
            if (advancedProtectionSubset.IsPasswordProtectionEnabled 
                && PasswordServices.PasswordMatches(password, advancedProtectionSubset))
            {
                return true;
            }
            WriteObject("Пароль неверный!");
            return false;
        }

        /// <summary>
        /// Null until Process has run.
        /// </summary>
        protected IConfigurationManager ConfigurationManager { get; private set; }
    }
}
