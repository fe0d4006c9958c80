/// <summary>
/// Состояния финальной встречи. Waiting comes first: it is the state a new controller is in.
/// </summary>
public enum FinalShadowEncounterState
{
    Waiting,
    Activated,
    UnknownVoiceDialogue,
    PlayerDrinkingPotion,
    ShadowSpawnRequested,
    FinalBattlePending,
    FinalBattleStarted,
    FinalBossDefeated,
    EndingRequested,
    Completed,
    Interrupted
}
