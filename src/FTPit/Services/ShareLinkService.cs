using System;
using System.Collections.Generic;
using System.Linq;

namespace FTPit.Services
{
    public class ShareLinkService
    {
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "/";

            path = path.Replace('\\', '/');

            int proto = path.IndexOf("://", StringComparison.Ordinal);
            if (proto >= 0)
            {
                int slash = path.IndexOf('/', proto + 3);
                path = slash >= 0 ? path.Substring(slash) : "/";
            }

            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var stack = new List<string>();
            foreach (var p in parts)
            {
                // Segments are trimmed, so " a " becomes "a" and whitespace-only segments are
                // dropped.
                var seg = (p ?? "").Trim();
                if (seg.Length == 0 || seg == ".") continue;
                if (seg == "..")
                {
                    // A ".." at the root is ignored, so "/a/../../b" yields "/b".
                    if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    continue;
                }
                stack.Add(seg);
            }

            return "/" + string.Join("/", stack);
        }

        private static string EncodePath(string path)
        {
            // Each segment is percent-escaped on its own so the slashes survive, for example "my
            // file.txt" becomes "my%20file.txt".
            var encoded = (path ?? "/")
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(seg => Uri.EscapeDataString(seg ?? string.Empty));
            return "/" + string.Join("/", encoded);
        }

        private static bool LooksLikeDomain(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment))
                return false;
            // Any dotted segment without a colon counts, so "example.com" and "v1.2" both match
            // while "host:21" does not.
            return segment.Contains(".") && !segment.Contains(":");
        }

        public string BuildPublicUrlFromPath(string ftpFullPathOrUrl, string ftpHostFallback = null)
        {
            var normalized = NormalizePath(ftpFullPathOrUrl);
            var segments = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            string domainSegment = null;
            int domainIndex = -1;
            for (int i = 0; i < segments.Length - 1; i++)
            {
                if (!LooksLikeDomain(segments[i])) continue;
                domainSegment = segments[i];
                domainIndex = i;
                break;
            }

            if (!string.IsNullOrEmpty(domainSegment))
            {
                string after = "/" + string.Join("/", segments.Skip(domainIndex + 1));
                return "https://" + domainSegment + EncodePath(after);
            }

            if (!string.IsNullOrWhiteSpace(ftpHostFallback))
            {
                string baseDomain = ftpHostFallback.Trim();
                // The prefix check ignores case, so "FTP.example.com" becomes "example.com".
                if (baseDomain.StartsWith("ftp.", StringComparison.OrdinalIgnoreCase))
                    baseDomain = baseDomain.Substring(4);
                return "https://" + baseDomain + EncodePath(normalized);
            }

            // With no domain segment and no fallback host, the result is only an escaped relative
            // path such as "/a/b%20c".
            return EncodePath(normalized);
        }
    }
}
