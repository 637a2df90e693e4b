namespace MEC.Outlook.Core
{
    /// <summary>
    ///   Where and as whom the add-in calls the client access service; user name and password are encrypted.
    /// </summary>
    public class ClientServiceProps
    {
        public string URL { get; set; }
        public string EncUsername { get; set; }
        public string EncPassword { get; set; }
        public string Domain { get; set; }
        public bool IsWindowsAuth { get; set; }
        public bool IgnoreSSLErros { get; set; }
    }

    /// <summary>
    ///   The add-in's settings as the settings and about forms show them.
    /// </summary>
    public class AddInSettings
    {
        public bool UseCustomMElocation { get; set; }
        public string CustomMElocation { get; set; }
        public string DefaultMElocation { get; set; }
        public string Language { get; set; }
        public bool SaveCredentials { get; set; }
        public ClientServiceProps ClientProperties { get; set; }
    }
}
