namespace RenvaZa.Setup;

/// <summary>
/// The run the window is doing, or last did.
/// </summary>
public enum SetupMode { Install, Repair, Remove }
