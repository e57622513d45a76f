namespace RenvaZa.Setup;

/// <summary>
/// What the type pane asks an install for. Parent is the folder that RENVAZA goes in.
/// </summary>
public class SetupChoices
{
    public bool Full { get; set; }
    public bool StartMenu { get; set; }
    public bool Desktop { get; set; }
    public string Parent { get; set; }
}
