namespace RenvaZa.Setup;

/// <summary>
/// The install steps that change the status line.
/// </summary>
public enum InstallStep { Copying, Shortcuts, Service }
