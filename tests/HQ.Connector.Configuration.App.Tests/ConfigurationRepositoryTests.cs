/*
 * Exercises ConfigurationRepository's settings-file round trip, its handling of blank and missing
 * values, and Configurations.IsEqual. It also covers the look-ups that find the install tree from
 * the program's base directory. The first class works on the repository's single file path: xUnit
 * makes a new instance per test, and the constructor deletes the file, so each test starts with no
 * file whatever ran before it. The second class builds a throwaway folder tree in the temp
 * directory and runs the look-ups inside a separate AppDomain whose base directory lies in that
 * tree.
 */
using System;
using System.IO;
using System.Xml;
using HQ.Connector.Configuration.App.Helper;
using HQ.Connector.Configuration.App.Model;
using Xunit;

namespace HQ.Connector.Configuration.App.Tests
{
    public class ConfigurationRepositoryTests
    {
        private readonly ConfigurationRepository _repository = new ConfigurationRepository();

        public ConfigurationRepositoryTests()
        {
            // File.Delete is silent when only the file is absent, so a test that finds no file
            // still starts cleanly.
            File.Delete(_repository.ConfigurationFilePath());
        }

        /// <summary>
        /// Builds a fresh, fully filled member on every call, so a test can change one copy and
        /// still compare against an untouched one. Each secret carries its own marker text so the
        /// raw file can be searched for it. IS_NCR_API_TESTPASS is left unset.
        /// </summary>
        private static ConfigurationMember Member()
        {
            return new ConfigurationMember
            {
                LOGIN_DOMAIN = "acme",
                ACCESS_KEY = "access-key-secret",
                API_KEY = "api-key",
                DOMAIN_URL = "http://127.0.0.1:5000",
                PROVISION_SESSION_KEY = "session",
                API_KEY_TYPE = "Connector",
                IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED = true,
                DATABASE_CONNECTION_STR = "Data Source=db;Initial Catalog=STORE;User ID=sa;Password=connection-secret",
                DATASOURCE = "db",
                DATABASENAME = "STORE",
                USERID = "sa",
                PASSWORD = "password-secret",
                IS_WINDOWS_AUTH = false,
                NCR_PASSWORD = "ncr-secret",
                NCR_USER_ID = "ncr-user",
                NCR_API_URL = "http://ncr",
                IS_BLOYAL_SETTINGS_TESTPASS = true,
                IS_NCR_DATABASE_SETTINGS_TESTPASS = true,
                GiftCardTenderCode = "GIFT",
                LoyaltyTenderCode = "LOYALTY"
            };
        }

        [Fact]
        public void SaveThenGet_GivesBackWhatWasSaved_WithSecretsEncryptedInTheFile()
        {
            // As in every test here, the file is created fresh before the first save.
            _repository.CreateConnectorSettingFile();
            _repository.SaveConfiguration(Member());

            var read = _repository.Get();

            Assert.Equal("acme", read.LOGIN_DOMAIN);
            // ACCESS_KEY, PASSWORD and NCR_PASSWORD come back as the plain text saved, so Get
            // undoes whatever keeps them out of the file.
            Assert.Equal("access-key-secret", read.ACCESS_KEY);
            Assert.Equal("api-key", read.API_KEY);
            Assert.Equal("http://127.0.0.1:5000", read.DOMAIN_URL);
            // DEFAULT_DOMAINURL is never set on the member, yet it reads back as the saved
            // DOMAIN_URL.
            Assert.Equal("http://127.0.0.1:5000", read.DEFAULT_DOMAINURL);
            Assert.Equal("session", read.PROVISION_SESSION_KEY);
            Assert.Equal("Connector", read.API_KEY_TYPE);
            Assert.True(read.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED);
            Assert.Equal(Member().DATABASE_CONNECTION_STR, read.DATABASE_CONNECTION_STR);
            Assert.Equal("db", read.DATASOURCE);
            Assert.Equal("STORE", read.DATABASENAME);
            Assert.Equal("sa", read.USERID);
            Assert.Equal("password-secret", read.PASSWORD);
            Assert.False(read.IS_WINDOWS_AUTH);
            Assert.Equal("ncr-secret", read.NCR_PASSWORD);
            Assert.True(read.IS_BLOYAL_SETTINGS_TESTPASS);
            Assert.True(read.IS_NCR_DATABASE_SETTINGS_TESTPASS);
            // Member never sets this flag, so it reads back false.
            Assert.False(read.IS_NCR_API_TESTPASS);
            Assert.Equal("GIFT", read.GiftCardTenderCode);
            Assert.Equal("LOYALTY", read.LoyaltyTenderCode);
            // CONNECTOR_KEY comes from Constants whatever was saved.
            Assert.Equal(Constants.BLOYAL_POS_CONNECTOR_KEY, read.CONNECTOR_KEY);

            // Only these four markers are searched for in the raw file. The connection string
            // reads back whole although its password marker is absent from the file, so the whole
            // string is kept in a form other than plain text.
            var file = File.ReadAllText(_repository.ConfigurationFilePath());
            Assert.DoesNotContain("access-key-secret", file);
            Assert.DoesNotContain("password-secret", file);
            Assert.DoesNotContain("connection-secret", file);
            Assert.DoesNotContain("ncr-secret", file);
        }

