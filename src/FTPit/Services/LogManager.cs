/*
 * Appends timestamped lines to ftpit.log, in the same FTPit local application data folder as the
 * settings. Each public method only passes its level tag to Write. Write takes a process-wide
 * lock, recreates the folder and empties the file once it reaches the size cap. It swallows every
 * exception, so a logging call never throws to its caller. EnsureLogFileExists creates an empty
 * file and runs outside the lock.
 */
using System;
using System.IO;
using System.Text;

namespace FTPit.Services
{
    public static class LogManager
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// The long suffix keeps the product from overflowing int: 3·1024³ is 3,221,225,472, above
        /// int.MaxValue of 2,147,483,647.
        /// </summary>
        private const long MaxLogSizeBytes = 3L * 1024L * 1024L * 1024L;

        public static string LogFilePath
        {
            get
            {
                return System.IO.Path.Combine(
                    System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "FTPit"),
                    "ftpit.log");
            }
        }

        public static void EnsureLogFileExists()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogFilePath) ?? string.Empty);
            if (!File.Exists(LogFilePath))
            {
                File.WriteAllText(LogFilePath, "", Encoding.UTF8);
            }
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogFilePath) ?? string.Empty);
                    // The file is emptied rather than rotated, and the size is checked before
                    // appending, so the last line written can take it slightly past the cap.
                    if (File.Exists(LogFilePath) && new FileInfo(LogFilePath).Length >= MaxLogSizeBytes)
                    {
                        File.WriteAllText(LogFilePath, "", Encoding.UTF8);
                    }
                    // Uses local time, giving lines shaped like "[yyyy-MM-dd HH:mm:ss] [WARN]
                    // message".
                    string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
                    File.AppendAllText(LogFilePath, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warning(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Up(string message)
        {
            Write("UP", message);
        }

        public static void Down(string message)
        {
            Write("DOWN", message);
        }

        public static void Delete(string message)
        {
            Write("DEL", message);
        }

        public static void Move(string message)
        {
            Write("MOVE", message);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }
    }
}
