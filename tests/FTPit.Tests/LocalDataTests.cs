/*
 * Tests ConfigService and LogManager against a private data folder. The constructor points
 * XDG_DATA_HOME at a new temporary directory, which .NET on Linux uses as LocalApplicationData,
 * and Dispose restores the previous value and deletes the folder. The variable is process-wide, so
 * correctness relies on xUnit not running the tests of one class in parallel. Because of this,
 * each test starts with no config file and no log file.
 */
using FTPit.Models;
using FTPit.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FTPit.Tests
{
    /// <summary>
    /// Config e log in LocalApplicationData, che su Linux e $XDG_DATA_HOME:
    /// ogni test ne usa una cartella temporanea propria (i test di una classe non girano in parallelo).
    /// </summary>
    public class LocalDataTests : IDisposable
    {
        private readonly string _dataHome;
        private readonly string _previous;

        public LocalDataTests()
        {
            // The previous value may be null. Setting the variable back to null in Dispose removes
            // it again.
            _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            _dataHome = Path.Combine(Path.GetTempPath(), "ftpit-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            try { Directory.Delete(_dataHome, true); } catch { }
        }

        [Fact]
        public void Config_WithoutFile_GivesDefaults()
        {
            var svc = new ConfigService();

            AppConfig cfg = svc.Load();

            // The config path is <data home>/FTPit/config.json. Load on a missing file returns the
            // defaults below and does not create the file.
            Assert.Equal(Path.Combine(_dataHome, "FTPit", "config.json"), svc.ConfigFile);
            Assert.False(File.Exists(svc.ConfigFile));
            Assert.Empty(cfg.Profiles);
            Assert.Equal("Sistema", cfg.Theme);
            Assert.Equal("it", cfg.Language);
            Assert.True(cfg.PromptOnDownload);
            Assert.Null(cfg.AutoConnectProfileId);
        }

        [Fact]
        public void Config_SaveThenLoad_KeepsProfilesAndSettings()
        {
            // The test does not set Id. It compares whatever value profile.Id holds, both in the
            // profile and in AutoConnectProfileId.
            var profile = new FtpProfile
            {
                Name = "Sito",
                EncryptedHost = "host-cifrato",
                EncryptedPassword = "pw-cifrata",
                UseTls = true,
                Passive = false,
                IsAuto = true,
            };
            var cfg = new AppConfig
            {
                Profiles = new List<FtpProfile> { profile },
                AutoConnectProfileId = profile.Id,
                Theme = "Scuro",
                DefaultSortColumn = "Size",
                PromptOnDownload = false,
                AutoCopyLinkOnUpload = true,
            };

            // Separate instances make Load read back what Save wrote, rather than anything held in
            // memory.
            new ConfigService().Save(cfg);
            AppConfig loaded = new ConfigService().Load();

            FtpProfile p = Assert.Single(loaded.Profiles);
            Assert.Equal(profile.Id, p.Id);
            Assert.Equal("Sito", p.Name);
            Assert.Equal("host-cifrato", p.EncryptedHost);
            Assert.Equal("pw-cifrata", p.EncryptedPassword);
            Assert.True(p.UseTls);
            Assert.False(p.Passive);
            Assert.True(p.IsAuto);
            Assert.Equal(profile.Id, loaded.AutoConnectProfileId);
            Assert.Equal("Scuro", loaded.Theme);
            Assert.Equal("Size", loaded.DefaultSortColumn);
            Assert.False(loaded.PromptOnDownload);
            Assert.True(loaded.AutoCopyLinkOnUpload);
        }

        [Fact]
        public void Log_WritesTimestampLevelAndMessage()
        {
            LogManager.Info("connesso a ftp.example.it");
            LogManager.Warning("lento");
            // Delete writes a log line with its own level, separate from Info and Warning.
            LogManager.Delete("/www/a.txt");

            Assert.Equal(Path.Combine(_dataHome, "FTPit", "ftpit.log"), LogManager.LogFilePath);
            string[] lines = File.ReadAllLines(LogManager.LogFilePath);
            // Exactly three lines are expected, which holds only because each test gets a fresh
            // data folder.
            Assert.Equal(3, lines.Length);
            // Each line has a bracketed "yyyy-MM-dd HH:mm:ss" timestamp, then a bracketed level
            // word, then the message. Group 1 holds the level and group 2 the message.
            var re = new Regex(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] \[(\w+)\] (.*)$");
            Assert.Equal(new[] { "INFO", "WARN", "DEL" }, Array.ConvertAll(lines, l => re.Match(l).Groups[1].Value));
            Assert.Equal("connesso a ftp.example.it", re.Match(lines[0]).Groups[2].Value);
        }
    }
}
