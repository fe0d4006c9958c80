/// <summary>
/// Which side a hit or a health pool belongs to.
/// </summary>
public enum CombatFaction
{
    Player,
    Enemy
}
