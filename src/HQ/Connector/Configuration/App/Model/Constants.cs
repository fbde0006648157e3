namespace HQ.Connector.Configuration.App.Model
{
    public static class Constants
    {
        /// <summary>
        /// Identifies this connector to the loyalty service when an access key is requested or a
        /// provisioning session is opened.
        /// </summary>
        public const string BLOYAL_POS_CONNECTOR_KEY = "e028e6d9-27d5-4627-aa28-76a388fd6d89";
    }
}
