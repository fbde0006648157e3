namespace HQ.Connector.Configuration.App.Model
{
    /// <summary>
    /// The values that the settings window edits and ConfigurationRepository.SaveConfiguration
    /// writes to the settings file.
    /// </summary>
    public class ConfigurationMember
    {
        public string LOGIN_DOMAIN { get; set; }
        public string ACCESS_KEY { get; set; }
        public string API_KEY { get; set; }
        public string DOMAIN_URL { get; set; }
        public string PROVISION_SESSION_KEY { get; set; }
        public string API_KEY_TYPE { get; set; }
        public bool IS_COUNTERPOINT_STORED_PROCEDURES_INSTALLED { get; set; }
        public string DATABASE_CONNECTION_STR { get; set; }
        public string DATASOURCE { get; set; }
        public string DATABASENAME { get; set; }
        public string USERID { get; set; }
        public string PASSWORD { get; set; }
        public bool IS_WINDOWS_AUTH { get; set; }
        public string NCR_PASSWORD { get; set; }
        public string NCR_USER_ID { get; set; }
        public string NCR_API_URL { get; set; }
        public bool IS_BLOYAL_SETTINGS_TESTPASS { get; set; }
        public bool IS_NCR_DATABASE_SETTINGS_TESTPASS { get; set; }
        public bool IS_NCR_API_TESTPASS { get; set; }
        public string GiftCardTenderCode { get; set; }
        public string LoyaltyTenderCode { get; set; }
    }
}