        [Fact]
        public void Save_WithBlankDomainUrlPasswordOrConnectionString_KeepsTheStoredValues()
        {
            _repository.CreateConnectorSettingFile();
            _repository.SaveConfiguration(Member());
            var blank = Member();
            // A single space counts as blank for DOMAIN_URL, not just an empty string.
            blank.DOMAIN_URL = " ";
            blank.PASSWORD = string.Empty;
            // An empty password and a null connection string are both treated as blank and leave
            // the stored values in place.
            blank.DATABASE_CONNECTION_STR = null;
            blank.ACCESS_KEY = string.Empty;

            _repository.SaveConfiguration(blank);
            var read = _repository.Get();

            Assert.Equal("http://127.0.0.1:5000", read.DOMAIN_URL);
            Assert.Equal("password-secret", read.PASSWORD);
            Assert.Equal(Member().DATABASE_CONNECTION_STR, read.DATABASE_CONNECTION_STR);
            // ACCESS_KEY is not among the kept values: a blank one is written.
            Assert.Equal(string.Empty, read.ACCESS_KEY);
        }

        [Fact]
        public void Get_WithNoFileAFreshFileOrARequiredElementMissing_GivesTheDefaults()
        {
            // With no file at all, Get gives the defaults rather than throwing.
            AssertDefaults(_repository.Get());

            _repository.CreateConnectorSettingFile();
            // A freshly created file carries the built-in default domain URL, which Get reports as
            // DEFAULT_DOMAINURL.
            Assert.Equal("https://domain.bloyal.com", _repository.Get().DEFAULT_DOMAINURL);
            // The window shows that default for the fresh file, and nothing counts as changed.
            Assert.True(new Configurations().IsEqual(new ConfigurationMember { DOMAIN_URL = "https://domain.bloyal.com" }));

            _repository.SaveConfiguration(Member());
            // Worked case: after a full save, removing only the USERID element makes Get discard
            // the whole file. LOGIN_DOMAIN was saved as acme yet reads back null, and
            // IS_WINDOWS_AUTH was saved false yet reads back true.
            var xdoc = new XmlDocument();
            xdoc.Load(_repository.ConfigurationFilePath());
            xdoc.DocumentElement.RemoveChild(xdoc.DocumentElement.SelectSingleNode("USERID"));
            xdoc.Save(_repository.ConfigurationFilePath());

            AssertDefaults(_repository.Get());
        }

        /// <summary>
        /// These are the values Get gives when it has no usable file: Windows authentication on,
        /// the settings test not passed, no login domain or access key, the placeholder NCR key and
        /// the fixed connector key.
        /// </summary>
        private static void AssertDefaults(Configurations read)
        {
            Assert.True(read.IS_WINDOWS_AUTH);
            Assert.False(read.IS_BLOYAL_SETTINGS_TESTPASS);
            Assert.Null(read.LOGIN_DOMAIN);
            Assert.Null(read.ACCESS_KEY);
            Assert.Equal("YOUR_NCR_API_KEY", read.NCR_Apikey);
            Assert.Equal(Constants.BLOYAL_POS_CONNECTOR_KEY, read.CONNECTOR_KEY);
        }

        [Fact]
        public void IsEqual_TellsAChangedValueFromNone()
        {
            // With no file, Get's defaults stand for an untouched window: a missing value equals
            // an empty box.
            Assert.True(new Configurations().IsEqual(new ConfigurationMember { LOGIN_DOMAIN = string.Empty, IS_WINDOWS_AUTH = true }));
            // A real value in a field that the defaults leave empty counts as a change.
            Assert.False(new Configurations().IsEqual(new ConfigurationMember { LOGIN_DOMAIN = "acme", IS_WINDOWS_AUTH = true }));

            _repository.CreateConnectorSettingFile();
            var saved = Member();
            _repository.SaveConfiguration(saved);

            // Each check builds a new Configurations after the save and compares against what the
            // file then holds. An unchanged member matches, while one changed text field, or the
            // Windows-auth flag flipped from false to true, makes it differ.
            Assert.True(new Configurations().IsEqual(Member()));

            var changed = Member();
            changed.USERID = "other";
            Assert.False(new Configurations().IsEqual(changed));
            changed = Member();
            changed.IS_WINDOWS_AUTH = true;
            Assert.False(new Configurations().IsEqual(changed));
        }
    }

