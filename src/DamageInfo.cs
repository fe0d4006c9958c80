using UnityEngine;

/// <summary>
/// One hit: how much damage, who dealt it and from which faction, where it landed and which way
/// it travelled.
/// </summary>
public readonly struct DamageInfo
{
    public DamageInfo(int amount, GameObject source, CombatFaction sourceFaction, Vector3 point, Vector3 direction)
    {
        Amount = amount;
        Source = source;
        SourceFaction = sourceFaction;
        Point = point;
        Direction = direction;
    }

    public int Amount { get; }
    public GameObject Source { get; }
    public CombatFaction SourceFaction { get; }
    public Vector3 Point { get; }
    public Vector3 Direction { get; }
}
