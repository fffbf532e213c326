/*
 * Holds the application's settings as a plain object that is written to and read from JSON, with
 * the initializer values standing in for properties the stored file does not contain. The flat
 * host, port, user, password and remote path fields are an older single-connection layout.
 * HasLegacyValues reports whether any of them still carries data, so the loader can move it into
 * the Profiles list.
 */
using System.Collections.Generic;

namespace FTPit.Models
{
    public class AppConfig
    {
        /// <summary>
        /// Matches the Id of an entry in Profiles; Load sets it to the migrated profile's Id.
        /// </summary>
        public string AutoConnectProfileId { get; set; }
        public string FtpHost { get; set; }
        public int FtpPort { get; set; }
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }
        public bool UseTls { get; set; }
        public bool Passive { get; set; }
        public string DefaultRemotePath { get; set; }
        public bool AutoCopyLinkOnUpload { get; set; }
        public bool AutoConnectOnStartup { get; set; }
        public string DefaultDownloadFolder { get; set; } = "";
        public string Theme { get; set; } = "Sistema";
        public string UiSkin { get; set; } = "Terminal";
        public string AccentColor { get; set; }
        public string Language { get; set; } = "it";
        public string IconPack { get; set; } = "Predefinito";
        public string EncryptedSecretModes { get; set; }
        public bool StartFullscreen { get; set; }
        public bool PreloadFolders { get; set; }
        public bool PromptOnDownload { get; set; } = true;
        public bool ShowLogPanel { get; set; } = true;
        public bool AutoUpdateEnabled { get; set; }
        public bool ShowDebugInConsole { get; set; }
        public bool ShowActionStatus { get; set; }
        public string DefaultSortColumn { get; set; } = "Name";
        public string DefaultSortDirection { get; set; } = "Ascending";
        public bool ConfirmOnMove { get; set; } = true;
        public bool UseCustomHighlighting { get; set; }

        /// <summary>
        /// Deserializing an explicit null replaces this empty list, so Load replaces a null
        /// Profiles with an empty list again.
        /// </summary>
        public List<FtpProfile> Profiles { get; set; } = new List<FtpProfile>();

        /// <summary>
        /// UseTls and Passive are not checked, so a file whose only legacy data is those two flags
        /// counts as having none.
        /// </summary>
        public bool HasLegacyValues()
        {
            return !string.IsNullOrEmpty(FtpHost)
                || !string.IsNullOrEmpty(Username)
                || !string.IsNullOrEmpty(EncryptedPassword)
                || !string.IsNullOrEmpty(DefaultRemotePath)
                || FtpPort != 0;
        }
    }
}
