using UnityEngine;

/// <summary>
/// The scene's audio manager. World sounds play at volume × master × sfx, UI sounds on the
/// manager's own AudioSource at volume × master × ui. Without a manager, or for a null or empty
/// clip list, nothing plays.
/// </summary>
[DisallowMultipleComponent]
public sealed class GameAudioManager : MonoBehaviour
{
    public static GameAudioManager Instance { get; private set; }

    [Header("Звуки")]
    [SerializeField] private GameAudioData data;

    [Header("Громкость")]
    [SerializeField, Range(0f, 1f)] private float masterVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float sfxVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float uiVolume = 1f;

    private AudioSource uiSource;

    public GameAudioData Data => data;
    public float MasterVolume => masterVolume;
    public float SfxVolume => sfxVolume;
    public float UiVolume => uiVolume;

    private void Awake()
    {
        Instance = this;
        uiSource = GetComponent<AudioSource>();

        if (uiSource == null)
        {
            uiSource = gameObject.AddComponent<AudioSource>();
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SetMasterVolume(float value)
    {
        masterVolume = Mathf.Clamp01(value);
    }

    public void SetSfxVolume(float value)
    {
        sfxVolume = Mathf.Clamp01(value);
    }

    public void SetUiVolume(float value)
    {
        uiVolume = Mathf.Clamp01(value);
    }

    public static void PlayWorldRandom(AudioClip[] clips, Vector3 position, float volume)
    {
        AudioClip clip = PickClip(clips);
        if (clip == null)
        {
            return;
        }

        AudioSource.PlayClipAtPoint(clip, position, volume * Instance.masterVolume * Instance.sfxVolume);
    }

    public static void PlayUiRandom(AudioClip[] clips, float volume)
    {
        AudioClip clip = PickClip(clips);
        if (clip == null)
        {
            return;
        }

        Instance.uiSource.clip = clip;
        Instance.uiSource.volume = volume * Instance.masterVolume * Instance.uiVolume;
        Instance.uiSource.Play();
    }

    /// <summary>
    /// Returns null when there is no manager or nothing to pick from, so the caller plays nothing.
    /// </summary>
    private static AudioClip PickClip(AudioClip[] clips)
    {
        if (Instance == null || clips == null || clips.Length == 0)
        {
            return null;
        }

        return clips[Random.Range(0, clips.Length)];
    }
}