    public class ToplevelLookupTests : IDisposable
    {
        /// <summary>
        /// Root sits inside a folder named with a new GUID in the temp directory, so runs don't
        /// share a tree.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "toplevel-" + Guid.NewGuid().ToString("N"), "Root");

        public ToplevelLookupTests()
        {
            // The tree under Root holds a System folder and a company folder, Acme, under
            // Toplevel. Acme's Bin/Connector folder serves as the program's base directory, and
            // Bin also holds bLoyal.Loyalty.exe.
            Directory.CreateDirectory(Path.Combine(_root, "Toplevel", "System", "Configuration"));
            Directory.CreateDirectory(Path.Combine(_root, "Toplevel", "Acme", "Configuration"));
            Directory.CreateDirectory(Path.Combine(_root, "Toplevel", "Acme", "Bin", "Connector"));
            File.WriteAllText(Path.Combine(_root, "Toplevel", "Acme", "Bin", "bLoyal.Loyalty.exe"), string.Empty);
        }

        public void Dispose()
        {
            // Deletes the GUID-named parent of Root recursively, taking the whole tree with it.
            Directory.Delete(Path.GetDirectoryName(_root), true);
        }

        /// <summary>
        /// Runs the repository's look-ups in an AppDomain whose base directory lies in the tree,
        /// as the program sees it when installed there.
        /// </summary>
        private Lookups InDomainAt(string baseDirectory)
        {
            // ApplicationBase becomes the new domain's base directory, which is where the
            // repository starts its look-ups. The domain loads this test assembly from its file to
            // create Lookups.
            var domain = AppDomain.CreateDomain("toplevel", null, new AppDomainSetup { ApplicationBase = baseDirectory });
            // Lookups derives from MarshalByRefObject, so the result is a proxy and every call on
            // it runs inside the new domain. The answers are plain strings, which cross back by
            // value.
            return (Lookups)domain.CreateInstanceFromAndUnwrap(typeof(Lookups).Assembly.Location, typeof(Lookups).FullName);
        }

        [Fact]
        public void Lookups_AnswerForTheCompanyUnderToplevel()
        {
            // From Toplevel/Acme/Bin/Connector, the company is the folder directly under Toplevel.
            var lookups = InDomainAt(Path.Combine(_root, "Toplevel", "Acme", "Bin", "Connector") + Path.DirectorySeparatorChar);

            Assert.Equal("Acme", lookups.CompanyName());
            // The exe path is given relative to the company folder.
            Assert.Equal(Path.Combine("Bin", "bLoyal.Loyalty.exe"), lookups.LoyaltyExeRelativePath());
            // Traced: anchor Toplevel with Actions/a.xml gives Root/Toplevel/Acme/Actions/a.xml,
            // and anchor Root with a.xml gives Root/Toplevel/a.xml, each one folder below its
            // anchor on the base path. The company name Acme, and a name not on the path, both
            // throw DirectoryNotFoundException.
            Assert.Equal(Path.Combine(_root, "Toplevel", "Acme", "Actions", "a.xml"), lookups.ActionXmlTargetPath("Toplevel", Path.Combine("Actions", "a.xml")));
            Assert.Equal(Path.Combine(_root, "Toplevel", "a.xml"), lookups.ActionXmlTargetPath("Root", "a.xml"));
            Assert.Equal("DirectoryNotFoundException", lookups.ActionXmlTargetPath("Acme", "a.xml"));
            Assert.Equal("DirectoryNotFoundException", lookups.ActionXmlTargetPath("Elsewhere", "a.xml"));
        }

        [Fact]
        public void Lookups_OutsideAToplevelTree_FindNothing()
        {
            // The base directory lies above Root, so no Toplevel folder is on its path, and both
            // look-ups give null instead of throwing.
            var lookups = InDomainAt(Path.GetDirectoryName(_root) + Path.DirectorySeparatorChar);

            Assert.Null(lookups.CompanyName());
            Assert.Null(lookups.LoyaltyExeRelativePath());
        }

        /// <summary>
        /// Runs the three look-ups in whichever domain the instance was created in.
        /// ActionXmlTargetPath turns an exception into its type name so the test can compare it as
        /// a plain string.
        /// </summary>
        public class Lookups : MarshalByRefObject
        {
            public string CompanyName() => new ConfigurationRepository().GetCompanyName();

            public string LoyaltyExeRelativePath() => new ConfigurationRepository().GetLoyaltyExeRelativePath();

            public string ActionXmlTargetPath(string anchorFolder, string relativePath)
            {
                try
                {
                    return new ConfigurationRepository().GetActionXmlTargetPath(anchorFolder, relativePath);
                }
                catch (Exception ex)
                {
                    return ex.GetType().Name;
                }
            }
        }
    }
}
