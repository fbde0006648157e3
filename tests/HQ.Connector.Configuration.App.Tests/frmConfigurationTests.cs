/*
 * Tests drive the configuration window end to end on the UI thread. Each test opens the form
 * through WindowDriver, types into named controls and invokes named handlers, waiting on a
 * condition before it asserts on labels, on the message texts collected in driver.Messages and on
 * the settings read back through ConfigurationRepository. Database effects are checked against the
 * SQL server from StandIns, whose STORE database can be described and compared as a whole. Service
 * effects are checked against a state file. Queued Answers and the OnDialog callback decide how
 * prompts and child dialogs are answered, so they must be set before the click that raises them.
 */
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
        /// <summary>
        /// The repository is only used to find and read what the form persisted; the tests never
        /// save through it, so every value it returns came from the window.
        /// </summary>
        private readonly ConfigurationRepository _repository = new ConfigurationRepository();

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test: each window
        /// opens with no saved settings, and the log view first finds no log.
        /// </summary>
        public frmConfigurationTests()
        {
            File.Delete(_repository.ConfigurationFilePath());
            File.Delete(_repository.GetLoggingTxtPath());
        }

        /// <summary>
        /// Only the login domain and the key vary between tests; the domain URL is always
        /// StandIns.LoyaltyUrl, which the lock and provision calls reach.
        /// </summary>
        private static void FillLoyalty(WindowDriver driver, string loginDomain, string apiKey)
        {
            driver.Type("txtLoginDomain", loginDomain);
            driver.Type("txtApiKey", apiKey);
            driver.Type("domainUrltxt", StandIns.LoyaltyUrl);
        }

        /// <summary>
        /// Index 1 of the authentication combo is the SQL login mode, as the Save test reads back
        /// "SQL Server Authentication" after choosing it.
        /// </summary>
        private static void FillDatabase(WindowDriver driver, SqlServer.TdsServer sql, string password)
        {
            driver.Type("txtDBDataSource", StandIns.DataSource(sql));
            driver.Type("databaseNametxt", "STORE");
            // The mode is chosen before the user and password are typed, since index 0 leaves
            // those two boxes read-only.
            driver.Field<ComboBox>("authenticationComboBox").SelectedIndex = 1;
            driver.Type("txtUserId", StandIns.SqlUser);
            driver.Type("txtPassword", password);
        }

        /// <summary>
        /// Waiting for the exact success text lets callers assume the key is stored and the pass
        /// flag is set once this returns.
        /// </summary>
        private static void Lock(WindowDriver driver)
        {
            // Click takes the handler name and a condition to wait on, here the lock success
            // message.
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

                    // A successful lock sets the status label to Pass and the key type to
                    // Connector, and it saves a non-empty access key, a true pass flag and the
                    // domain as typed.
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

                    // The wait is on any message, since the exact text is what the next line
                    // asserts.
                    driver.Click("lockBtn_Click", () => driver.Messages.Any());

                    Assert.Equal(new[] { "API key is not valid for login domain 'acme'." }, driver.Messages);
                    // The pass flag read back stays false after the rejected key.
                    Assert.False(_repository.Get().IS_BLOYAL_SETTINGS_TESTPASS);

                    // An unparsable URL is rejected inline rather than by a message box, so the
                    // click waits on nothing and the error label is checked directly.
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
                    // Clearing the messages leaves only what the connection test itself reports.
                    driver.Messages.Clear();

                    // TestbLoyalConnectionAsync is awaited with the argument true and returns
                    // whether the check passed.
                    Assert.True(driver.Await<bool>("TestbLoyalConnectionAsync", true));
                    Assert.Equal(new[] { "Test Connection Success." }, driver.Messages);

                    // Changing only the login domain after locking makes the check fail, which
                    // shows the locked key is tied to its domain; the status label flips to Fail.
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
                    // Provisioning opens a dialog asking for the login domain; the handler fills
                    // in the same domain and presses OK.
                    driver.OnDialog = dialog =>
                    {
                        dialog.Controls["txtLoginDomain"].Text = "acme";
                        ((Button)dialog.Controls["btnOk"]).PerformClick();
                    };

                    // On the first click the session is new, so the status is Pending. The
                    // half-second pump lets UI work queued after the message run before the
                    // session key is read.
                    driver.Click("provisionBtn_ClickAsync", () => driver.Messages.Any(m => m.StartsWith("Status is Pending")));
                    driver.Pump(System.TimeSpan.FromMilliseconds(500));
                    // The session key has to be saved between clicks, because the second click
                    // checks that same session.
                    var sessionKey = _repository.Get().PROVISION_SESSION_KEY;
                    Assert.False(string.IsNullOrWhiteSpace(sessionKey));

                    using (var client = new HttpClient())
                    {
                        // Requesting the provision page with the session key and an empty
                        // returnUrl completes the session on the loyalty server, which is what
                        // lets the next click report Succeeded.
                        client.GetStringAsync(StandIns.LoyaltyUrl + "/provision?provisionSessionKey=" + sessionKey + "&returnUrl=").Wait();
                    }
                    driver.Click("provisionBtn_ClickAsync", () => driver.Messages.Any(m => m.StartsWith("Status is Succeeded")));
                    driver.Pump(System.TimeSpan.FromMilliseconds(500));

                    // After success the saved API key equals the one the form now shows and
                    // differs from the one typed. The session key is cleared and the pass flag is
                    // set.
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
                // The SQL server outlives both windows, so the second window can load the saved
                // connection and report it as passing.
                using (var sql = StandIns.SqlServer())
                {
                    using (var driver = new WindowDriver())
                    {
                        driver.Show();
                        FillLoyalty(driver, "acme", "acme-api-key");
                        Lock(driver);
                        FillDatabase(driver, sql, StandIns.SqlPassword);
                        // The install run creates the configuration table first, so the INSERT
                        // that follows has a table to fill.
                        driver.Click("bLoyalConfigurationBtn_Click", () => driver.Messages.Any());
                        // The tender codes are put only in the database; the save has to read them
                        // from there into the saved settings.
                        StandIns.Execute(sql, "INSERT INTO bLoyalConfiguration (bLoyalCounterpointGiftCardTenderCode, bLoyalCounterpointLoyaltyTenderCode) VALUES ('GC', 'LOY')");

                        // A successful save closes the window, so the wait is on disposal.
                        driver.Click("SaveConfigurationBtn_Click", () => driver.Window.IsDisposed);
                    }

                    var saved = _repository.Get();
                    Assert.Equal("GC", saved.GiftCardTenderCode);
                    Assert.Equal("LOY", saved.LoyaltyTenderCode);
                    Assert.Equal(StandIns.ConnectionString(sql), saved.DATABASE_CONNECTION_STR);

                    // A fresh window loads everything from the saved file: each field including
                    // the password, both Pass labels, and the assembly version of the form.
                    using (var driver = new WindowDriver())
                    {
                        driver.Show();
                        Assert.Equal("acme", driver.Text("txtLoginDomain"));
                        Assert.Equal("acme-api-key", driver.Text("txtApiKey"));
                        Assert.Equal(StandIns.LoyaltyUrl, driver.Text("domainUrltxt"));
                        Assert.Equal(StandIns.DataSource(sql), driver.Text("txtDBDataSource"));
                        Assert.Equal("STORE", driver.Text("databaseNametxt"));
                        Assert.Equal("SQL Server Authentication", driver.Text("authenticationComboBox"));
                        Assert.Equal(StandIns.SqlUser, driver.Text("txtUserId"));
                        Assert.Equal(StandIns.SqlPassword, driver.Text("txtPassword"));
                        Assert.Equal("Pass", driver.Text("lblbLoyalApiTestValue"));
                        Assert.Equal("Pass", driver.Text("lblDatabaseTestPassVal"));
                        Assert.Equal(typeof(frmConfiguration).Assembly.GetName().Version.ToString(), driver.Text("lblVersion"));
                    }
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
                    // SQL login mode is chosen with the user and password left empty.
                    driver.Field<ComboBox>("authenticationComboBox").SelectedIndex = 1;

                    driver.Click("SaveConfigurationBtn_Click", () => true);

                    // Validation stops the save: the window stays open and no settings file is
                    // written.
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
                    // The queued Cancel answers the close prompt, so the window must stay open.
                    driver.Answers.Enqueue(DialogResult.Cancel);
                    driver.Click("btnCancel_Click", () => driver.Messages.Any());
                    Assert.Equal(new[] { "Do you want to close this window without saving?" }, driver.Messages);
                    Assert.False(driver.Window.IsDisposed);

                    // Returning the domain to empty counts as no change, so the second Cancel
                    // closes without a prompt and no message is shown.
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
                    // The constructor deleted the log, so the first click can only report that
                    // none exists.
                    driver.Click("btnLastSyncResult_Click", () => driver.Messages.Any());
                    Assert.Equal(new[] { "Log file is empty or not available." }, driver.Messages);

                    File.WriteAllText(_repository.GetLoggingTxtPath(), "synced 3 tickets");
                    string shown = null;
                    // The second click opens a dialog whose first control holds the log text; the
                    // handler copies it and closes the dialog so the wait can end.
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
    
        [Fact]
        public void TestDatabaseConnection_PassesWithTheRightPassword_AndShowsTheServersMessageOtherwise()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var sql = StandIns.SqlServer())
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    FillDatabase(driver, sql, "wrong");
                    // In SQL login mode the password box is editable.
                    Assert.False(driver.Field<TextBox>("txtPassword").ReadOnly);

                    // With the wrong password the single message starts with the server's login
                    // failure and the status label reads Fail.
                    driver.Click("testDatabaseConBtn_Click", () => driver.Messages.Any());
                    // Mono's SqlException repeats the server's message on a second line.
                    Assert.StartsWith("Login failed for user 'sa'.", Assert.Single(driver.Messages));
                    Assert.Equal("Fail", driver.Text("lblDatabaseTestPassVal"));

                    driver.Messages.Clear();
                    driver.Type("txtPassword", StandIns.SqlPassword);
                    driver.Click("testDatabaseConBtn_Click", () => driver.Messages.Any());
                    Assert.Equal(new[] { "You have been successfully connected to the database server." }, driver.Messages);
                    Assert.Equal("Pass", driver.Text("lblDatabaseTestPassVal"));

                    // Switching to index 0 makes both the user and password boxes read-only.
                    driver.Field<ComboBox>("authenticationComboBox").SelectedIndex = 0;
                    Assert.True(driver.Field<TextBox>("txtUserId").ReadOnly);
                    Assert.True(driver.Field<TextBox>("txtPassword").ReadOnly);
                }
            });
        }

        [Fact]
        public void AddbLoyalConfiguration_InstallsEveryMigrationAndHook_AndASecondRunKeepsTheStoredCarts()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var sql = StandIns.SqlServer())
                using (var driver = new WindowDriver())
                {
                    driver.Show();
                    FillDatabase(driver, sql, StandIns.SqlPassword);

                    driver.Click("bLoyalConfigurationBtn_Click", () => driver.Messages.Any());

                    Assert.Equal(new[] { "bLoyal Configuration has been updated." }, driver.Messages);
                    // Each migration row becomes a Major.Minor.Revision string, and the strings
                    // are sorted as text, so DatabaseUpdaterTests.AllVersions() must list every
                    // version once in that same order.
                    var store = sql.Server.Databases["STORE"];
                    var versions = store.Tables["bLoyalMigrations"].Rows.Select(r => $"{r["Major"]}.{r["Minor"]}.{r["Revision"]}").OrderBy(v => v);
                    Assert.Equal(DatabaseUpdaterTests.AllVersions(), versions);
                    // Object type "P" in Object is the SQL Server code for a stored procedure.
                    // Together with the columns, tables and history column, these checks cover
                    // what the install must create.
                    Assert.All(new[] { "IsLogging", "bLoyalCounterpointGiftCardTenderCode", "ConfigId", "bLoyalCalculateNoteProductCode", "LoggingApiUrl" },
                        column => Assert.NotNull(store.Tables["bLoyalConfiguration"].Find(column)));
                    Assert.All(new[] { "bLoyalCarts", "bLoyalTransactions", "bLoyalEnabledStations", "bLoyalTransactionGiftAndLoyalty" },
                        table => Assert.True(store.Tables.ContainsKey(table)));
                    Assert.All(new[] { "bLoyal_BEFORE_PS_TE_COMMIT_DOC", "bLoyalFindCustomer", "USER_BEFORE_PS_TE_COMMIT_DOC", "USER_AFTER_PS_TE_COMMIT_DOC", "USER_AFTER_PS_TE_UNCOMMIT_DOC" },
                        procedure => Assert.NotNull(store.Object(procedure, "P")));
                    Assert.NotNull(store.Tables["PS_LWY_HIST_EXT"].Find("USER_BLOYAL_CARTUID"));
                    // A cart row is added before the second run, so matching Describe snapshots
                    // show the rerun neither drops stored data nor changes any object.
                    StandIns.Execute(sql, "INSERT INTO bLoyalCarts (CartUid, DeviceCode) VALUES ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'REG1')");
                    var firstRun = store.Describe();

                    driver.Messages.Clear();
                    driver.Click("bLoyalConfigurationBtn_Click", () => driver.Messages.Any());

                    Assert.Equal(new[] { "bLoyal Configuration has been updated." }, driver.Messages);
                    Assert.Equal(firstRun, store.Describe());
                }
            });
        }

        [Fact]
        public void UninstallbLoyalConfiguration_AsksFirst_ThenRemovesWhatWasInstalled()
        {
            WindowDriver.OnUiThread(() =>
            {
                using (var sql = StandIns.SqlServer())
                using (var driver = new WindowDriver())
                {
                    // The snapshot is taken before any install, so after the uninstall the
                    // database must match its seeded state exactly.
                    var seeded = sql.Server.Databases["STORE"].Describe();
                    driver.Show();
                    FillDatabase(driver, sql, StandIns.SqlPassword);
                    driver.Click("bLoyalConfigurationBtn_Click", () => driver.Messages.Any());
                    var installed = sql.Server.Databases["STORE"].Describe();
                    driver.Messages.Clear();

                    // Answering No must leave the installed database untouched.
                    driver.Answers.Enqueue(DialogResult.No);
                    driver.Click("uninstallBtn_Click", () => driver.Messages.Any());
                    Assert.Equal(installed, sql.Server.Databases["STORE"].Describe());

                    driver.Answers.Enqueue(DialogResult.Yes);
                    // With Yes the click waits for three messages and only the last is checked,
                    // the uninstall confirmation.
                    driver.Click("uninstallBtn_Click", () => driver.Messages.Count == 3);
                    Assert.Equal("bLoyal Configuration has been uninstalled.", driver.Messages.Last());
                    Assert.Equal(seeded, sql.Server.Databases["STORE"].Describe());
                }
            });
        }
    
        [Fact]
        public void DataSyncService_StartShowsTheNextSyncTime_TheRefreshKeepsIt_AndStopClearsIt()
        {
            WindowDriver.OnUiThread(() =>
            {
                // A unique temporary directory is handed over through SERVICE_STANDIN_DIR; the
                // state file inside it reads Running or Stopped after the service buttons.
                var services = Path.Combine(Path.GetTempPath(), "services-" + System.Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(services);
                System.Environment.SetEnvironmentVariable("SERVICE_STANDIN_DIR", services);
                var state = Path.Combine(services, "bLoyal.FentaLiaBackofficeConnector.service");
                using (var sql = StandIns.SqlServer())
                {
                    using (var driver = new WindowDriver())
                    {
                        driver.Show();
                        FillLoyalty(driver, "acme", "acme-api-key");
                        Lock(driver);
                        FillDatabase(driver, sql, StandIns.SqlPassword);
                        // Settings are saved first, because the second window enables the start
                        // button from them.
                        driver.Click("SaveConfigurationBtn_Click", () => driver.Window.IsDisposed);
                    }

                    using (var driver = new WindowDriver())
                    {
                        driver.Show();
                        Assert.True(driver.Field<Button>("serviceStartbtn").Enabled);

                        driver.Click("serviceStartbtn_Click", () => driver.Text("lblNextSyncTimeVal") != string.Empty);
                        Assert.Equal("Running", File.ReadAllText(state));
                        Assert.Equal("Next Sync Time:", driver.Text("lblNextSyncTime"));
                        Assert.True(System.DateTime.Parse(driver.Text("lblNextSyncTimeVal")) > System.DateTime.Now);

                        // The label is emptied and a TextChanged handler records the thread that
                        // sets it. timer_Elapsed is then called with a null sender and null args,
                        // and pumping until the text returns lets the refresh finish. The thread
                        // check shows the label was updated on the UI thread.
                        driver.Field<Label>("lblNextSyncTimeVal").Text = string.Empty;
                        var refreshedOn = 0;
                        driver.Field<Label>("lblNextSyncTimeVal").TextChanged += (sender, e) => refreshedOn = System.Threading.Thread.CurrentThread.ManagedThreadId;
                        driver.Call("timer_Elapsed", null, null);
                        driver.PumpUntil(() => driver.Text("lblNextSyncTimeVal") != string.Empty);
                        Assert.Equal("Next Sync Time:", driver.Text("lblNextSyncTime"));
                        Assert.Equal(System.Threading.Thread.CurrentThread.ManagedThreadId, refreshedOn);

                        // Stopping writes Stopped, clears both labels and raises no message.
                        driver.Click("serviceStopbtn_Click", () => true);
                        Assert.Equal("Stopped", File.ReadAllText(state));
                        Assert.Equal(string.Empty, driver.Text("lblNextSyncTime"));
                        Assert.Equal(string.Empty, driver.Text("lblNextSyncTimeVal"));
                        Assert.Empty(driver.Messages);
                    }
                }
                // Recursive delete removes the temporary directory together with its state file.
                Directory.Delete(services, true);
            });
        }
    }
}
