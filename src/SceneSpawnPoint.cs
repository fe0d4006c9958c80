using UnityEngine;

/// <summary>
/// Точка появления игрока в сцене. Её ID записывается в сохранение для Continue.
/// </summary>
[DisallowMultipleComponent]
public sealed class SceneSpawnPoint : MonoBehaviour
{
    [Header("Точка появления")]
    [SerializeField] private string spawnPointId = string.Empty;

    public string SpawnPointId => spawnPointId;
}
