using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using HQ.Connector.Configuration.App.Helper;
using Xunit;

namespace HQ.Connector.Configuration.App.Tests
{
    public class frmConfigurationTests
    {
        private readonly ConfigurationRepository _repository = new ConfigurationRepository();

        public frmConfigurationTests()
        {
            File.Delete(_repository.ConfigurationFilePath());
            File.Delete(_repository.GetLoggingTxtPath());
        }

        private static void FillLoyalty(WindowDriver driver, string loginDomain, string apiKey)
        {
            driver.Type("txtLoginDomain", loginDomain);
            driver.Type("txtApiKey", apiKey);
            driver.Type("domainUrltxt", StandIns.LoyaltyUrl);
        }

        private static void Lock(WindowDriver driver)
        {
            driver.Click("lockBtn_Click", () => driver.Messages.Contains("API key locked successfully."));
        }

        [Fact]
        public void Lock_StoresTheAccessKeyAndThePassFlag()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    FillLoyalty(driver, "acme", "acme-api-key");

                    Lock(driver);

                    Assert.Equal("Pass", driver.Text("lblbLoyalApiTestValue"));
                    Assert.Equal("Connector", driver.Text("lblKeyTypeText"));
                    var saved = _repository.Get();
                    Assert.False(string.IsNullOrWhiteSpace(saved.ACCESS_KEY));
                    Assert.True(saved.IS_BLOYAL_SETTINGS_TESTPASS);
                    Assert.Equal("acme", saved.LOGIN_DOMAIN);
                }
            });
        }

        [Fact]
        public void Lock_WithAWrongApiKeyOrDomainUrl_ShowsWhyAndFails()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    FillLoyalty(driver, "acme", "wrong-key");

                    driver.Click("lockBtn_Click", () => driver.Messages.Any());

                    Assert.Equal(new[] { "API key is not valid for login domain 'acme'." }, driver.Messages);
                    Assert.False(_repository.Get().IS_BLOYAL_SETTINGS_TESTPASS);

                    driver.Type("domainUrltxt", "not a url");
                    driver.Click("lockBtn_Click", () => true);
                    Assert.True(driver.Field<Label>("domainUrlErrorMsg").Visible);
                    Assert.Equal("Please enter valid domain url.", driver.Text("domainUrlErrorMsg"));
                }
            });
        }

        [Fact]
        public void TestbLoyalConnection_PassesForTheLockedLoginDomainOnly()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    FillLoyalty(driver, "acme", "acme-api-key");
                    Lock(driver);
                    driver.Messages.Clear();

                    Assert.True(driver.Await<bool>("TestbLoyalConnectionAsync", true));
                    Assert.Equal(new[] { "Test Connection Success." }, driver.Messages);

                    driver.Type("txtLoginDomain", "contoso");
                    Assert.False(driver.Await<bool>("TestbLoyalConnectionAsync", true));
                    Assert.Equal("Login Domain 'contoso' not valid.", driver.Messages.Last());
                    Assert.Equal("Fail", driver.Text("lblbLoyalApiTestValue"));
                }
            });
        }

        [Fact]
        public void Provision_SucceedsOnceTheSnippetPageIsDone_AndSavesTheNewKeys()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    FillLoyalty(driver, "acme", "acme-api-key");
                    driver.OnDialog = dialog =>
                    {
                        dialog.Controls["txtLoginDomain"].Text = "acme";
                        ((Button)dialog.Controls["btnOk"]).PerformClick();
                    };

                    driver.Click("provisionBtn_ClickAsync", () => driver.Messages.Any(m => m.StartsWith("Status is Pending")));
                    driver.Pump(System.TimeSpan.FromMilliseconds(500));
                    var sessionKey = _repository.Get().PROVISION_SESSION_KEY;
                    Assert.False(string.IsNullOrWhiteSpace(sessionKey));

                    using (var client = new HttpClient())
                    {
                        client.GetStringAsync(StandIns.LoyaltyUrl + "/provision?provisionSessionKey=" + sessionKey + "&returnUrl=").Wait();
                    }
                    driver.Click("provisionBtn_ClickAsync", () => driver.Messages.Any(m => m.StartsWith("Status is Succeeded")));
                    driver.Pump(System.TimeSpan.FromMilliseconds(500));

                    var saved = _repository.Get();
                    Assert.Equal(driver.Text("txtApiKey"), saved.API_KEY);
                    Assert.NotEqual("acme-api-key", saved.API_KEY);
                    Assert.False(string.IsNullOrWhiteSpace(saved.ACCESS_KEY));
                    Assert.True(string.IsNullOrWhiteSpace(saved.PROVISION_SESSION_KEY));
                    Assert.True(saved.IS_BLOYAL_SETTINGS_TESTPASS);
                }
            });
        }

        [Fact]
        public void Save_WritesTheSettingsThatANewWindowLoads()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    FillLoyalty(driver, "acme", "acme-api-key");
                    Lock(driver);
                    driver.Type("txtDBDataSource", "127.0.0.1,1");
                    driver.Type("databaseNametxt", "STORE");
                    driver.Field<ComboBox>("authenticationComboBox").SelectedIndex = 1;
                    driver.Type("txtUserId", "sa");
                    driver.Type("txtPassword", "secret");

                    driver.Click("SaveConfigurationBtn_Click", () => driver.Window.IsDisposed);
                }

                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    Assert.Equal("acme", driver.Text("txtLoginDomain"));
                    Assert.Equal("acme-api-key", driver.Text("txtApiKey"));
                    Assert.Equal(StandIns.LoyaltyUrl, driver.Text("domainUrltxt"));
                    Assert.Equal("127.0.0.1,1", driver.Text("txtDBDataSource"));
                    Assert.Equal("STORE", driver.Text("databaseNametxt"));
                    Assert.Equal("SQL Server Authentication", driver.Text("authenticationComboBox"));
                    Assert.Equal("sa", driver.Text("txtUserId"));
                    Assert.Equal("secret", driver.Text("txtPassword"));
                    Assert.Equal("Pass", driver.Text("lblbLoyalApiTestValue"));
                    Assert.Equal("Fail", driver.Text("lblDatabaseTestPassVal"));
                    Assert.Equal(typeof(frmConfiguration).Assembly.GetName().Version.ToString(), driver.Text("lblVersion"));
                }
            });
        }

        [Fact]
        public void Save_WithSqlLoginButNoUserOrPassword_DoesNotSave()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    driver.Field<ComboBox>("authenticationComboBox").SelectedIndex = 1;

                    driver.Click("SaveConfigurationBtn_Click", () => true);

                    Assert.False(driver.Window.IsDisposed);
                    Assert.False(File.Exists(_repository.ConfigurationFilePath()));
                }
            });
        }

        [Fact]
        public void Cancel_ClosesAtOnceWhenNothingChanged_AndAsksFirstWhenSomethingDid()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    driver.Type("txtLoginDomain", "acme");
                    driver.Answers.Enqueue(DialogResult.Cancel);
                    driver.Click("btnCancel_Click", () => driver.Messages.Any());
                    Assert.Equal(new[] { "Do you want to close this window without saving?" }, driver.Messages);
                    Assert.False(driver.Window.IsDisposed);

                    driver.Type("txtLoginDomain", string.Empty);
                    driver.Messages.Clear();
                    driver.Click("btnCancel_Click", () => driver.Window.IsDisposed);
                    Assert.Empty(driver.Messages);
                }
            });
        }

        [Fact]
        public void ViewDataSyncLogs_ShowsTheLogFile_OrSaysThereIsNone()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    driver.Click("btnLastSyncResult_Click", () => driver.Messages.Any());
                    Assert.Equal(new[] { "Log file is empty or not available." }, driver.Messages);

                    File.WriteAllText(_repository.GetLoggingTxtPath(), "synced 3 tickets");
                    string shown = null;
                    driver.OnDialog = dialog =>
                    {
                        shown = dialog.Controls[0].Text;
                        dialog.Close();
                    };
                    driver.Click("btnLastSyncResult_Click", () => shown != null);
                    Assert.Equal("synced 3 tickets", shown);
                }
            });
        }
    }
}
