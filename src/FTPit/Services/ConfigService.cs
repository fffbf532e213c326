/*
 * Reads and writes config.json, stored as indented UTF-8 JSON in an FTPit folder under the user's
 * local application data. Load returns a fresh AppConfig when no file exists. Otherwise it turns
 * the old single-connection layout into one profile named "Default", encrypting its values for the
 * current user through CryptoService, and writes the migrated file back through Save at once. Both
 * methods create the folder first, so callers need no setup call.
 */
using FTPit.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace FTPit.Services
{
    public class ConfigService
    {
        public string ConfigFolder
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FTPit");
            }
        }

        public string ConfigFile
        {
            get { return System.IO.Path.Combine(ConfigFolder, "config.json"); }
        }

        public AppConfig Load()
        {
            Directory.CreateDirectory(ConfigFolder);
            if (!File.Exists(ConfigFile))
                return new AppConfig();

            var json = File.ReadAllText(ConfigFile, System.Text.Encoding.UTF8);
            // A file holding only the JSON literal null, or empty text, deserializes to null and
            // falls back to defaults here.
            var cfg = JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();

            // Migrazione one-shot: vecchio profilo singolo -> nuova lista di profili.
            if (cfg.Profiles == null || cfg.Profiles.Count == 0)
            {
                if (cfg.HasLegacyValues())
                {
                    // A legacy port of 0 is stored as "21" and a blank remote path as "/". The
                    // password is copied as it is because it is already stored encrypted.
                    FtpProfile profile = new FtpProfile
                    {
                        Name = "Default",
                        EncryptedHost = CryptoService.Protect(cfg.FtpHost ?? ""),
                        EncryptedPort = CryptoService.Protect((cfg.FtpPort == 0 ? 21 : cfg.FtpPort).ToString()),
                        EncryptedUsername = CryptoService.Protect(cfg.Username ?? ""),
                        EncryptedPassword = cfg.EncryptedPassword,
                        UseTls = cfg.UseTls,
                        Passive = cfg.Passive,
                        EncryptedDefaultRemotePath = CryptoService.Protect(string.IsNullOrWhiteSpace(cfg.DefaultRemotePath)
                            ? "/"
                            : cfg.DefaultRemotePath),
                    };
                    cfg.Profiles = new List<FtpProfile> { profile };
                    cfg.AutoConnectProfileId = profile.Id;

                    // Clearing the legacy fields makes HasLegacyValues false on the next Load, so
                    // the migration runs only once; Passive goes back to its true state rather
                    // than false.
                    cfg.FtpHost = null;
                    cfg.FtpPort = 0;
                    cfg.Username = null;
                    cfg.EncryptedPassword = null;
                    cfg.UseTls = false;
                    cfg.Passive = true;
                    cfg.DefaultRemotePath = null;

                    // Persisting at once means the encrypted profile and cleared fields survive
                    // even if the caller never saves.
                    Save(cfg);
                }
            }

            if (cfg.Profiles == null)
                cfg.Profiles = new List<FtpProfile>();

            return cfg;
        }

        public void Save(AppConfig cfg)
        {
            Directory.CreateDirectory(ConfigFolder);
            string json = JsonConvert.SerializeObject(cfg, Formatting.Indented);
            File.WriteAllText(ConfigFile, json, System.Text.Encoding.UTF8);
        }
    }
}
