/// <summary>
/// Workbench, the first value and a new station's default, opens the window at once; Blacksmith
/// talks first.
/// </summary>
public enum UpgradeStationType
{
    Workbench,
    Blacksmith
}
