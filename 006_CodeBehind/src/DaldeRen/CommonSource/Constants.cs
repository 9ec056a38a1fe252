namespace DaldeRen
{
    /// <summary>
    /// Names and keys of the add-in: its folders and files under Utility.fnGetAppBasePath(), the pass phrase of its
    /// key cache, its GWP address and the keys of its quatefen_config.
    /// </summary>
    public static class Constants
    {
        public const string MY_KEYS_FOLDER = "MyKeys";
        public const string KEYS_FILE = "quatefen_keys.dat";
        public const string KEYS_FILE_SIGN = "QUATEFEN_KEYS_FILE_V1";
        public const string PASS = "Qf7#AddinCache!3wN$p8";
        public const string CONTACTS = "Contacts";
        // the GWP service: the setting of the communication layer
        public static readonly string WS_URL = CommunicationLayer_GWPAuth.Properties.Settings.Default.CommunicationLayer_GWPAuth_GWPService_GWPService;

        public const string QUATEFEN_CONFIG = "quatefen_config";
        public const string SAVE_CREDENTIALS = "save_credentials";
        public const string SHOW_SECURE_DIALOG = "show_secure_dialog";
        public const string SEND_QUATEFEN_TEXT = "send_quatefen_text";
        public const string ENABLED = "enabled";
        public const string INVITE_CHECKED = "invite_checked";
    }
}
