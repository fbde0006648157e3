using HQ.Connector.Configuration.App.Helper;

namespace HQ.Connector.Configuration.App.Model
{
    /// <summary>
    /// The settings as ConfigurationRepository.Get reads them from the settings file.
    /// </summary>
    public class Configurations : ConfigurationMember
    {
        public string ENABLE_bLOYAL { get; set; }
        public string SNIPPET_URL { get; set; }
        public string SNIPPETURL { get; set; }
        public string DEFAULT_DOMAINURL { get; set; }
        public string CONNECTOR_KEY { get; set; }
        public string NCR_Apikey { get; set; }

        /// <summary>
        /// The saved settings, read from the file on each call.
        /// </summary>
        public static Configurations Instance
        {
            get { return new ConfigurationRepository().Get(); }
        }

        /// <summary>
        /// True when the values that the settings window edits equal those it loads from the saved
        /// settings file, so nothing is left unsaved. A missing value and an empty one count as equal.
        /// </summary>
        public bool IsEqual(ConfigurationMember configuration)
        {
            var saved = Instance;
            return Same(saved.ACCESS_KEY, configuration.ACCESS_KEY)
                && Same(saved.LOGIN_DOMAIN, configuration.LOGIN_DOMAIN)
                && Same(saved.API_KEY, configuration.API_KEY)
                && Same(saved.DEFAULT_DOMAINURL, configuration.DOMAIN_URL)
                && Same(saved.PROVISION_SESSION_KEY, configuration.PROVISION_SESSION_KEY)
                && Same(saved.API_KEY_TYPE, configuration.API_KEY_TYPE)
                && saved.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED == configuration.IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED
                && Same(saved.DATABASE_CONNECTION_STR, configuration.DATABASE_CONNECTION_STR)
                && Same(saved.DATASOURCE, configuration.DATASOURCE)
                && Same(saved.DATABASENAME, configuration.DATABASENAME)
                && Same(saved.USERID, configuration.USERID)
                && Same(saved.PASSWORD, configuration.PASSWORD)
                && saved.IS_WINDOWS_AUTH == configuration.IS_WINDOWS_AUTH;
        }

        private static bool Same(string saved, string edited)
        {
            return (saved ?? string.Empty) == (edited ?? string.Empty);
        }
    }
}
