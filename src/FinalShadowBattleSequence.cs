using UnityEngine;

/// <summary>
/// Появление Тени в финальной встрече, beside FinalShadowEncounterController. Without a spawn
/// point, this object's own transform is the spawn point.
/// </summary>
[DisallowMultipleComponent]
public sealed class FinalShadowBattleSequence : MonoBehaviour
{
    [Header("Тень")]
    [SerializeField] private GameObject shadowObject;
    [SerializeField] private Transform shadowSpawnPoint;

    public void BeginShadowSpawn()
    {
        if (shadowObject == null)
        {
            return;
        }

        Transform spawn = shadowSpawnPoint != null ? shadowSpawnPoint : transform;
        shadowObject.transform.position = spawn.position;
        shadowObject.transform.rotation = spawn.rotation;
        shadowObject.SetActive(true);
    }

    public Vector3 GetShadowSpawnPosition()
    {
        return shadowSpawnPoint != null ? shadowSpawnPoint.position : transform.position;
    }
}
