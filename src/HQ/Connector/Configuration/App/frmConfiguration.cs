/*
 * Runs a Windows Forms settings window for a connector. On load it copies saved settings from the
 * shared Configurations object into the fields and re-runs the connection tests it needs. Two
 * tests, one against the loyalty service and one against a SQL Server database, write their pass
 * flags and key type straight into that shared object; Save and Lock read those values back after
 * awaiting a test. When both tests pass and a login domain and access key exist, a one-minute
 * timer drives a BackgroundWorker that runs a Windows service status check on the window's thread.
 * Other buttons start or stop the service, lock a new access key, provision a new API key through
 * a browser flow, add or remove database objects, and show the sync log.
 */
using Backoffice.Connector.Configuration.App;
using Backoffice.Connector.Configuration.App.DatabaseUpdates;
using bLoyal.Commands;
using bLoyal.Connectors;
using bLoyal.Connectors.Grid;
using HQ.Connector.Configuration.App.Helper;
using HQ.Connector.Configuration.App.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace HQ.Connector.Configuration.App
{
    /// <summary>
    /// Holds the designer-built controls plus a few fields of working state. Most handlers catch
    /// their own exceptions and report them through a message box or a label, so failures do not
    /// leave the UI thread.
    /// </summary>
    public class frmConfiguration : Form
    {
        #region Local Variable Declaration

        /// <summary>
        /// Composite format for SQL Server authentication: {0} server, {1} database, {2} user ID,
        /// {3} password. For example, server "SQL01", database "DB", user "user1" and password
        /// "pw1" give "Data Source=SQL01;Initial Catalog=DB;User ID=user1;Password=pw1".
        /// </summary>
        private const string _DATABASE_CONNECTION_STR_FRM = "Data Source={0};Initial Catalog={1};User ID={2};Password={3}";
        /// <summary>
        /// Access key sent with every grid call. Load fills it from the saved settings, and a
        /// successful lock or provisioning replaces it. When it is blank on load, the test button
        /// is disabled.
        /// </summary>
        string _bLoyalAccessApiKey = string.Empty;

        /// <summary>
        /// Working settings object. The test methods set IS_BLOYAL_SETTINGS_TESTPASS,
        /// IS_NCR_DATABASE_SETTINGS_TESTPASS and API_KEY_TYPE on it in place, before anything is
        /// saved. Later steps in the same click read those values back.
        /// </summary>
        Configurations _configurations = Configurations.Instance;
        /// <summary>
        /// Creates the settings file, saves a ConfigurationMember, supplies the log file path, and
        /// is handed to BackofficeUpdateHandler for database changes.
        /// </summary>
        private ConfigurationRepository _configurationRepository = new ConfigurationRepository();
        /// <summary>
        /// Created by BackgroundCheckInWorker. timer_Elapsed checks its IsBusy flag so that at most
        /// one status check runs at a time.
        /// </summary>
        private BackgroundWorker _worker;

        #endregion

        public frmConfiguration()
        {
            try
            {
                this.MaximizeBox = false;
                // An exception while building the controls is shown in a message box, and the
                // constructor still returns.
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Fills the controls first and shows the saved Pass/Fail state. It then re-tests silently
        /// where the saved state calls for it, and last decides whether the service may run, using
        /// the flags as those re-tests left them.
        /// </summary>
        private async void frmConfiguration_Load(object sender, EventArgs e)
        {
            try
            {
                GetVersion();
                domainUrlErrorMsg.Visible = false;

                _bLoyalAccessApiKey = _configurations.ACCESS_KEY;
                txtLoginDomain.Text = _configurations.LOGIN_DOMAIN;
                txtApiKey.Text = _configurations.API_KEY;
                lblKeyTypeText.Text = _configurations.API_KEY_TYPE;
                txtDBDataSource.Text = _configurations.DATASOURCE;
                databaseNametxt.Text = _configurations.DATABASENAME;
                txtUserId.Text = _configurations.USERID;
                txtPassword.Text = _configurations.PASSWORD;
                // Index 0 is "Windows Authentication" and index 1 is "SQL Server Authentication",
                // matching the order of the designer's Items list. Setting the index raises
                // SelectedIndexChanged, which sets whether the user ID and password boxes are
                // read-only.
                authenticationComboBox.SelectedIndex = _configurations.IS_WINDOWS_AUTH ? 0 : 1;
                authenticationComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                domainUrltxt.Text = _configurations.DEFAULT_DOMAINURL;

                // These labels show the saved flags. The silent re-tests below may overwrite both
                // the labels and the flags.
                lblbLoyalApiTestValue.Text = _configurations.IS_BLOYAL_SETTINGS_TESTPASS ? "Pass" : "Fail";
                lblbLoyalApiTestValue.ForeColor = _configurations.IS_BLOYAL_SETTINGS_TESTPASS ? Color.Green : Color.Red;
                lblDatabaseTestPassVal.Text = _configurations.IS_NCR_DATABASE_SETTINGS_TESTPASS ? "Pass" : "Fail";
                lblDatabaseTestPassVal.ForeColor = _configurations.IS_NCR_DATABASE_SETTINGS_TESTPASS ? Color.Green : Color.Red;

                // Either missing condition disables testing. Only a successful lock turns the
                // button back on.
                if (string.IsNullOrWhiteSpace(_bLoyalAccessApiKey))
                {
                    btnTestbLoyalConnection.Enabled = false;
                }
                if (!_configurations.IS_BLOYAL_SETTINGS_TESTPASS)
                {
                    btnTestbLoyalConnection.Enabled = false;
                }

                // The button being enabled already means a key exists and the saved test passed,
                // so the extra condition here is a blank key type. The silent test fills
                // lblKeyTypeText; if it fails, the shared pass flag becomes false and the check
                // below stops the service.
                if (_configurations.IS_BLOYAL_SETTINGS_TESTPASS && string.IsNullOrWhiteSpace(_configurations.API_KEY_TYPE) && btnTestbLoyalConnection.Enabled)
                {
                    // ConfigureAwait(true) resumes on the window's thread, which the control
                    // updates after each await need; false would make them run on a pool thread.
                    await TestbLoyalConnectionAsync(false).ConfigureAwait(true);
                }
                if (_configurations.IS_NCR_DATABASE_SETTINGS_TESTPASS)
                {
                    // Resets the shared database flag and sets it again only on success, so the
                    // check below sees the result of this run, not the saved value.
                    TestDatabaseConnection(false);
                }
                // Example: the loyalty flag is true but the database re-test just failed. The
                // condition is true, so both service buttons are disabled and a stop is requested
                // even though the saved file said Pass.
                if (!_configurations.IS_BLOYAL_SETTINGS_TESTPASS || !_configurations.IS_NCR_DATABASE_SETTINGS_TESTPASS)
                {
                    serviceStartbtn.Enabled = false;
                    serviceStopbtn.Enabled = false;
                    StopService();
                }
                else
                {
                    // Status polling needs both values because each check-in resolves URLs from
                    // the login domain and authenticates with the access key.
                    if (!string.IsNullOrWhiteSpace(_configurations.LOGIN_DOMAIN) && !string.IsNullOrWhiteSpace(_configurations.ACCESS_KEY))
                    {
                        await GetServiceStatusAsync().ConfigureAwait(true);
                        // Load runs once per window, so one timer and one worker are created for
                        // its lifetime.
                        BackgroundCheckInWorker();
                    }
                    else
                    {
                        serviceStartbtn.Enabled = false;
                        serviceStopbtn.Enabled = false;
                        StopService();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Picks the UI state from the service status. Running triggers a check-in that fetches the
        /// next sync time, StartPending shows "Starting...", and Stopped highlights Start in green.
        /// Any other status leaves the controls as they were. Exceptions, including those from the
        /// check-in, go to the caption label instead of a dialog, so the periodic check never opens
        /// message boxes.
        /// </summary>
        private async Task GetServiceStatusAsync()
        {
            try
            {
                // The constructor does not look the service up. Reading Status throws
                // InvalidOperationException when no service by that name is installed, and the
                // catch below shows that message.
                ServiceController sc = new ServiceController("bLoyal.FentaLiaBackofficeConnector");
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    await ConnectorCheckInAsync().ConfigureAwait(true);
                }
                else if (sc.Status == ServiceControllerStatus.StartPending)
                {
                    serviceStopbtn.BackColor = Color.Red;
                    serviceStartbtn.BackColor = Color.Gray;
                    lblNextSyncTime.Text = "Next Sync Time:";
                    lblNextSyncTimeVal.Text = "Starting...";
                }
                else if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    serviceStartbtn.BackColor = Color.Green;
                    serviceStopbtn.BackColor = Color.Gray;
                    lblNextSyncTime.Text = string.Empty;
                    lblNextSyncTimeVal.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                lblNextSyncTime.Text = ex.Message;
                lblNextSyncTimeVal.Text = string.Empty;
            }
        }

        /// <summary>
        /// Colours mark the service as running before any network call. It then resolves the
        /// service URLs without dialogs and asks the grid service for the next sync time. When
        /// GetServiceURLAsync returns null, reading GridApiUrl throws, and GetServiceStatusAsync
        /// shows that message in the caption label.
        /// </summary>
        private async Task ConnectorCheckInAsync()
        {
            serviceStopbtn.BackColor = Color.Red;
            serviceStartbtn.BackColor = Color.Gray;

            var serviceUrls = await GetServiceURLAsync(txtLoginDomain.Text, GetDomainURL(), false).ConfigureAwait(true);
            // A new HttpClient is built for each check-in and authenticated with the current
            // access key.
            GridService gridService = new GridService(new HttpClient(), serviceUrls.GridApiUrl, _bLoyalAccessApiKey);

            ConnectorCheckinResponse response = await gridService.ConnectorCheckinAsync().ConfigureAwait(true);
            // A null response is turned into an exception so the caller reports it in the label
            // like any other failure.
            if (response == null)
            {
                throw new Exception("bLoyal ConnectorCheckinAsync API is returning null.");
            }
            if (response.NextSyncTime != null)
            {
                lblNextSyncTime.Text = "Next Sync Time:";
                // NextSyncTime is nullable. A value is shown in the machine's local time,
                // formatted for the current culture, and no value clears both labels.
                lblNextSyncTimeVal.Text = response.NextSyncTime.Value.ToLocalTime().ToString();
            }
            else
            {
                lblNextSyncTime.Text = string.Empty;
                lblNextSyncTimeVal.Text = string.Empty;
            }
        }

        /// <summary>
        /// Builds a fresh worker and a System.Timers.Timer. That timer raises Elapsed on
        /// thread-pool threads, which is why worker_DoWork marshals the status check back to the
        /// window with Invoke. Each call replaces _worker and starts another timer.
        /// </summary>
        public void BackgroundCheckInWorker()
        {
            try
            {
                _worker = new BackgroundWorker();
                _worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                // 60000 ms is one minute. AutoReset defaults to true, so Elapsed repeats every
                // minute until the timer is stopped.
                System.Timers.Timer timer = new System.Timers.Timer(60000);
                timer.Elapsed += new ElapsedEventHandler(this.timer_Elapsed); // Call timer_Elapsed method when Elapsed
                // event got raised for timer object
                timer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private async void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This skips the check when the saved configuration lacks the login domain or the
            // access key.
            // The check reads and writes the window's controls, so it runs on the window's thread.
            if (IsHandleCreated && _configurations != null && !string.IsNullOrWhiteSpace(_configurations.LOGIN_DOMAIN) && !string.IsNullOrWhiteSpace(_configurations.ACCESS_KEY))
            {
                // Invoke returns the started Task typed as object, so it is cast before being
                // awaited. GetServiceStatusAsync catches its own exceptions.
                await ((Task)Invoke(new Func<Task>(GetServiceStatusAsync))).ConfigureAwait(true);
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // RunWorkerAsync throws InvalidOperationException on a busy worker, so a tick that
                // arrives mid-run is dropped rather than queued.
                if (!_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Get the assembly version information.
        /// </summary>
        public void GetVersion()
        {
            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                    lblVersion.Text = version.ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Cancel click event to exit from the Configuration.App form.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // Builds a fresh Configurations object and asks IsEqual whether the form's current
                // values match it. A match closes at once, and any difference asks first.
                Configurations objConfigurations = new Configurations();
                var configurationData = GetInfo();
                if (objConfigurations.IsEqual(configurationData))
                {
                    Close();
                }
                else
                {
                    // OK closes without saving. Cancel returns and leaves the window open with its
                    // edits.
                    if (MessageBox.Show("Do you want to close this window without saving?", "Cancel", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk).Equals(DialogResult.Cancel))
                        return;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Snapshots the form into a new ConfigurationMember for saving or comparing. The pass
        /// flags and tender codes are not set here, so callers fill them in. If a step throws, the
        /// message is shown and the partly filled object is still returned.
        /// </summary>
        private ConfigurationMember GetInfo()
        {
            ConfigurationMember configurationData = new ConfigurationMember();
            try
            {
                configurationData.ACCESS_KEY = _bLoyalAccessApiKey;
                configurationData.LOGIN_DOMAIN = txtLoginDomain.Text;
                configurationData.API_KEY = txtApiKey.Text;
                configurationData.DOMAIN_URL = domainUrltxt.Text;
                // The provisioning session key comes from the shared object, not a control. A null
                // object or key becomes "", so a session cleared by provisioning is saved as
                // blank.
                configurationData.PROVISION_SESSION_KEY = _configurations?.PROVISION_SESSION_KEY ?? "";
                configurationData.API_KEY_TYPE = lblKeyTypeText.Text;
                // Copied from the shared object, where the add and remove configuration buttons
                // set it.
                configurationData.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED = _configurations.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED;
                // Stays blank unless both server and database are filled.
                // GetGiftAndLoyaltyTenderCodes then returns blank codes.
                configurationData.DATABASE_CONNECTION_STR = string.Empty;
                if (!string.IsNullOrWhiteSpace(txtDBDataSource.Text) && !string.IsNullOrWhiteSpace(databaseNametxt.Text))
                {
                    string connectionString;
                    // Compares against the display text of the first combo item. Changing that
                    // item's text in the designer would send every such check down the SQL Server
                    // authentication branch. Example with Windows auth, server "SQL01", database
                    // "DB": "Data Source=SQL01;Initial Catalog=DB;Integrated Security=True;".
                    if (authenticationComboBox.SelectedItem.ToString() == "Windows Authentication")
                    {
                        connectionString = $"Data Source={txtDBDataSource.Text};Initial Catalog={databaseNametxt.Text};Integrated Security=True;";
                    }
                    else
                    {
                        // Create the connection string 

                        connectionString = string.Format(_DATABASE_CONNECTION_STR_FRM, txtDBDataSource.Text, databaseNametxt.Text, txtUserId.Text, txtPassword.Text);
                    }

                    configurationData.DATABASE_CONNECTION_STR = connectionString;
                }
                configurationData.DATASOURCE = txtDBDataSource.Text;
                configurationData.DATABASENAME = databaseNametxt.Text;
                configurationData.USERID = txtUserId.Text;
                configurationData.PASSWORD = txtPassword.Text;
                // The same text comparison as above decides the saved authentication mode.
                configurationData.IS_WINDOWS_AUTH = authenticationComboBox.SelectedItem.ToString() == "Windows Authentication";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return configurationData;
        }

        #region Default Method area

        /// <summary>
        /// Reads two tender codes from a configuration table in the named database. Blank inputs
        /// return ("", "") without connecting. Any exception is swallowed, so the caller gets
        /// blanks, or whatever values were read before the failure.
        /// </summary>
        private (string giftTender, string loyaltyTender) GetGiftAndLoyaltyTenderCodes(string connectionString, string DatabaseName)
        {
            string giftTender = string.Empty;
            string loyaltyTender = string.Empty;
            if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(DatabaseName))
            {
                return (giftTender, loyaltyTender);
            }
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // A database name cannot be a SQL parameter, so it is bracket-quoted with each
                    // ']' doubled. For example, "My]DB" becomes "[My]]DB]".
                    string cmdText = "SELECT bLoyalCounterpointGiftCardTenderCode, bLoyalCounterpointLoyaltyTenderCode FROM ["
                        + DatabaseName.Replace("]", "]]") + "].[dbo].[bLoyalConfiguration];";
                    using (SqlCommand cmd = new SqlCommand(cmdText, conn))
                    {
                        conn.Open();
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            // Every row overwrites the pair, so with several rows the last one
                            // read wins. A DBNull column becomes "" through ToString.
                            while (rdr.Read())
                            {
                                giftTender = rdr["bLoyalCounterpointGiftCardTenderCode"].ToString();
                                loyaltyTender = rdr["bLoyalCounterpointLoyaltyTenderCode"].ToString();
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
            return (giftTender, loyaltyTender);
        }



        #endregion

        #region bLoyal button Event

        /// <summary>
        /// Locks the connector to a newly issued access key. It validates the domain URL, confirms
        /// a replacement when a key exists, requests a key (which also runs a silent connection
        /// test), and saves only when a key came back and the shared pass flag is set.
        /// </summary>
        private async void lockBtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Validate Domain URL
                if (!ValidDomainURL())
                {
                    return;
                }
                // Disabled while locking. Only the success path below enables it again.
                btnTestbLoyalConnection.Enabled = false;
                // Confirm Connect to different device
                if (!string.IsNullOrWhiteSpace(_bLoyalAccessApiKey))
                {
                    // A key already exists, so the user must press OK to replace it. Any other
                    // answer returns without requesting a key.
                    if (!MessageBox.Show("Connector is already locked. Are you sure you want to connect to a different device?", "Device Lock Confirmation", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk).Equals(DialogResult.OK))
                        return;
                }
                // Creates the settings file before any save that follows.
                _configurationRepository.CreateConnectorSettingFile();
                //Create a new access key and save it                
                string accessKey = await CreatebLoyalAccessKeyAsync().ConfigureAwait(true);
                // This fails when no new key was issued, or when the connection test with the new
                // key failed. GetAccessKeyAsync has already shown why no key was issued.
                if (string.IsNullOrWhiteSpace(accessKey) || string.IsNullOrWhiteSpace(_bLoyalAccessApiKey) || !_configurations.IS_BLOYAL_SETTINGS_TESTPASS)
                {
                    lblbLoyalApiTestValue.Text = "Fail";
                    lblbLoyalApiTestValue.ForeColor = Color.Red;
                    return;
                }
                // GetInfo picks up the new key because GetAccessKeyAsync already stored it in
                // _bLoyalAccessApiKey. The pass flag is set explicitly because GetInfo leaves it
                // at its default.
                var configurationData = GetInfo();
                configurationData.IS_BLOYAL_SETTINGS_TESTPASS = true;
                _configurationRepository.SaveConfiguration(configurationData);
                MessageBox.Show("API key locked successfully.");
                btnTestbLoyalConnection.Enabled = true;
                lblbLoyalApiTestValue.Text = "Pass";
                lblbLoyalApiTestValue.ForeColor = Color.Green;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                lblbLoyalApiTestValue.Text = "Fail";
                lblbLoyalApiTestValue.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Clears the domain URL error text and requests a key using the login domain and API key
        /// as typed. An exception is shown and an empty string returned, which lockBtn_Click treats
        /// as failure.
        /// </summary>
        private async Task<string> CreatebLoyalAccessKeyAsync()
        {
            var accessKey = string.Empty;
            try
            {
                domainUrlErrorMsg.Text = string.Empty;
                accessKey = await GetAccessKeyAsync(txtLoginDomain.Text, txtApiKey.Text).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return accessKey;
        }

        /// <summary>
        /// Resolves the service URLs with dialogs enabled and returns "" when they cannot be found.
        /// It then asks KeyDispenser for a connector access key using the API key. A blank key
        /// throws and is reported below. On any exception the return value is "", but a key already
        /// stored in _bLoyalAccessApiKey stays there.
        /// </summary>
        private async Task<string> GetAccessKeyAsync(string loginDomain, string apiKey)
        {
            var accessKey = string.Empty;
            try
            {
                string DOMAIN_URL = GetDomainURL();
                var serviceUrls = await GetServiceURLAsync(loginDomain, DOMAIN_URL, true).ConfigureAwait(true);
                if (serviceUrls == null)
                {
                    return accessKey;
                }
                KeyDispenser dispenser = new KeyDispenser(new HttpClient(), loginDomain, serviceUrls.GridApiUrl);

                accessKey = await dispenser.GetAccessKeyAsync(Constants.BLOYAL_POS_CONNECTOR_KEY, apiKey).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(accessKey))
                {
                    throw new Exception("bLoyal AccessKey is not getting.");
                }
                _bLoyalAccessApiKey = accessKey;
                // The result is checked by lockBtn_Click through the pass flag. The test updates the
                // status label, the pass flag and the key type by itself.
                await TestbLoyalConnectionAsync(false).ConfigureAwait(true);
            }
            catch (ApiException ex)
            {
                // Both catch blocks report the same way: the message, plus ", " and the inner
                // message when there is one.
                if (ex.InnerException != null)
                {
                    MessageBox.Show(ex.Message + ", " + ex.InnerException.Message);
                }
                else
                {
                    MessageBox.Show(ex.Message);
                }
                accessKey = string.Empty;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    MessageBox.Show(ex.Message + ", " + ex.InnerException.Message);
                }
                else
                {
                    MessageBox.Show(ex.Message);
                }
                accessKey = string.Empty;
            }
            return accessKey;
        }

        private string GetDomainURL()
        {
            string DOMAIN_URL = (_configurations != null && !string.IsNullOrWhiteSpace(_configurations.DOMAIN_URL)) ? _configurations.DOMAIN_URL : "https://domain.bloyal.com";
            DOMAIN_URL = !string.IsNullOrWhiteSpace(domainUrltxt.Text) ? domainUrltxt.Text : DOMAIN_URL;
            return DOMAIN_URL;
        }

        /// <summary>
        /// Returns null on any failure, so callers must check the result. showWarning only decides
        /// whether a dialog appears. A null result is turned into an exception so it is reported
        /// the same way.
        /// </summary>
        private async Task<ServiceUrls> GetServiceURLAsync(string loginDomain, string domainURL, bool showWarning)
        {
            try
            {
                var response = await bLoyalService.GetServiceUrlsAsync(new HttpClient(), loginDomain, domainURL).ConfigureAwait(true);
                if (response == null)
                {
                    throw new Exception("bLoyal ServiceUrls is returning null.");
                }
                return response;
            }
            catch (ApiException ex)
            {
                if (showWarning)
                {
                    if (ex.InnerException != null)
                    {
                        MessageBox.Show(ex.Message + ", " + ex.InnerException.Message);
                    }
                    else
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                if (showWarning)
                {
                    if (ex.InnerException != null)
                    {
                        MessageBox.Show(ex.Message + ", " + ex.InnerException.Message);
                    }
                    else
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A blank box passes, because GetDomainURL then falls back to a saved or default URL. An
        /// unparsable value shows the error text, focuses the box and colours it, and returns
        /// false.
        /// </summary>
        private bool ValidDomainURL()
        {
            bool flag = true;
            // Validate Domain URL
            if (!string.IsNullOrWhiteSpace(domainUrltxt.Text))
            {
                if (ValidateDomainURL())
                {
                    lblCustomSnippetURL.Text = string.Empty;
                    domainUrlErrorMsg.Visible = false;
                }
                else
                {
                    domainUrlErrorMsg.Visible = true;
                    domainUrlErrorMsg.Text = "Please enter valid domain url.";
                    domainUrltxt.Select();
                    domainUrltxt.BackColor = Color.LightCoral;
                    flag = false;
                }
            }

            return flag;
        }

        /// <summary>
        /// Domain URL is valid or not
        /// </summary>        
        private bool ValidateDomainURL()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(domainUrltxt.Text))
                {
                    new Uri(domainUrltxt.Text);
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Runs the same test as the silent paths, but with dialogs for every outcome.
        /// </summary>
        private async void btnTestbLoyalConnection_Click(object sender, EventArgs e)
        {
            try
            {
                await TestbLoyalConnectionAsync(true).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// The shared pass flag is cleared first, so every early exit or exception leaves it false.
        /// A pass needs service URLs, a non-blank access key and login domain, non-null context
        /// info, and a context login domain that matches the box. On a pass it stores the key type
        /// in both the shared object and the label and returns true. Failures that reach the end
        /// mark the label Fail.
        /// </summary>
        private async Task<bool> TestbLoyalConnectionAsync(bool showWarning)
        {
            _configurations.IS_BLOYAL_SETTINGS_TESTPASS = false;
            try
            {
                // Validate Domain URL
                if (!ValidDomainURL())
                {
                    return false;
                }


                var serviceUrls = await GetServiceURLAsync(txtLoginDomain.Text, GetDomainURL(), showWarning).ConfigureAwait(true);
                if (serviceUrls != null && !string.IsNullOrWhiteSpace(_bLoyalAccessApiKey) && !string.IsNullOrWhiteSpace(txtLoginDomain.Text))
                {
                    ContextInfo contextInfo = await GetConnectorContextInfoAsync(serviceUrls).ConfigureAwait(true);
                    if (contextInfo == null)
                    {
                        if (showWarning)
                        {
                            MessageBox.Show("Test Connection Failure");
                        }
                    }
                    else if (!contextInfo.LoginDomain.ToLower().Equals(txtLoginDomain.Text.ToLower()))
                    {
                        if (showWarning)
                        {
                            MessageBox.Show("Login Domain '" + txtLoginDomain.Text + "' not valid.");
                        }
                    }
                    else
                    {
                        _configurations.IS_BLOYAL_SETTINGS_TESTPASS = true;
                        _configurations.API_KEY_TYPE = contextInfo.KeyType.ToString();
                        lblKeyTypeText.Text = contextInfo.KeyType.ToString();
                        if (showWarning)
                        {
                            MessageBox.Show("Test Connection Success.");
                        }


                        lblbLoyalApiTestValue.Text = "Pass";
                        lblbLoyalApiTestValue.ForeColor = Color.Green;

                        return true;
                    }
                }
                else
                {
                    if (showWarning)
                    {
                        MessageBox.Show("ServiceUrls Connection Failure.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is shown when it is non-blank, because it usually
                // carries the HTTP or socket cause.
                var exc = string.IsNullOrWhiteSpace(ex?.InnerException?.Message) ? ex.Message : ex.InnerException.Message;
                if (showWarning)
                {
                    MessageBox.Show(exc);
                }
            }
            lblbLoyalApiTestValue.Text = "Fail";
            lblbLoyalApiTestValue.ForeColor = Color.Red;

            return false;
        }

        /// <summary>
        /// A new HttpClient per call carries the current access key to the context-info request.
        /// </summary>
        private async Task<ContextInfo> GetConnectorContextInfoAsync(ServiceUrls serviceUrls)
        {
            GridService gridService = new GridService(new HttpClient(), serviceUrls.GridApiUrl, _bLoyalAccessApiKey);
            return await gridService.GetConnectorContextInfoAsync().ConfigureAwait(true);
        }

        #endregion

        #region NCR Database Button event

        /// <summary>
        /// Only the success path changes the label here. TestDatabaseConnection sets Fail itself.
        /// </summary>
        private void testDatabaseConBtn_Click(object sender, EventArgs e)
        {
            try
            {
                if (TestDatabaseConnection(true))
                {
                    MessageBox.Show("You have been successfully connected to the database server.");
                    lblDatabaseTestPassVal.Text = "Pass";
                    lblDatabaseTestPassVal.ForeColor = Color.Green;
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// The shared database flag is cleared first. Blank server or database returns false with
        /// no dialog and no label change. Otherwise it builds the connection string for the chosen
        /// authentication and opens a connection. It then runs a count on a table in the named
        /// database, so a reachable server without that table still fails with a SqlException.
        /// </summary>
        private bool TestDatabaseConnection(bool showWarning)
        {
            bool result = false;
            _configurations.IS_NCR_DATABASE_SETTINGS_TESTPASS = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(txtDBDataSource.Text) && !string.IsNullOrWhiteSpace(databaseNametxt.Text))
                {
                    string connectionString;
                    if (authenticationComboBox.SelectedItem.ToString() == "Windows Authentication")
                    {
                        connectionString = $"Data Source={txtDBDataSource.Text};Initial Catalog={databaseNametxt.Text};Integrated Security=True;";
                    }
                    else
                    {
                        // Create the connection string 

                        connectionString = string.Format(_DATABASE_CONNECTION_STR_FRM, txtDBDataSource.Text, databaseNametxt.Text, txtUserId.Text, txtPassword.Text);
                    }

                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        try
                        {
                            connection.Open();

                            // Check database connection
                            int recordCount = 0;

                            using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                            {
                                // The database name is bracket-quoted with ']' doubled, as in
                                // GetGiftAndLoyaltyTenderCodes.
                                string sql = "select COUNT(CATEG_COD) FROM [" + databaseNametxt.Text.Replace("]", "]]") + "].[dbo].[IM_CATEG_COD]";
                                using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                                {
                                    // 1200 seconds is 20 minutes, allowed for the count on a large
                                    // table.
                                    command.CommandTimeout = 1200;
                                    sqlConnection.Open();

                                    if (command.ExecuteScalar() != null)
                                    {
                                        int.TryParse(command.ExecuteScalar().ToString(), out recordCount);
                                    }
                                }
                            }
                            _configurations.IS_NCR_DATABASE_SETTINGS_TESTPASS = true;
                            result = true;
                        }
                        catch (SqlException sqlException)
                        {
                            if (showWarning)
                            {
                                if (sqlException != null && !string.IsNullOrWhiteSpace(sqlException.Message))
                                {
                                    MessageBox.Show(sqlException.Message);
                                }
                                else
                                {
                                    MessageBox.Show("connection failed.");
                                }

                            }
                            result = false;
                            lblDatabaseTestPassVal.Text = "Fail";
                            lblDatabaseTestPassVal.ForeColor = Color.Red;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (showWarning)
                {
                    if (e != null && !string.IsNullOrWhiteSpace(e.Message))
                    {
                        MessageBox.Show(e.Message);
                    }
                    else
                    {
                        MessageBox.Show("connection failed.");
                    }

                }
                lblDatabaseTestPassVal.Text = "Fail";
                lblDatabaseTestPassVal.ForeColor = Color.Red;
            }
            return result;
        }

        #endregion

        #region Save Button event

        /// <summary>
        /// Validates the domain URL as ValidDomainURL does and, for SQL Server authentication,
        /// requires a user ID and a password. Server and database are not checked here. Example:
        /// SQL auth with both boxes blank colours both, leaves focus on the password box and
        /// returns false.
        /// </summary>
        private bool ValidateTextboxes()
        {
            bool flag = true;

            // Validate Domain URL
            if (!string.IsNullOrWhiteSpace(domainUrltxt.Text))
            {
                if (ValidateDomainURL())
                {
                    lblCustomSnippetURL.Text = string.Empty;
                    domainUrlErrorMsg.Visible = false;
                }
                else
                {
                    domainUrlErrorMsg.Visible = true;
                    domainUrlErrorMsg.Text = "Please enter valid domain url";
                    domainUrltxt.Select();
                    domainUrltxt.BackColor = Color.LightCoral;
                    flag = false;
                }
            }
            if (authenticationComboBox.SelectedItem.ToString() != "Windows Authentication")
            {
                if (string.IsNullOrWhiteSpace(txtUserId.Text))
                {
                    txtUserId.Select();
                    txtUserId.BackColor = Color.LightCoral;
                    flag = false;
                }
                if (string.IsNullOrWhiteSpace(txtPassword.Text))
                {
                    txtPassword.Select();
                    txtPassword.BackColor = Color.LightCoral;
                    flag = false;
                }
            }
            return flag;
        }

        /// <summary>
        /// The window closes only after the save finishes. An exception is shown and the window
        /// stays open.
        /// </summary>
        private async void SaveConfigurationBtn_Click(object sender, EventArgs e)
        {
            try
            {
                if (!ValidateTextboxes())
                {
                    return;
                }

                await SaveConfigurationAsync().ConfigureAwait(true);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Order matters: the snapshot is taken first, then both tests run silently and their
        /// results become the saved pass flags. API_KEY_TYPE is read only after the loyalty test,
        /// so a successful test's fresh key type is saved. Tender codes are read with the
        /// snapshot's connection string, so blank server or database values save blank codes.
        /// Provisioning also calls this to persist its results.
        /// </summary>
        private async Task SaveConfigurationAsync()
        {
            _configurationRepository.CreateConnectorSettingFile();
            var configurationData = GetInfo();
            configurationData.IS_BLOYAL_SETTINGS_TESTPASS = await TestbLoyalConnectionAsync(false).ConfigureAwait(true);
            configurationData.IS_NCR_DATABASE_SETTINGS_TESTPASS = TestDatabaseConnection(false);
            configurationData.API_KEY_TYPE = _configurations?.API_KEY_TYPE;
            (configurationData.GiftCardTenderCode, configurationData.LoyaltyTenderCode) = GetGiftAndLoyaltyTenderCodes(configurationData.DATABASE_CONNECTION_STR, configurationData.DATABASENAME);
            _configurationRepository.SaveConfiguration(configurationData);
        }




        #endregion

        #region Data Sync Scheduler Service events

        /// <summary>
        /// Looks the service up case-insensitively among the installed services. When none matches,
        /// it returns a controller by name, so the caller's first Status, CanStop or Start call
        /// throws and is reported there.
        /// </summary>
        private ServiceController GetService()
        {
            ServiceController sc = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName.Equals("bLoyal.FentaLiaBackofficeConnector", StringComparison.InvariantCultureIgnoreCase));
            if (sc != null)
            {
                return sc;
            }
            return new ServiceController("bLoyal.FentaLiaBackofficeConnector");
        }

        /// <summary>
        /// Start is requested only when the service is not already Running. ServiceController.Start
        /// returns without waiting, so the status read right after often sees StartPending and
        /// shows "Starting...". The timer's next tick then picks up the running state.
        /// </summary>
        private async void serviceStartbtn_Click(object sender, EventArgs e)
        {
            try
            {
                ServiceController sc = GetService();
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                }
                serviceStartbtn.BackColor = Color.Gray;
                serviceStopbtn.BackColor = Color.Red;
                await GetServiceStatusAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void serviceStopbtn_Click(object sender, EventArgs e)
        {
            try
            {
                StopService();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Requests a stop only when CanStop is true, and does not wait for it to finish. The
        /// finally block always resets the buttons and clears the sync labels, even when the
        /// service is missing or the stop threw.
        /// </summary>
        private void StopService()
        {
            try
            {
                ServiceController sc = GetService();

                if (sc.CanStop)
                {
                    sc.Stop();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                serviceStopbtn.BackColor = Color.Gray;
                serviceStartbtn.BackColor = Color.Green;
                lblNextSyncTime.Text = string.Empty;
                lblNextSyncTimeVal.Text = string.Empty;
            }
        }

        /// <summary>
        /// Reads the whole log file and opens it in a modal dialog. An error message beginning
        /// "Could not find file" is replaced by a shorter note, and other errors are shown as they
        /// are.
        /// </summary>
        private void btnLastSyncResult_Click(object sender, EventArgs e)
        {
            try
            {
                string loggingTxtPath = _configurationRepository.GetLoggingTxtPath();
                string logText = File.ReadAllText(loggingTxtPath);
                frmLoggingResults loggingResults = new frmLoggingResults(logText, loggingTxtPath);
                loggingResults.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show((!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.StartsWith("Could not find file")) ? "Log file is empty or not available." : ex.Message);
            }
        }

        private void ResumeService()
        {
            try
            {
                ServiceController sc = GetService();
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to resume backoffice service. Ex:" + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Windows authentication makes the user ID and password read-only but keeps their text,
        /// which GetInfo still copies into the saved settings.
        /// </summary>
        private void authenticationComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (authenticationComboBox.SelectedItem.ToString() == "Windows Authentication")
                {
                    txtUserId.ReadOnly = true;
                    txtPassword.ReadOnly = true;
                }
                else
                {
                    txtUserId.ReadOnly = false;
                    txtPassword.ReadOnly = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when server or database is blank. Otherwise it opens a connection and runs
        /// BackofficeUpdateHandler.Update, where a blank result means success. The install flag is
        /// set only in the shared object and becomes persistent on the next save, because GetInfo
        /// copies it.
        /// </summary>
        private void bLoyalConfigurationBtn_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtDBDataSource.Text) && !string.IsNullOrWhiteSpace(databaseNametxt.Text))
            {
                string connectionString;
                if (authenticationComboBox.SelectedItem.ToString() == "Windows Authentication")
                {
                    connectionString = $"Data Source={txtDBDataSource.Text};Initial Catalog={databaseNametxt.Text};Integrated Security=True;";
                }
                else
                {
                    // Create the connection string 

                    connectionString = string.Format(_DATABASE_CONNECTION_STR_FRM, txtDBDataSource.Text, databaseNametxt.Text, txtUserId.Text, txtPassword.Text);
                }
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    try
                    {
                        conn.Open();

                        BackofficeUpdateHandler updateHandler = new BackofficeUpdateHandler(conn, _configurationRepository);
                        // Any non-blank text is the handler's error and is shown as the message
                        // body.
                        var result = updateHandler.Update();
                        if (string.IsNullOrWhiteSpace(result))
                        {
                            _configurations.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED = true;
                            MessageBox.Show("bLoyal Configuration has been updated.", "bLoyal Counterpoint Connector");
                        }
                        else
                        {
                            MessageBox.Show(result, "bLoyal Counterpoint Connector");
                        }
                    }
                    catch (SqlException sqlex)
                    {
                        MessageBox.Show("Unable to Update Database. Error: " + sqlex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Same connection handling as the add button. The removal runs only after an explicit Yes
        /// on the warning prompt, and success clears the shared install flag.
        /// </summary>
        private void uninstallBtn_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtDBDataSource.Text) || string.IsNullOrWhiteSpace(databaseNametxt.Text)) return;
            if (MessageBox.Show("This will remove all bLoyal tables, stored procedures, and database columns from the Counterpoint database. This cannot be undone. Are you sure?", "Uninstall bLoyal Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            string connectionString;
            if (authenticationComboBox.SelectedItem.ToString() == "Windows Authentication")
            {
                connectionString = $"Data Source={txtDBDataSource.Text};Initial Catalog={databaseNametxt.Text};Integrated Security=True;";
            }
            else
            {
                // Create the connection string 

                connectionString = string.Format(_DATABASE_CONNECTION_STR_FRM, txtDBDataSource.Text, databaseNametxt.Text, txtUserId.Text, txtPassword.Text);
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    BackofficeUpdateHandler updateHandler = new BackofficeUpdateHandler(conn, _configurationRepository);
                    var result = updateHandler.Uninstall();
                    if (string.IsNullOrWhiteSpace(result))
                    {
                        _configurations.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED = false;
                        MessageBox.Show("bLoyal Configuration has been uninstalled.", "bLoyal Counterpoint Connector");
                    }
                    else
                    {
                        MessageBox.Show(result, "bLoyal Counterpoint Connector");
                    }
                }
                catch (SqlException sqlex)
                {
                    MessageBox.Show("Unable to Uninstall. Error: " + sqlex.Message);
                }
            }
        }

        /// <summary>
        /// Asks before replacing an existing API key. It uses the domain URL box or the default
        /// URL, then starts a new provisioning session when no session key is saved, or polls the
        /// saved one. Any exception is shown with a prefix.
        /// </summary>
        private async void provisionBtn_ClickAsync(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_configurations.API_KEY))
                {
                    if (MessageBox.Show("API Key is already present. Press \'OK\' to provision a new Key. Press \'Cancel\' to exit.", "bLoyal Counterpoint Backoffice", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                    {
                        return;
                    }
                }

                string domainURL = string.IsNullOrEmpty(domainUrltxt.Text) ? "https://domain.bloyal.com" : domainUrltxt.Text;

                if (string.IsNullOrWhiteSpace(_configurations.PROVISION_SESSION_KEY))
                {
                    await StartNewProvisioningAsync(domainURL).ConfigureAwait(true);
                }
                else
                {
                    await GetProvisioningStatusAsync(domainURL).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to Provision new Store and Device. Exception: " + ex.Message, "bLoyal Counterpoint Connector");
            }
        }

        /// <summary>
        /// Polls the saved session, applies its status to the shared object, then runs
        /// SaveConfigurationAsync. That save re-tests both connections and persists any session key
        /// or API key change.
        /// </summary>
        private async Task GetProvisioningStatusAsync(string domainURL)
        {
            ProvisioningService service = new ProvisioningService(new HttpClient(), domainURL);
            ProvisionSession response = await service.GetProvisionSessionAsync(_configurations.PROVISION_SESSION_KEY).ConfigureAwait(true);
            ProcessProvisioningResponse(response);
            await SaveConfigurationAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Pending and Processing keep the session key, so the next Provision click polls again.
        /// Reversed and Failed clear it, so the next click starts a new session. Succeeded stores
        /// the new API and access keys and clears the key. A status not listed changes nothing. A
        /// null response throws here, and the Provision handler shows the message.
        /// </summary>
        private void ProcessProvisioningResponse(ProvisionSession response)
        {
            switch (response.Status)
            {
                case CommandStatus.Pending:
                    MessageBox.Show("Status is Pending. Please check again in 10 minutes. StatusMessage: " + response.StatusMessage, "bLoyal Counterpoint Connector");
                    break;
                case CommandStatus.Processing:
                    MessageBox.Show("Status is Processing. Please check again in 10 minutes. StatusMessage: " + response.StatusMessage, "bLoyal Counterpoint Connector");
                    break;
                case CommandStatus.Reversed:
                    MessageBox.Show("Status is Reversed. Press \'Provision\' to provision a new Store and Device. StatusMessage: " + response.StatusMessage, "bLoyal Counterpoint Connector");
                    _configurations.PROVISION_SESSION_KEY = null;
                    break;
                case CommandStatus.Failed:
                    MessageBox.Show("Status is Failed. Press \'Provision\' to provision a new Store and Device. StatusMessage: " + response.StatusMessage, "bLoyal Counterpoint Connector");
                    _configurations.PROVISION_SESSION_KEY = null;
                    break;
                case CommandStatus.Succeeded:
                    MessageBox.Show("Status is Succeeded. Adding new API Key to Configurations. StatusMessage: " + response.StatusMessage, "bLoyal Counterpoint Connector");
                    // The access key is also placed in _bLoyalAccessApiKey, so the loyalty test in
                    // the following save uses the new key.
                    _configurations.API_KEY = response.ApiKey;
                    txtApiKey.Text = response.ApiKey;
                    _configurations.PROVISION_SESSION_KEY = null;
                    _configurations.ACCESS_KEY = response.AccessKey;
                    _bLoyalAccessApiKey = response.AccessKey;
                    break;
            }
        }

        /// <summary>
        /// Shows ProvisionForm to collect details. A result other than OK changes nothing. On OK it
        /// takes the form's session, opens its snippet page, and fetches the session from the
        /// server. When a session key comes back, it is stored and polled at once; that poll saves
        /// the settings, so the key survives for later clicks.
        /// </summary>
        private async Task StartNewProvisioningAsync(string domainURL)
        {
            ProvisioningService service = new ProvisioningService(new HttpClient(), domainURL);
            // This empty session is handed to the form and replaced by the form's ProvisionSession
            // only when the dialog returns OK.
            ProvisionSession session = new ProvisionSession();

			//Open the form to get the user info
			using (ProvisionForm provisioningForm = new ProvisionForm(domainURL, Constants.BLOYAL_POS_CONNECTOR_KEY, session))
            {
				if (provisioningForm.ShowDialog() == DialogResult.OK)
                {
					//Get the initial response with the snippet
					session = provisioningForm.ProvisionSession;
                    LaunchServiceProvisioningSnippet(session);
                    ProvisionSession response = await service.GetProvisionSessionAsync(session.ProvisionSessionKey).ConfigureAwait(true);

                    // A blank key leaves PROVISION_SESSION_KEY untouched, so the next click starts
                    // another new session.
                    if (!string.IsNullOrWhiteSpace(response.ProvisionSessionKey))
                    {
                        _configurations.PROVISION_SESSION_KEY = response.ProvisionSessionKey;
                        await GetProvisioningStatusAsync(domainURL).ConfigureAwait(true);
                    }
                }
            }
        }

        private void LaunchServiceProvisioningSnippet(ProvisionSession session)
        {
            try
            {
                // Opens the snippet URL with the session key in the provisionSessionKey query
                // value and an empty returnUrl.
                Process.Start(session.ProvisionSnippetUrl + "?provisionSessionKey=" + session.ProvisionSessionKey + "&returnUrl=");
            }
            catch (ApiException ex)
            {
                MessageBox.Show("Method failed. Error Code: " + ex.Code + " - Message: " + ex.Message, "bLoyal Counterpoint Connector");
            }
            catch (Exception ex)
            {
                // ex.ToString includes the exception type and stack trace, not just the message.
                MessageBox.Show("Method failed. General Exception: " + ex.ToString(), "bLoyal Counterpoint Connector");
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Holds designer components. It stays null unless the designer adds one, and Dispose
        /// releases it.
        /// </summary>
        private IContainer components = null;
        private GroupBox dataSyncServicePanel;
        private Button btnLastSyncResult;
        private Label lblNextSyncTimeVal;
        private Label lblNextSyncTime;
        private Button serviceStopbtn;
        private Button serviceStartbtn;
        private GroupBox groupBox_Counterpoint_DataCon;
        private Label lblDatabaseTestPassVal;
        private Label lblDatabaseTestPass;
        /// <summary>
        /// Its item texts must match the "Windows Authentication" literal compared throughout the
        /// handlers.
        /// </summary>
        private ComboBox authenticationComboBox;
        private Label authenticationlbl;
        private Button testDatabaseConBtn;
        private Label label6;
        private TextBox databaseNametxt;
        private TextBox txtPassword;
        private Label label3;
        private TextBox txtUserId;
        private Label label2;
        private Label lblDataSource;
        private TextBox txtDBDataSource;
        private GroupBox groupBox_bLoyal_Cred;
        private Label lblbLoyalApiTestValue;
        private Label lblbLoyalApiTestPass;
        private Button btnTestbLoyalConnection;
        private Button lockBtn;
        private Label lblAccessKeyError;
        private TextBox txtApiKey;
        private Label label1;
        private Label lblLoyaltyengine;
        private TextBox txtLoginDomain;
        private Label lblVersion;
        private Label versionLbl;
        private Button btnCancel;
        private Button btnSaveConfiguration;
        private GroupBox gbSnippetURLs;
        /// <summary>
        /// Cleared whenever a valid domain URL passes validation.
        /// </summary>
        private Label lblCustomSnippetURL;
        private Label domainUrlErrorMsg;
        private Label domainlbl;
        private TextBox domainUrltxt;
        private Button bLoyalConfigurationBtn;
        private Button uninstallBtn;
        private Button provisionBtn;
        private Label lblKeyTypeText;
        private Label lblKeyType;

        /// <summary>
        /// Disposes the component container only on explicit disposal, then lets Form dispose the
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control, sets its layout, and wires each button's Click plus
        /// SelectedIndexChanged and Load. The remove button is created hidden, and the window icon
        /// is loaded from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmConfiguration));
            this.dataSyncServicePanel = new GroupBox();
            this.btnLastSyncResult = new Button();
            this.lblNextSyncTimeVal = new Label();
            this.lblNextSyncTime = new Label();
            this.serviceStopbtn = new Button();
            this.serviceStartbtn = new Button();
            this.groupBox_Counterpoint_DataCon = new GroupBox();
            this.uninstallBtn = new Button();
            this.bLoyalConfigurationBtn = new Button();
            this.lblDatabaseTestPassVal = new Label();
            this.lblDatabaseTestPass = new Label();
            this.authenticationComboBox = new ComboBox();
            this.authenticationlbl = new Label();
            this.testDatabaseConBtn = new Button();
            this.label6 = new Label();
            this.databaseNametxt = new TextBox();
            this.txtPassword = new TextBox();
            this.label3 = new Label();
            this.txtUserId = new TextBox();
            this.label2 = new Label();
            this.lblDataSource = new Label();
            this.txtDBDataSource = new TextBox();
            this.groupBox_bLoyal_Cred = new GroupBox();
            this.lblKeyTypeText = new Label();
            this.lblKeyType = new Label();
            this.provisionBtn = new Button();
            this.lblbLoyalApiTestValue = new Label();
            this.lblbLoyalApiTestPass = new Label();
            this.btnTestbLoyalConnection = new Button();
            this.lockBtn = new Button();
            this.lblAccessKeyError = new Label();
            this.txtApiKey = new TextBox();
            this.label1 = new Label();
            this.lblLoyaltyengine = new Label();
            this.txtLoginDomain = new TextBox();
            this.lblVersion = new Label();
            this.versionLbl = new Label();
            this.btnCancel = new Button();
            this.btnSaveConfiguration = new Button();
            this.gbSnippetURLs = new GroupBox();
            this.lblCustomSnippetURL = new Label();
            this.domainUrlErrorMsg = new Label();
            this.domainlbl = new Label();
            this.domainUrltxt = new TextBox();
            this.dataSyncServicePanel.SuspendLayout();
            this.groupBox_Counterpoint_DataCon.SuspendLayout();
            this.groupBox_bLoyal_Cred.SuspendLayout();
            this.gbSnippetURLs.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataSyncServicePanel
            // 
            this.dataSyncServicePanel.BackColor = Color.White;
            this.dataSyncServicePanel.Controls.Add(this.btnLastSyncResult);
            this.dataSyncServicePanel.Controls.Add(this.lblNextSyncTimeVal);
            this.dataSyncServicePanel.Controls.Add(this.lblNextSyncTime);
            this.dataSyncServicePanel.Controls.Add(this.serviceStopbtn);
            this.dataSyncServicePanel.Controls.Add(this.serviceStartbtn);
            this.dataSyncServicePanel.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.dataSyncServicePanel.Location = new Point(13, 392);
            this.dataSyncServicePanel.Name = "dataSyncServicePanel";
            this.dataSyncServicePanel.Size = new Size(844, 221);
            this.dataSyncServicePanel.TabIndex = 48;
            this.dataSyncServicePanel.TabStop = false;
            this.dataSyncServicePanel.Text = "Data Sync Scheduler Service ";
            // 
            // btnLastSyncResult
            // 
            this.btnLastSyncResult.BackColor = Color.Green;
            this.btnLastSyncResult.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnLastSyncResult.ForeColor = Color.Snow;
            this.btnLastSyncResult.Location = new Point(248, 165);
            this.btnLastSyncResult.Name = "btnLastSyncResult";
            this.btnLastSyncResult.Size = new Size(156, 56);
            this.btnLastSyncResult.TabIndex = 48;
            this.btnLastSyncResult.Text = "View DataSync Logs";
            this.btnLastSyncResult.UseVisualStyleBackColor = false;
            this.btnLastSyncResult.Click += new EventHandler(this.btnLastSyncResult_Click);
            // 
            // lblNextSyncTimeVal
            // 
            this.lblNextSyncTimeVal.AutoSize = true;
            this.lblNextSyncTimeVal.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblNextSyncTimeVal.Location = new Point(128, 115);
            this.lblNextSyncTimeVal.Name = "lblNextSyncTimeVal";
            this.lblNextSyncTimeVal.Size = new Size(17, 17);
            this.lblNextSyncTimeVal.TabIndex = 47;
            this.lblNextSyncTimeVal.Text = "0";
            // 
            // lblNextSyncTime
            // 
            this.lblNextSyncTime.AutoSize = true;
            this.lblNextSyncTime.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblNextSyncTime.Location = new Point(6, 115);
            this.lblNextSyncTime.Name = "lblNextSyncTime";
            this.lblNextSyncTime.Size = new Size(125, 17);
            this.lblNextSyncTime.TabIndex = 46;
            this.lblNextSyncTime.Text = "Next Sync Time:";
            // 
            // serviceStopbtn
            // 
            this.serviceStopbtn.BackColor = Color.Gray;
            this.serviceStopbtn.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            this.serviceStopbtn.ForeColor = Color.Snow;
            this.serviceStopbtn.Location = new Point(211, 44);
            this.serviceStopbtn.Name = "serviceStopbtn";
            this.serviceStopbtn.Size = new Size(193, 50);
            this.serviceStopbtn.TabIndex = 45;
            this.serviceStopbtn.Text = "Stop";
            this.serviceStopbtn.UseVisualStyleBackColor = false;
            this.serviceStopbtn.Click += new EventHandler(this.serviceStopbtn_Click);
            // 
            // serviceStartbtn
            // 
            this.serviceStartbtn.BackColor = Color.Gray;
            this.serviceStartbtn.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            this.serviceStartbtn.ForeColor = Color.Snow;
            this.serviceStartbtn.Location = new Point(9, 44);
            this.serviceStartbtn.Name = "serviceStartbtn";
            this.serviceStartbtn.Size = new Size(193, 50);
            this.serviceStartbtn.TabIndex = 44;
            this.serviceStartbtn.Text = "Start";
            this.serviceStartbtn.UseVisualStyleBackColor = false;
            this.serviceStartbtn.Click += new EventHandler(this.serviceStartbtn_Click);
            // 
            // groupBox_Counterpoint_DataCon
            // 
            this.groupBox_Counterpoint_DataCon.BackColor = Color.White;
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.uninstallBtn);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.bLoyalConfigurationBtn);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.lblDatabaseTestPassVal);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.lblDatabaseTestPass);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.authenticationComboBox);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.authenticationlbl);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.testDatabaseConBtn);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.label6);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.databaseNametxt);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.txtPassword);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.label3);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.txtUserId);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.label2);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.lblDataSource);
            this.groupBox_Counterpoint_DataCon.Controls.Add(this.txtDBDataSource);
            this.groupBox_Counterpoint_DataCon.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.groupBox_Counterpoint_DataCon.Location = new Point(488, 18);
            this.groupBox_Counterpoint_DataCon.Name = "groupBox_Counterpoint_DataCon";
            this.groupBox_Counterpoint_DataCon.Size = new Size(369, 357);
            this.groupBox_Counterpoint_DataCon.TabIndex = 46;
            this.groupBox_Counterpoint_DataCon.TabStop = false;
            this.groupBox_Counterpoint_DataCon.Text = "NCR Database Credentials";
            // 
            // uninstallBtn
            // 
            this.uninstallBtn.BackColor = Color.Silver;
            this.uninstallBtn.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.uninstallBtn.ForeColor = Color.Black;
            this.uninstallBtn.Location = new Point(190, 308);
            this.uninstallBtn.Name = "uninstallBtn";
            this.uninstallBtn.Size = new Size(167, 29);
            this.uninstallBtn.TabIndex = 73;
            this.uninstallBtn.Text = "Uninstall bLoyal Configuration";
            this.uninstallBtn.UseVisualStyleBackColor = false;
            this.uninstallBtn.Visible = false;
            this.uninstallBtn.Click += new EventHandler(this.uninstallBtn_Click);
            // 
            // bLoyalConfigurationBtn
            // 
            this.bLoyalConfigurationBtn.BackColor = Color.Silver;
            this.bLoyalConfigurationBtn.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.bLoyalConfigurationBtn.ForeColor = Color.Black;
            this.bLoyalConfigurationBtn.Location = new Point(190, 272);
            this.bLoyalConfigurationBtn.Name = "bLoyalConfigurationBtn";
            this.bLoyalConfigurationBtn.Size = new Size(167, 29);
            this.bLoyalConfigurationBtn.TabIndex = 72;
            this.bLoyalConfigurationBtn.Text = "Add bLoyal Configuration";
            this.bLoyalConfigurationBtn.UseVisualStyleBackColor = false;
            this.bLoyalConfigurationBtn.Click += new EventHandler(this.bLoyalConfigurationBtn_Click);
            // 
            // lblDatabaseTestPassVal
            // 
            this.lblDatabaseTestPassVal.AutoSize = true;
            this.lblDatabaseTestPassVal.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblDatabaseTestPassVal.Location = new Point(132, 316);
            this.lblDatabaseTestPassVal.Name = "lblDatabaseTestPassVal";
            this.lblDatabaseTestPassVal.Size = new Size(15, 13);
            this.lblDatabaseTestPassVal.TabIndex = 71;
            this.lblDatabaseTestPassVal.Text = "X";
            // 
            // lblDatabaseTestPass
            // 
            this.lblDatabaseTestPass.AutoSize = true;
            this.lblDatabaseTestPass.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblDatabaseTestPass.Location = new Point(17, 316);
            this.lblDatabaseTestPass.Name = "lblDatabaseTestPass";
            this.lblDatabaseTestPass.Size = new Size(119, 13);
            this.lblDatabaseTestPass.TabIndex = 70;
            this.lblDatabaseTestPass.Text = "Connection Status: ";
            // 
            // authenticationComboBox
            // 
            this.authenticationComboBox.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.authenticationComboBox.FormattingEnabled = true;
            this.authenticationComboBox.Items.AddRange(new object[] {
            "Windows Authentication",
            "SQL Server Authentication"});
            this.authenticationComboBox.Location = new Point(11, 142);
            this.authenticationComboBox.Name = "authenticationComboBox";
            this.authenticationComboBox.Size = new Size(303, 26);
            this.authenticationComboBox.TabIndex = 55;
            this.authenticationComboBox.SelectedIndexChanged += new EventHandler(this.authenticationComboBox_SelectedIndexChanged);
            // 
            // authenticationlbl
            // 
            this.authenticationlbl.AutoSize = true;
            this.authenticationlbl.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.authenticationlbl.Location = new Point(8, 125);
            this.authenticationlbl.Name = "authenticationlbl";
            this.authenticationlbl.Size = new Size(117, 17);
            this.authenticationlbl.TabIndex = 54;
            this.authenticationlbl.Text = "Authentication:";
            // 
            // testDatabaseConBtn
            // 
            this.testDatabaseConBtn.BackColor = Color.Silver;
            this.testDatabaseConBtn.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.testDatabaseConBtn.ForeColor = Color.Black;
            this.testDatabaseConBtn.Location = new Point(11, 272);
            this.testDatabaseConBtn.Name = "testDatabaseConBtn";
            this.testDatabaseConBtn.Size = new Size(167, 29);
            this.testDatabaseConBtn.TabIndex = 51;
            this.testDatabaseConBtn.Text = "Test Database Connection";
            this.testDatabaseConBtn.UseVisualStyleBackColor = false;
            this.testDatabaseConBtn.Click += new EventHandler(this.testDatabaseConBtn_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new Point(8, 74);
            this.label6.Name = "label6";
            this.label6.Size = new Size(128, 17);
            this.label6.TabIndex = 37;
            this.label6.Text = "Database Name:";
            // 
            // databaseNametxt
            // 
            this.databaseNametxt.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.databaseNametxt.Location = new Point(11, 96);
            this.databaseNametxt.Name = "databaseNametxt";
            this.databaseNametxt.Size = new Size(301, 23);
            this.databaseNametxt.TabIndex = 36;
            // 
            // txtPassword
            // 
            this.txtPassword.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtPassword.Location = new Point(11, 240);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new Size(301, 23);
            this.txtPassword.TabIndex = 33;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new Point(8, 219);
            this.label3.Name = "label3";
            this.label3.Size = new Size(82, 17);
            this.label3.TabIndex = 32;
            this.label3.Text = "Password:";
            // 
            // txtUserId
            // 
            this.txtUserId.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtUserId.Location = new Point(11, 193);
            this.txtUserId.Name = "txtUserId";
            this.txtUserId.Size = new Size(301, 23);
            this.txtUserId.TabIndex = 31;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new Point(8, 173);
            this.label2.Name = "label2";
            this.label2.Size = new Size(67, 17);
            this.label2.TabIndex = 30;
            this.label2.Text = "User ID:";
            // 
            // lblDataSource
            // 
            this.lblDataSource.AutoSize = true;
            this.lblDataSource.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblDataSource.Location = new Point(8, 28);
            this.lblDataSource.Name = "lblDataSource";
            this.lblDataSource.Size = new Size(107, 17);
            this.lblDataSource.TabIndex = 13;
            this.lblDataSource.Text = "Server Name:";
            // 
            // txtDBDataSource
            // 
            this.txtDBDataSource.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtDBDataSource.Location = new Point(11, 49);
            this.txtDBDataSource.Name = "txtDBDataSource";
            this.txtDBDataSource.Size = new Size(301, 23);
            this.txtDBDataSource.TabIndex = 29;
            // 
            // groupBox_bLoyal_Cred
            // 
            this.groupBox_bLoyal_Cred.BackColor = Color.White;
            this.groupBox_bLoyal_Cred.Controls.Add(this.lblKeyTypeText);
            this.groupBox_bLoyal_Cred.Controls.Add(this.lblKeyType);
            this.groupBox_bLoyal_Cred.Controls.Add(this.provisionBtn);
            this.groupBox_bLoyal_Cred.Controls.Add(this.lblbLoyalApiTestValue);
            this.groupBox_bLoyal_Cred.Controls.Add(this.lblbLoyalApiTestPass);
            this.groupBox_bLoyal_Cred.Controls.Add(this.btnTestbLoyalConnection);
            this.groupBox_bLoyal_Cred.Controls.Add(this.lockBtn);
            this.groupBox_bLoyal_Cred.Controls.Add(this.lblAccessKeyError);
            this.groupBox_bLoyal_Cred.Controls.Add(this.txtApiKey);
            this.groupBox_bLoyal_Cred.Controls.Add(this.label1);
            this.groupBox_bLoyal_Cred.Controls.Add(this.lblLoyaltyengine);
            this.groupBox_bLoyal_Cred.Controls.Add(this.txtLoginDomain);
            this.groupBox_bLoyal_Cred.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.groupBox_bLoyal_Cred.Location = new Point(12, 18);
            this.groupBox_bLoyal_Cred.Name = "groupBox_bLoyal_Cred";
            this.groupBox_bLoyal_Cred.Size = new Size(457, 213);
            this.groupBox_bLoyal_Cred.TabIndex = 45;
            this.groupBox_bLoyal_Cred.TabStop = false;
            this.groupBox_bLoyal_Cred.Text = "Loyalty Engine Credentials ";
            // 
            // lblKeyTypeText
            // 
            this.lblKeyTypeText.AutoSize = true;
            this.lblKeyTypeText.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblKeyTypeText.ForeColor = Color.Green;
            this.lblKeyTypeText.Location = new Point(103, 193);
            this.lblKeyTypeText.Name = "lblKeyTypeText";
            this.lblKeyTypeText.Size = new Size(15, 13);
            this.lblKeyTypeText.TabIndex = 72;
            this.lblKeyTypeText.Text = "X";
            // 
            // lblKeyType
            // 
            this.lblKeyType.AutoSize = true;
            this.lblKeyType.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblKeyType.Location = new Point(12, 192);
            this.lblKeyType.Name = "lblKeyType";
            this.lblKeyType.Size = new Size(92, 13);
            this.lblKeyType.TabIndex = 71;
            this.lblKeyType.Text = "API Key Type: ";
            // 
            // provisionBtn
            // 
            this.provisionBtn.BackColor = Color.Silver;
            this.provisionBtn.BackgroundImageLayout = ImageLayout.None;
            this.provisionBtn.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.provisionBtn.ForeColor = Color.Black;
            this.provisionBtn.Location = new Point(262, 160);
            this.provisionBtn.Name = "provisionBtn";
            this.provisionBtn.Size = new Size(167, 30);
            this.provisionBtn.TabIndex = 70;
            this.provisionBtn.Text = "Provision";
            this.provisionBtn.UseVisualStyleBackColor = false;
            this.provisionBtn.Click += new EventHandler(this.provisionBtn_ClickAsync);
            // 
            // lblbLoyalApiTestValue
            // 
            this.lblbLoyalApiTestValue.AutoSize = true;
            this.lblbLoyalApiTestValue.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblbLoyalApiTestValue.Location = new Point(123, 163);
            this.lblbLoyalApiTestValue.Name = "lblbLoyalApiTestValue";
            this.lblbLoyalApiTestValue.Size = new Size(15, 13);
            this.lblbLoyalApiTestValue.TabIndex = 69;
            this.lblbLoyalApiTestValue.Text = "X";
            // 
            // lblbLoyalApiTestPass
            // 
            this.lblbLoyalApiTestPass.AutoSize = true;
            this.lblbLoyalApiTestPass.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblbLoyalApiTestPass.Location = new Point(12, 162);
            this.lblbLoyalApiTestPass.Name = "lblbLoyalApiTestPass";
            this.lblbLoyalApiTestPass.Size = new Size(119, 13);
            this.lblbLoyalApiTestPass.TabIndex = 68;
            this.lblbLoyalApiTestPass.Text = "Connection Status: ";
            // 
            // btnTestbLoyalConnection
            // 
            this.btnTestbLoyalConnection.BackColor = Color.Silver;
            this.btnTestbLoyalConnection.BackgroundImageLayout = ImageLayout.None;
            this.btnTestbLoyalConnection.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnTestbLoyalConnection.ForeColor = Color.Black;
            this.btnTestbLoyalConnection.Location = new Point(262, 125);
            this.btnTestbLoyalConnection.Name = "btnTestbLoyalConnection";
            this.btnTestbLoyalConnection.Size = new Size(167, 30);
            this.btnTestbLoyalConnection.TabIndex = 56;
            this.btnTestbLoyalConnection.Text = "Test bLoyal Connection";
            this.btnTestbLoyalConnection.UseVisualStyleBackColor = false;
            this.btnTestbLoyalConnection.Click += new EventHandler(this.btnTestbLoyalConnection_Click);
            // 
            // lockBtn
            // 
            this.lockBtn.BackColor = Color.Silver;
            this.lockBtn.BackgroundImageLayout = ImageLayout.None;
            this.lockBtn.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lockBtn.ForeColor = Color.Black;
            this.lockBtn.Location = new Point(15, 125);
            this.lockBtn.Name = "lockBtn";
            this.lockBtn.Size = new Size(88, 30);
            this.lockBtn.TabIndex = 55;
            this.lockBtn.Text = "Lock";
            this.lockBtn.UseVisualStyleBackColor = false;
            this.lockBtn.Click += new EventHandler(this.lockBtn_Click);
            // 
            // lblAccessKeyError
            // 
            this.lblAccessKeyError.AutoSize = true;
            this.lblAccessKeyError.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblAccessKeyError.ForeColor = Color.Red;
            this.lblAccessKeyError.Location = new Point(10, 192);
            this.lblAccessKeyError.Name = "lblAccessKeyError";
            this.lblAccessKeyError.Size = new Size(0, 13);
            this.lblAccessKeyError.TabIndex = 24;
            // 
            // txtApiKey
            // 
            this.txtApiKey.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtApiKey.Location = new Point(15, 96);
            this.txtApiKey.Name = "txtApiKey";
            this.txtApiKey.Size = new Size(414, 23);
            this.txtApiKey.TabIndex = 23;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(12, 75);
            this.label1.Name = "label1";
            this.label1.Size = new Size(69, 17);
            this.label1.TabIndex = 22;
            this.label1.Text = "API Key:";
            // 
            // lblLoyaltyengine
            // 
            this.lblLoyaltyengine.AutoSize = true;
            this.lblLoyaltyengine.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblLoyaltyengine.Location = new Point(12, 28);
            this.lblLoyaltyengine.Name = "lblLoyaltyengine";
            this.lblLoyaltyengine.Size = new Size(112, 17);
            this.lblLoyaltyengine.TabIndex = 3;
            this.lblLoyaltyengine.Text = "Login Domain:";
            // 
            // txtLoginDomain
            // 
            this.txtLoginDomain.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtLoginDomain.Location = new Point(15, 49);
            this.txtLoginDomain.Name = "txtLoginDomain";
            this.txtLoginDomain.Size = new Size(414, 23);
            this.txtLoginDomain.TabIndex = 4;
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblVersion.ForeColor = Color.Black;
            this.lblVersion.Location = new Point(808, 2);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(47, 13);
            this.lblVersion.TabIndex = 69;
            this.lblVersion.Text = "0.0.0.0";
            // 
            // versionLbl
            // 
            this.versionLbl.AutoSize = true;
            this.versionLbl.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.versionLbl.Location = new Point(745, 2);
            this.versionLbl.Name = "versionLbl";
            this.versionLbl.Size = new Size(57, 13);
            this.versionLbl.TabIndex = 68;
            this.versionLbl.Text = "Version: ";
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = Color.Green;
            this.btnCancel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.ForeColor = Color.Snow;
            this.btnCancel.Location = new Point(689, 619);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(156, 56);
            this.btnCancel.TabIndex = 72;
            this.btnCancel.Text = "Cancel ";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // btnSaveConfiguration
            // 
            this.btnSaveConfiguration.BackColor = Color.Green;
            this.btnSaveConfiguration.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            this.btnSaveConfiguration.ForeColor = Color.Snow;
            this.btnSaveConfiguration.Location = new Point(499, 619);
            this.btnSaveConfiguration.Name = "btnSaveConfiguration";
            this.btnSaveConfiguration.Size = new Size(156, 56);
            this.btnSaveConfiguration.TabIndex = 71;
            this.btnSaveConfiguration.Text = "Save";
            this.btnSaveConfiguration.UseVisualStyleBackColor = false;
            this.btnSaveConfiguration.Click += new EventHandler(this.SaveConfigurationBtn_Click);
            // 
            // gbSnippetURLs
            // 
            this.gbSnippetURLs.BackColor = Color.White;
            this.gbSnippetURLs.Controls.Add(this.lblCustomSnippetURL);
            this.gbSnippetURLs.Controls.Add(this.domainUrlErrorMsg);
            this.gbSnippetURLs.Controls.Add(this.domainlbl);
            this.gbSnippetURLs.Controls.Add(this.domainUrltxt);
            this.gbSnippetURLs.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.gbSnippetURLs.Location = new Point(12, 237);
            this.gbSnippetURLs.Name = "gbSnippetURLs";
            this.gbSnippetURLs.Size = new Size(457, 138);
            this.gbSnippetURLs.TabIndex = 73;
            this.gbSnippetURLs.TabStop = false;
            this.gbSnippetURLs.Text = "bLoyal Custom URLs";
            // 
            // lblCustomSnippetURL
            // 
            this.lblCustomSnippetURL.AutoSize = true;
            this.lblCustomSnippetURL.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblCustomSnippetURL.ForeColor = Color.Red;
            this.lblCustomSnippetURL.Location = new Point(10, 92);
            this.lblCustomSnippetURL.Name = "lblCustomSnippetURL";
            this.lblCustomSnippetURL.Size = new Size(0, 13);
            this.lblCustomSnippetURL.TabIndex = 32;
            // 
            // domainUrlErrorMsg
            // 
            this.domainUrlErrorMsg.AutoSize = true;
            this.domainUrlErrorMsg.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.domainUrlErrorMsg.ForeColor = Color.Red;
            this.domainUrlErrorMsg.Location = new Point(103, 68);
            this.domainUrlErrorMsg.Name = "domainUrlErrorMsg";
            this.domainUrlErrorMsg.Size = new Size(68, 13);
            this.domainUrlErrorMsg.TabIndex = 30;
            this.domainUrlErrorMsg.Text = "Domain URL";
            // 
            // domainlbl
            // 
            this.domainlbl.AutoSize = true;
            this.domainlbl.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.domainlbl.Location = new Point(12, 38);
            this.domainlbl.Name = "domainlbl";
            this.domainlbl.Size = new Size(87, 16);
            this.domainlbl.TabIndex = 27;
            this.domainlbl.Text = "Domain URL:";
            // 
            // domainUrltxt
            // 
            this.domainUrltxt.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.domainUrltxt.Location = new Point(106, 35);
            this.domainUrltxt.Name = "domainUrltxt";
            this.domainUrltxt.Size = new Size(323, 22);
            this.domainUrltxt.TabIndex = 28;
            // 
            // frmConfiguration
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new Size(879, 694);
            this.Controls.Add(this.gbSnippetURLs);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSaveConfiguration);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.versionLbl);
            this.Controls.Add(this.dataSyncServicePanel);
            this.Controls.Add(this.groupBox_Counterpoint_DataCon);
            this.Controls.Add(this.groupBox_bLoyal_Cred);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmConfiguration";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "bLoyal Master Settings";
            this.Load += new EventHandler(this.frmConfiguration_Load);
            this.dataSyncServicePanel.ResumeLayout(false);
            this.dataSyncServicePanel.PerformLayout();
            this.groupBox_Counterpoint_DataCon.ResumeLayout(false);
            this.groupBox_Counterpoint_DataCon.PerformLayout();
            this.groupBox_bLoyal_Cred.ResumeLayout(false);
            this.groupBox_bLoyal_Cred.PerformLayout();
            this.gbSnippetURLs.ResumeLayout(false);
            this.gbSnippetURLs.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

    
}
