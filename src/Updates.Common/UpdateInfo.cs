namespace Updates.Common
{
    /// <summary>
    /// What an installation's Url answers: the application and where it is installed and updated from.
    /// </summary>
    public class UpdateInfo
    {
        public string ApplicationID { get; set; }

        public string ApplicationName { get; set; }

        public string UpdateFolder { get; set; }

        public string Folder { get; set; }
    }
}
