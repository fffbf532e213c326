using System;

namespace FTPit.Helpers;

/// <summary>Single source of truth for app name + displayed version.</summary>
public static class AppInfo
{
    public const string Version = "0.58";

    public const string AppName = "FTPit";

    public const string UpdateBaseUrl = "https://updates.example/sharing/update/FTPit/";

    public const string UpdateVersionFile = "currentversion.md";

    public static string FullTitle => $"{AppName}  {Version}";
}
