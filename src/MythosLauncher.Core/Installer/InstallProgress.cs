namespace MythosLauncher.Core;

/// Reports what the installer is doing and, while downloading, how far along it is.
public readonly record struct InstallProgress(string Stage, DownloadProgress? Download = null);
