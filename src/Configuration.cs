namespace WorkItemMigrator
{
    // The settings that the requests are built from.
    class Configuration
    {
        public string UriString { get; set; }
        public string VersionNumber { get; set; }
        public string PersonalAccessToken { get; set; }
    }
}
