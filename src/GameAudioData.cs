/*
 * Sound clip lists for combat and UI, picked at random.
 */
using UnityEngine;

public sealed class GameAudioData : ScriptableObject
{
    [Header("Бой")]
    public AudioClip[] playerArrowImpacts;

    [Header("Интерфейс")]
    public AudioClip[] gameSaved;
}
