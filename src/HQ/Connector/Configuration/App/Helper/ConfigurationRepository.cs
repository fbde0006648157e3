/*
 * Reads and writes an XML settings file kept in a fixed folder under the parent of the
 * application's base directory, and finds related folders on disk. Get turns each element into a
 * Configurations object and decrypts the secret fields. If the load fails for any reason, it
 * returns a small default object instead. SaveConfiguration changes elements of the existing file
 * in place and encrypts secrets before saving, so the file must first exist with every element it
 * writes, as CreateConnectorSettingFile produces. Both Get and SaveConfiguration first call
 * SetupResolver, which redirects assembly requests for Newtonsoft.Json. The remaining methods walk
 * up from the base directory to a 'Toplevel' folder to find the company folder, an executable
 * under it, or an anchor folder for output.
 */
using System;
using System.IO;
using System.Xml;
using HQ.Connector.Configuration.App.Model;
using System.Reflection;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;

namespace HQ.Connector.Configuration.App.Helper
{
    public class ConfigurationRepository
    {
        /// <summary>
        /// Static, so the subscription belongs to the AppDomain and is shared by every instance of
        /// this class.
        /// </summary>
        private static void SetupResolver()
        {
            // The handler is removed before it is added, so repeated calls keep one subscription.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomainOnAssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
        }
        /// <summary>
        /// Any requested name starting with "Newtonsoft.Json", whatever version or key it asks for,
        /// gets the Newtonsoft.Json assembly this code references. Returning null for other names
        /// leaves their resolution to the runtime.
        /// </summary>
        private static Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWith("Newtonsoft.Json"))
                return typeof(Newtonsoft.Json.JsonSerializer).Assembly;
            return null;
        }
        public Configurations Get()
        {
            // SelectSingleNode returns null for a missing element, and most reads below use
            // InnerText with no null check. A file lacking any of those elements therefore throws
            // and falls through to the catch. Only the elements read with ?. are optional.
            try
            {
                SetupResolver();
                var configurations = new Configurations();
                var xdoc = new XmlDocument();
                string configurationFileName = ConfigurationFilePath();
                // Load throws if the file is absent or is not well-formed XML.
                // ConfigurationFilePath creates the folder but not the file, so a first run ends
                // in the catch unless CreateConnectorSettingFile ran first.
                xdoc.Load(configurationFileName);
                configurations.ENABLE_bLOYAL = xdoc.DocumentElement.SelectSingleNode("EnablebLoyal").InnerText;
                // An empty or whitespace element falls back to a fixed default URL. SNIPPETURL on
                // the next line keeps the raw text, which may be empty.
                configurations.SNIPPET_URL = !string.IsNullOrWhiteSpace(xdoc.DocumentElement.SelectSingleNode("SNIPPET_URL").InnerText) ? xdoc.DocumentElement.SelectSingleNode("SNIPPET_URL").InnerText : "https://possnippets.bloyal.com";
                configurations.SNIPPETURL = xdoc.DocumentElement.SelectSingleNode("SNIPPET_URL").InnerText;
                configurations.LOGIN_DOMAIN = xdoc.DocumentElement.SelectSingleNode("LOGIN_DOMAIN").InnerText;
                // Secret fields are decrypted only when non-blank, so blank values stay
                // string.Empty and never reach CryptoGraphy. The same pattern holds for the
                // connection string, password and API password below. A decryption failure throws
                // into the catch.
                configurations.ACCESS_KEY = !string.IsNullOrWhiteSpace(xdoc.DocumentElement.SelectSingleNode("ACCESS_KEY").InnerText) ? CryptoGraphy.DecryptCipherTextToPlainText(xdoc.DocumentElement.SelectSingleNode("ACCESS_KEY").InnerText) : string.Empty;
                configurations.API_KEY = xdoc.DocumentElement.SelectSingleNode("API_KEY").InnerText;
                configurations.DOMAIN_URL = xdoc.DocumentElement.SelectSingleNode("DomainUrl").InnerText;
                // DOMAIN_URL keeps the raw text, while DEFAULT_DOMAINURL substitutes a fixed URL
                // when the element is blank.
                configurations.DEFAULT_DOMAINURL = !string.IsNullOrWhiteSpace(xdoc.DocumentElement.SelectSingleNode("DomainUrl").InnerText) ? xdoc.DocumentElement.SelectSingleNode("DomainUrl").InnerText : "https://domain.bloyal.com";
                configurations.CONNECTOR_KEY = Constants.BLOYAL_POS_CONNECTOR_KEY;
                configurations.PROVISION_SESSION_KEY = xdoc.DocumentElement.SelectSingleNode("PROVISION_SESSION_KEY")?.InnerText ?? "";
                configurations.API_KEY_TYPE = xdoc.DocumentElement.SelectSingleNode("API_KEY_TYPE")?.InnerText ?? "";
                // Flags compare to the exact lowercase "true". "True", "1" or an empty element all
                // read as false. SaveConfiguration writes ToString().ToLower(), which gives "true"
                // or "false" and round-trips.
                configurations.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED = (xdoc.DocumentElement.SelectSingleNode("IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED")?.InnerText == "true") ? true : false;
                configurations.DATABASE_CONNECTION_STR = !string.IsNullOrWhiteSpace(xdoc.DocumentElement.SelectSingleNode("DATABASE_CONNECTION_STR").InnerText)? CryptoGraphy.DecryptCipherTextToPlainText(xdoc.DocumentElement.SelectSingleNode("DATABASE_CONNECTION_STR").InnerText) : string.Empty;
                configurations.DATASOURCE = xdoc.DocumentElement.SelectSingleNode("DATASOURCE").InnerText;
                configurations.DATABASENAME = xdoc.DocumentElement.SelectSingleNode("DATABASENAME").InnerText;
                configurations.USERID = xdoc.DocumentElement.SelectSingleNode("USERID").InnerText;
                configurations.PASSWORD = !string.IsNullOrWhiteSpace(xdoc.DocumentElement.SelectSingleNode("PASSWORD").InnerText)? CryptoGraphy.DecryptCipherTextToPlainText(xdoc.DocumentElement.SelectSingleNode("PASSWORD").InnerText) : string.Empty;
                // Unlike the stored-procedure flag above, this element is required. If it is
                // missing, the load ends in the catch, which sets Windows authentication to true.
                configurations.IS_WINDOWS_AUTH = (xdoc.DocumentElement.SelectSingleNode("IsWindowsAuthentication").InnerText == "true") ? true : false;
                configurations.NCR_PASSWORD = !string.IsNullOrWhiteSpace(xdoc.DocumentElement.SelectSingleNode("NCR_API_PW").InnerText)? CryptoGraphy.DecryptCipherTextToPlainText(xdoc.DocumentElement.SelectSingleNode("NCR_API_PW").InnerText) : string.Empty;

                // This value is assigned a fixed string rather than read from the file, both here
                // and in the catch.
                configurations.NCR_Apikey = "YOUR_NCR_API_KEY";
                configurations.NCR_USER_ID = xdoc.DocumentElement.SelectSingleNode("NCR_API_UserID").InnerText;
                configurations.NCR_API_URL = xdoc.DocumentElement.SelectSingleNode("NCR_API_ApiUrl").InnerText;
                configurations.IS_BLOYAL_SETTINGS_TESTPASS = (xdoc.DocumentElement.SelectSingleNode("IS_BLOYAL_SETTINGS_TESTPASS").InnerText == "true") ? true : false;
                configurations.IS_NCR_DATABASE_SETTINGS_TESTPASS = (xdoc.DocumentElement.SelectSingleNode("IS_NCR_SETTINGS_TESTPASS").InnerText == "true") ? true : false;
                configurations.IS_NCR_API_TESTPASS = (xdoc.DocumentElement.SelectSingleNode("IS_NCR_API_TESTPASS").InnerText == "true") ? true : false;
                // No ?? fallback here, so a missing tender element leaves the property null,
                // whereas PROVISION_SESSION_KEY becomes "".
                configurations.GiftCardTenderCode = xdoc.DocumentElement.SelectSingleNode("GiftCardTenderCode")?.InnerText;
                configurations.LoyaltyTenderCode = xdoc.DocumentElement.SelectSingleNode("LoyaltyTenderCode")?.InnerText;
                return configurations;
            }
            catch
            {
                // Any exception yields this object. Its flags are false and it uses Windows
                // authentication, and every other property keeps the default from Configurations.
                return new Configurations
                {
                    IS_BLOYAL_SETTINGS_TESTPASS = false,
                    IS_NCR_DATABASE_SETTINGS_TESTPASS = false,
                    IS_NCR_API_TESTPASS = false,
                    IS_WINDOWS_AUTH = true,
                    NCR_Apikey = "YOUR_NCR_API_KEY",
                    CONNECTOR_KEY = Constants.BLOYAL_POS_CONNECTOR_KEY
                };
            }
        }

        /// <summary>
        /// Example: a base directory of C:\App\bin\ gives C:\App plus the config folder and file
        /// name. The folder is created as a side effect, so even Get can create it. At a drive
        /// root, Parent is null and .FullName throws.
        /// </summary>
        public string ConfigurationFilePath()
        {
            var parentDir = new DirectoryInfo(AppContext.BaseDirectory).Parent.FullName;
            var DirPath = Path.Combine(parentDir, "bLoyalConfig");
            if (!Directory.Exists(DirPath))
            {
                Directory.CreateDirectory(DirPath);
            }
            return Path.Combine(DirPath, "NCRStoreConnectorSettings-V-0001.xml");
        }
        /// <summary>
        /// Uses the same folder as ConfigurationFilePath and repeats its creation step, so either
        /// method can be called first.
        /// </summary>
        public string GetLoggingTxtPath()
        {
            var parentDir = new DirectoryInfo(AppContext.BaseDirectory).Parent.FullName;
            var DirPath = Path.Combine(parentDir, "bLoyalConfig");
            if (!Directory.Exists(DirPath))
            {
                Directory.CreateDirectory(DirPath);
            }
            return Path.Combine(DirPath, "NCRCounterpointLogging.txt");
        }

        /// <summary>
        /// Gets the name of the folder that directly follows the 'Toplevel'
        /// folder in the application's base directory.
        /// </summary>
        public string GetCompanyName()
        {
            // Example: C:\Toplevel\Shop\bin\ splits into C:, Toplevel, Shop, bin and an empty last
            // segment, which returns "Shop".
            return GetCompanyNameFromFilePath(AppContext.BaseDirectory);
        }

        /// <summary>
        /// Finds the path of bLoyal.Loyalty.exe relative to the company folder.
        /// </summary>
        public string GetLoyaltyExeRelativePath()
        {
            // Returns null when no Toplevel ancestor exists, when no folder qualifies as the
            // company folder, or when the executable is not found anywhere beneath it.
            var topLevelPath = GetTopLevelPath();
            var companyFolderPath = GetCompanyFolderPath(topLevelPath);
            if (string.IsNullOrEmpty(companyFolderPath) || !Directory.Exists(companyFolderPath))
            {
                return null;
            }

            // The search covers all subfolders. Directory.GetFiles does not guarantee an order, so
            // if there are several copies, the one returned is whichever comes first.
            var exePath = Directory.GetFiles(companyFolderPath, "bLoyal.Loyalty.exe", SearchOption.AllDirectories)
                                   .FirstOrDefault();
            if (exePath == null)
            {
                return null;
            }

            // The trailing separator is trimmed and then added once, so the prefix always ends in
            // exactly one separator. Example: a company folder C:\Toplevel\Shop and an exe at
            // C:\Toplevel\Shop\Bin\<exe> give Bin\<exe>.
            var prefix = companyFolderPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // This guards the Substring below so that it only strips a prefix the path really
            // starts with, compared ignoring case.
            if (!exePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return exePath.Substring(prefix.Length);
        }

        /// <summary>
        /// Resolves an absolute file path for writing connector action XML files.
        ///
        /// Walks up from the company folder until it finds the named anchor folder,
        /// then combines the anchor folder, the child folder it was reached from
        /// and the given relativePath.
        /// </summary>
        public string GetActionXmlTargetPath(string anchorFolder, string relativePath)
        {
            // The search starts at the company folder, not the base directory, so the anchor must
            // be the company folder or one of its ancestors.
            var topLevelPath = GetTopLevelPath();
            var companyFolderPath = GetCompanyFolderPath(topLevelPath);

            string previousDir = null;
            while (true)
            {
                // Example with anchor "Toplevel" and company folder C:\Toplevel\Shop: "Shop" does
                // not match, so the walk moves up with previousDir set to Shop. C:\Toplevel then
                // matches and the result is C:\Toplevel\Shop\relativePath. If the company folder
                // itself matches, no child exists yet and the method throws.
                if (string.Equals(Path.GetFileName(companyFolderPath), anchorFolder, StringComparison.OrdinalIgnoreCase))
                {
                    if (previousDir == null)
                    {
                        throw new DirectoryNotFoundException(
                            $"No child folder found under anchor '{anchorFolder}'.");
                    }

                    return Path.Combine(
                        companyFolderPath,
                        Path.GetFileName(previousDir),
                        relativePath);
                }

                // GetParent returns null at a root, which ends the walk with an exception that
                // names the base directory.
                var parent = Directory.GetParent(companyFolderPath)?.FullName;
                if (parent == null)
                {
                    throw new DirectoryNotFoundException(
                        $"Anchor folder '{anchorFolder}' not found in path: {AppContext.BaseDirectory}");
                }

                previousDir = companyFolderPath;
                companyFolderPath = parent;
            }
        }

        /// <summary>
        /// Walks up from the current base directory to find the 'Toplevel' folder.
        /// </summary>
        private string GetTopLevelPath()
        {
            // The base directory itself is checked first, so the nearest folder named Toplevel
            // wins, compared ignoring case. The result is null if no ancestor matches.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !dir.Name.Equals("Toplevel", StringComparison.OrdinalIgnoreCase))
            {
                dir = dir.Parent;
            }
            return dir?.FullName;
        }

        /// <summary>
        /// Returns the first folder directly under Toplevel that contains a 'Configuration'
        /// subfolder and is not named 'System'.
        /// </summary>
        private string GetCompanyFolderPath(string topLevelPath)
        {
            // A null Toplevel path means no company folder, and callers treat that null as "not
            // found".
            if (string.IsNullOrEmpty(topLevelPath))
            {
                return null;
            }

            // Directory.GetDirectories does not guarantee an order. If several folders qualify,
            // the one picked is whichever comes first. A folder named System in any case is
            // skipped, even if it has a Configuration subfolder.
            return Directory.GetDirectories(topLevelPath)
                .FirstOrDefault(dir =>
                    !Path.GetFileName(dir).Equals("System", StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(Path.Combine(dir, "Configuration")));
        }

        /// <summary>
        /// Extracts the immediate folder name following 'Toplevel' from a path.
        /// </summary>
        private string GetCompanyNameFromFilePath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return null;

            // The path is split only on Path.DirectorySeparatorChar. The loop stops one short of
            // the end so that parts[i + 1] stays in range. A path ending in Toplevel\ returns the
            // empty segment after it.
            var parts = fullPath.Split(Path.DirectorySeparatorChar);
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i].Equals("Toplevel", StringComparison.OrdinalIgnoreCase))
                    return parts[i + 1];
            }
            return null;
        }
        /// <summary>
        /// Returns the number of path segments of the running executable's folder
        /// minus one, along with that folder's path.
        /// </summary>
        private (int levelSkip, string filePath) GetFilePathFolderSize()
        {
            // Example: an executable folder C:\App\bin splits into C:, App and bin, giving
            // levelSkip 2.
            string applicationFilePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string[] fileFolders = applicationFilePath.Split(Path.DirectorySeparatorChar);
            int levelSkip = fileFolders.Length - 1;
            return (levelSkip, applicationFilePath);
        }

        /// <summary>
        /// Saves Configuration Setting File
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public bool SaveConfiguration(ConfigurationMember configuration)
        {
            {
                // There is no catch here, so a missing file, a missing element (InnerText set on a
                // null node) or an encryption failure propagates to the caller. True is returned
                // only after Save succeeds. Elements not written below, such as the snippet URL
                // and the enable flag, keep their stored values.
                SetupResolver();
                var xdoc = new XmlDocument();
                string configurationFileName = ConfigurationFilePath();
                xdoc.Load(configurationFileName);

                xdoc.DocumentElement.SelectSingleNode("LOGIN_DOMAIN").InnerText = configuration.LOGIN_DOMAIN;
                // A blank access key clears the stored value, while a non-blank one is encrypted
                // before it is written.
                xdoc.DocumentElement.SelectSingleNode("ACCESS_KEY").InnerText = !string.IsNullOrWhiteSpace(configuration.ACCESS_KEY) ? CryptoGraphy.EncryptPlainTextToCipherText(configuration.ACCESS_KEY) : string.Empty;
                xdoc.DocumentElement.SelectSingleNode("API_KEY").InnerText = configuration.API_KEY;
                xdoc.DocumentElement.SelectSingleNode("PROVISION_SESSION_KEY").InnerText = configuration?.PROVISION_SESSION_KEY ?? "";
                xdoc.DocumentElement.SelectSingleNode("API_KEY_TYPE").InnerText = configuration?.API_KEY_TYPE ?? "";
                xdoc.DocumentElement.SelectSingleNode("IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED").InnerText = configuration.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED.ToString().ToLower();
                // The domain URL, connection string and password are overwritten only when
                // non-blank. A blank input therefore keeps the value already stored, unlike the
                // API password, which is cleared when blank.
                if (!string.IsNullOrWhiteSpace(configuration.DOMAIN_URL))
                    xdoc.DocumentElement.SelectSingleNode("DomainUrl").InnerText = configuration.DOMAIN_URL;
                xdoc.DocumentElement.SelectSingleNode("DATASOURCE").InnerText = configuration.DATASOURCE;
                xdoc.DocumentElement.SelectSingleNode("DATABASENAME").InnerText = configuration.DATABASENAME;
                xdoc.DocumentElement.SelectSingleNode("USERID").InnerText = configuration.USERID;
                xdoc.DocumentElement.SelectSingleNode("IsWindowsAuthentication").InnerText = configuration.IS_WINDOWS_AUTH.ToString().ToLower();
                if (!string.IsNullOrWhiteSpace(configuration.DATABASE_CONNECTION_STR))
                    xdoc.DocumentElement.SelectSingleNode("DATABASE_CONNECTION_STR").InnerText = !string.IsNullOrWhiteSpace(configuration.DATABASE_CONNECTION_STR) ? CryptoGraphy.EncryptPlainTextToCipherText(configuration.DATABASE_CONNECTION_STR) : string.Empty;
                if (!string.IsNullOrWhiteSpace(configuration.PASSWORD))
                    xdoc.DocumentElement.SelectSingleNode("PASSWORD").InnerText = !string.IsNullOrWhiteSpace(configuration.PASSWORD) ? CryptoGraphy.EncryptPlainTextToCipherText(configuration.PASSWORD) : string.Empty;
                xdoc.DocumentElement.SelectSingleNode("NCR_API_PW").InnerText = !string.IsNullOrWhiteSpace(configuration.NCR_PASSWORD) ? CryptoGraphy.EncryptPlainTextToCipherText(configuration.NCR_PASSWORD) : string.Empty;
                // The key element always receives the encrypted fixed string, and Get does not
                // read it back.
                xdoc.DocumentElement.SelectSingleNode("NCR_ApiKey").InnerText = CryptoGraphy.EncryptPlainTextToCipherText("YOUR_NCR_API_KEY");
                xdoc.DocumentElement.SelectSingleNode("NCR_API_UserID").InnerText = configuration.NCR_USER_ID;
                xdoc.DocumentElement.SelectSingleNode("NCR_API_ApiUrl").InnerText = configuration.NCR_API_URL;
                xdoc.DocumentElement.SelectSingleNode("IS_BLOYAL_SETTINGS_TESTPASS").InnerText = configuration.IS_BLOYAL_SETTINGS_TESTPASS.ToString().ToLower();
                xdoc.DocumentElement.SelectSingleNode("IS_NCR_SETTINGS_TESTPASS").InnerText = configuration.IS_NCR_DATABASE_SETTINGS_TESTPASS.ToString().ToLower();
                xdoc.DocumentElement.SelectSingleNode("IS_NCR_API_TESTPASS").InnerText = configuration.IS_NCR_API_TESTPASS.ToString().ToLower();
                xdoc.DocumentElement.SelectSingleNode("GiftCardTenderCode").InnerText = configuration.GiftCardTenderCode;
                xdoc.DocumentElement.SelectSingleNode("LoyaltyTenderCode").InnerText = configuration.LoyaltyTenderCode;
                // This overwrites the settings file in place with the whole updated document.
                xdoc.Save(configurationFileName);
                return true;
            }
        }

        /// <summary>
        /// This overwrites any existing file without checking. It writes every element that Get
        /// requires and SaveConfiguration sets, so both can run against the new file. When Get
        /// reads this skeleton, the blank URLs take their defaults, the blank secrets stay empty
        /// and skip decryption, and the empty flags read as false.
        /// </summary>
        public void CreateConnectorSettingFile()
        {
            var connectorSettingPath = ConfigurationFilePath();
            var stringWriter = new StringWriter();
            //Write XML
            var writer = new XmlTextWriter(stringWriter) { Formatting = Formatting.Indented };
            writer.WriteStartDocument();
            writer.WriteStartElement("BLoyalConfiguration");

            writer.WriteElementString("SNIPPET_URL", string.Empty);
            writer.WriteElementString("LOGIN_DOMAIN", string.Empty);

            writer.WriteElementString("ACCESS_KEY", string.Empty);
            writer.WriteElementString("API_KEY", string.Empty);
            writer.WriteElementString("PROVISION_SESSION_KEY", string.Empty);
            writer.WriteElementString("DATABASE_CONNECTION_STR", string.Empty);
            writer.WriteElementString("DATASOURCE", string.Empty);
            writer.WriteElementString("DATABASENAME", string.Empty);
            writer.WriteElementString("USERID", string.Empty);
            writer.WriteElementString("PASSWORD", string.Empty);
            // These two elements get values and all other elements start empty. The enable flag
            // reads as "true" and Windows authentication reads as false.
            writer.WriteElementString("EnablebLoyal", "true");
            writer.WriteElementString("NCR_API_UserID", string.Empty);
            writer.WriteElementString("NCR_API_PW", string.Empty);
            writer.WriteElementString("NCR_API_ApiUrl", string.Empty);
            writer.WriteElementString("NCR_ApiKey", string.Empty);
            writer.WriteElementString("DomainUrl", string.Empty);
            writer.WriteElementString("IsWindowsAuthentication", "false");
            writer.WriteElementString("IS_BLOYAL_SETTINGS_TESTPASS", string.Empty);
            writer.WriteElementString("IS_NCR_SETTINGS_TESTPASS", string.Empty);
            writer.WriteElementString("IS_NCR_API_TESTPASS", string.Empty);
            writer.WriteElementString("IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED", string.Empty);
            writer.WriteElementString("API_KEY_TYPE", string.Empty);
            writer.WriteElementString("GiftCardTenderCode", string.Empty);
            writer.WriteElementString("LoyaltyTenderCode", string.Empty);
            writer.WriteEndElement();
            writer.WriteEndDocument();

            var xdoc = new XmlDocument();
            // The text built in memory is parsed into an XmlDocument, which then writes it to the
            // settings path.
            xdoc.LoadXml(stringWriter.ToString());
            xdoc.Save(connectorSettingPath);
        }
    }
}
