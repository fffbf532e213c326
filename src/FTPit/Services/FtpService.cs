/*
 * Wraps FluentFTP's asynchronous client to list, upload, download, delete, rename and create
 * remote entries, using connection settings fixed at construction. Every public operation builds a
 * fresh client through CreateClient, connects, does one job and disposes the client when the
 * method returns. No connection or mutable state is shared between calls, so they can run in any
 * order. Listings become FtpItem objects with a synthetic ".." entry. TestAsync and
 * GetDateTimestampAsync turn failures into false or null, while transfer, rename and create errors
 * propagate to the caller.
 */
using FluentFTP;
using FTPit.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FTPit.Services
{
    public class FtpService
    {
        /// <summary>
        /// Set once in the constructor and only read by CreateClient, so one instance can serve
        /// concurrent operations.
        /// </summary>
        private readonly string _host;
        private readonly int _port;
        private readonly string _user;
        private readonly string _pass;
        private readonly bool _passive;
        private readonly bool _useTls;
        private readonly string _defaultPath;

        public FtpService(string host, int port, string user, string pass,
                          bool passive, bool useTls, string defaultPath)
        {
            _host = host;
            _port = port;
            _user = user;
            _pass = pass;
            _passive = passive;
            _useTls = useTls;
            _defaultPath = defaultPath;
        }

        /// <summary>
        /// Passive mode uses EPSV data connections and active mode uses PORT. TLS selects explicit
        /// mode, which upgrades a plain control connection, and otherwise no encryption is used.
        /// </summary>
        private AsyncFtpClient CreateClient()
        {
            var config = new FtpConfig
            {
                DataConnectionType = _passive
                    ? FtpDataConnectionType.EPSV
                    : FtpDataConnectionType.PORT,
                EncryptionMode = _useTls ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None,
                ValidateAnyCertificate = false,
            };

            return new AsyncFtpClient(_host, _user, _pass, _port, config);
        }

        /// <summary>
        /// Any exception from building or connecting the client becomes false, so callers cannot
        /// tell a bad host from bad credentials.
        /// </summary>
        public async Task<bool> TestAsync()
        {
            try
            {
                using var client = CreateClient();
                await client.Connect();
                return client.IsConnected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Full listing that asks the library to resolve modification times.
        /// </summary>
        public async Task<IList<FtpItem>> ListAsync(string remotePath)
        {
            using var client = CreateClient();
            await client.Connect();

            return await ListInternalAsync(client, remotePath, true);
        }

        /// <summary>
        /// Same as ListAsync but with FtpListOption.Auto, skipping the modification-time resolution
        /// that ListAsync requests.
        /// </summary>
        public async Task<IList<FtpItem>> ListAsyncFast(string remotePath)
        {
            using var client = CreateClient();
            await client.Connect();

            return await ListInternalAsync(client, remotePath, false);
        }

        /// <summary>
        /// Builds the parent entry first, then appends server entries in the order the server
        /// returned them.
        /// </summary>
        private static async Task<IList<FtpItem>> ListInternalAsync(AsyncFtpClient client, string remotePath, bool resolveModified)
        {
            var result = new List<FtpItem>();

            // The root gets no ".." entry, so navigation cannot climb above "/".
            if (remotePath != "/")
            {
                result.Add(new FtpItem
                {
                    Name = "..",
                    FullPath = !remotePath.Contains('/') ? "/" : remotePath.Substring(0, remotePath.LastIndexOf('/')) is "" ? "/" : remotePath.Substring(0, remotePath.LastIndexOf('/')),
                    IsDirectory = true,
                    Size = null,
                    Modified = "",
                });
            }

            // Modify asks FluentFTP to resolve modification dates it could not read from the
            // listing; Auto skips that.
            FtpListItem[] items = await client.GetListing(remotePath, resolveModified ? FtpListOption.Modify : FtpListOption.Auto);

            foreach (FtpListItem item in items)
            {
                // The server's own "." and ".." entries are dropped because the parent entry was
                // already synthesized above.
                if (item.Name == "." || item.Name == "..")
                    continue;

                string dateStr = "";
                // DateTime.MinValue means the date is unknown, which leaves Modified empty.
                // Otherwise it is formatted as a two-digit day, an abbreviated English month and a
                // four-digit year, independent of the user's culture.
                if (item.Modified != DateTime.MinValue)
                    dateStr = item.Modified.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

                result.Add(new FtpItem
                {
                    Name = item.Name,
                    FullPath = item.FullName,
                    IsDirectory = item.Type == FtpObjectType.Directory,
                    Size = item.Type == FtpObjectType.Directory ? null : item.Size,
                    Modified = dateStr,
                });
            }

            return result;
        }

        public async Task<bool> UploadAsync(string remotePath, string localFile,
                                            Action<long> progress = null,
                                            CancellationToken cancellationToken = default)
        {
            FileInfo fi = new FileInfo(localFile);
            // Keeps only the local file name and joins it to the remote folder: "/pub/" gives
            // "/pub/a.txt", and "/" trims to "" and gives "/a.txt".
            string remoteFullPath = remotePath.TrimEnd('/') + "/" + fi.Name;

            using var client = CreateClient();
            await client.Connect();

            // Read before the transfer starts; a missing local file throws FileNotFoundException
            // here.
            long fileSize = fi.Length;

            // An existing remote file is overwritten, the target folder must already exist, and no
            // post-transfer verification is done.
            FtpStatus status = await client.UploadFile(
                localFile,
                remoteFullPath,
                FtpRemoteExists.Overwrite,
                createRemoteDir: false,
                FtpVerify.None,
                new Progress<FtpProgress>(p =>
                {
                    // Converts the library's 0–100 percentage into bytes: 40% of a 2,000,000-byte
                    // file reports 800,000. Progress<T> runs this callback on the context that
                    // created it.
                    long transferred = (long)((p.Progress / 100.0) * fileSize);
                    progress?.Invoke(transferred);
                }),
                cancellationToken);

            // Any status other than Success, such as Skipped or Failed, returns false instead of
            // throwing.
            return status == FtpStatus.Success;
        }

        public async Task DownloadAsync(string remoteFile, string localFile,
                                        Action<long, long> progress = null)
        {
            using var client = CreateClient();
            await client.Connect();

            // Stays 0 if the size lookup throws, in which case progress reports 0 of 0 for the
            // whole download.
            long totalSize = 0;
            try
            {
                totalSize = await client.GetFileSize(remoteFile);
            }
            catch
            {
            }

            // Resume continues an existing local file instead of restarting it; download errors
            // propagate because nothing catches them here.
            await client.DownloadFile(
                localFile,
                remoteFile,
                FtpLocalExists.Resume,
                FtpVerify.None,
                new Progress<FtpProgress>(p =>
                {
                    // Same percentage-to-bytes conversion as the upload, also passing the total so
                    // callers can draw a bar.
                    long transferred = (long)((p.Progress / 100.0) * totalSize);
                    progress?.Invoke(transferred, totalSize);
                }));
        }

        /// <summary>
        /// Tries a file deletion first; any failure, including the path being a directory, falls
        /// through to deleting it as a directory.
        /// </summary>
        public async Task DeleteAsync(string remoteFile)
        {
            using var client = CreateClient();
            await client.Connect();
            try
            {
                await client.DeleteFile(remoteFile);
            }
            catch
            {
                // If this also fails, its exception, not the file deletion's, is the one the
                // caller sees.
                await client.DeleteDirectory(remoteFile);
            }
        }

        public async Task RenameAsync(string remoteFile, string newPath)
        {
            using var client = CreateClient();
            await client.Connect();
            // newPath is a full remote path, so a different parent folder in it moves the entry.
            await client.Rename(remoteFile, newPath);
        }

        public async Task MakeDirectoryAsync(string fullPath)
        {
            using var client = CreateClient();
            await client.Connect();
            await client.CreateDirectory(fullPath);
        }

        /// <summary>
        /// Returns null both when the server reports no time (DateTime.MinValue) and when anything
        /// throws. The client is created inside the try, so connection failures also yield null.
        /// </summary>
        public async Task<DateTime?> GetDateTimestampAsync(string fullPath)
        {
            try
            {
                using var client = CreateClient();
                await client.Connect();
                DateTime ts = await client.GetModifiedTime(fullPath);
                return ts == DateTime.MinValue ? null : ts;
            }
            catch
            {
                return null;
            }
        }
    }
}
