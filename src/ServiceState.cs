namespace RenvaZa.Setup;

/// <summary>
/// The state of the RenvaZa Service on this computer.
/// </summary>
public enum ServiceState { NotInstalled, Stopped, Running }
