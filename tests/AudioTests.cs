/*
 * Checks the audio manager, its settings screen and two sources of sound. Manager builds a manager
 * whose arrow-impact and save clip lists both hold clips a and b, with master 0.5, sfx 0.4 and ui
 * 0.8. Settings builds three sliders with percent labels and binds them to a settings controller.
 * World sounds are counted by the name Unity gives objects made by AudioSource.PlayClipAtPoint,
 * while UI sounds are read from the manager's own AudioSource.
 */
using System.Linq;
using StandIn;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AudioTests : SceneTest
{
    /// <summary>
    /// These are tiny clips of 100 samples at 100 Hz. Only their identity is compared, never their
    /// content.
    /// </summary>
    private readonly AudioClip a = AudioClip.Create("a", 100, 1, 100, false);
    private readonly AudioClip b = AudioClip.Create("b", 100, 1, 100, false);
    private Slider[] sliders;
    private TMP_Text[] labels;

    private GameAudioManager Manager()
    {
        GameAudioData data = ScriptableObject.CreateInstance<GameAudioData>();
        data.playerArrowImpacts = new[] { a, b };
        data.gameSaved = new[] { a, b };
        return Add<GameAudioManager>("Audio", "data", data, "masterVolume", 0.5f, "sfxVolume", 0.4f, "uiVolume", 0.8f);
    }

    private void Settings()
    {
        sliders = new[] { Add<Slider>("M"), Add<Slider>("S"), Add<Slider>("U") };
        labels = new TMP_Text[] { Add<TMP_Text>("M%"), Add<TMP_Text>("S%"), Add<TMP_Text>("U%") };
        Add<AudioSettingsController>("Settings", "masterSlider", sliders[0], "sfxSlider", sliders[1], "uiSlider", sliders[2],
            "masterValueText", labels[0], "sfxValueText", labels[1], "uiValueText", labels[2]);
    }

    private static AudioSource[] OneShots() =>
        Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.name == "One shot audio").ToArray();

    [Fact]
    public void SlidersShowAndSetTheManagersVolumes()
    {
        GameAudioManager manager = Manager();
        Settings();
        // The sliders open at the manager's current volumes.
        Assert.Equal(new[] { 0.5f, 0.4f, 0.8f }, sliders.Select(s => s.value));
        Assert.Equal(new[] { "50%", "40%", "80%" }, labels.Select(l => l.text));
        sliders[0].value = 0.456f;
        sliders[1].value = 0.1f;
        sliders[2].value = 0.3f;
        Assert.Equal(new[] { 0.456f, 0.1f, 0.3f }, new[] { manager.MasterVolume, manager.SfxVolume, manager.UiVolume });
        // The labels round to whole percent, so 0.456 shows as 46%.
        Assert.Equal(new[] { "46%", "10%", "30%" }, labels.Select(l => l.text));
        // Values outside the 0 to 1 range are clamped: 2 becomes 1 and -1 becomes 0.
        manager.SetUiVolume(2f);
        manager.SetSfxVolume(-1f);
        Assert.Equal((1f, 0f), (manager.UiVolume, manager.SfxVolume));
    }

    [Fact]
    public void WithoutAManagerLabelsStillFollowTheSliders()
    {
        GameAudioManager manager = Manager();
        Object.Destroy(manager.gameObject);
        Host.Frame();
        Settings();
        sliders[1].value = 0.25f;
        Assert.Equal("25%", labels[1].text);
        // The destroyed manager still reads 0.4, which shows the slider did not reach it, even
        // though the label followed the slider.
        Assert.Equal(0.4f, manager.SfxVolume);
    }

    [Fact]
    public void ArrowImpactAndSavePlayAClipAtTheScaledVolume()
    {
        GameAudioManager manager = Manager();
        ArrowProjectile arrow = Add<ArrowProjectile>("Arrow");
        arrow.transform.position = new Vector3(1f, 2f, 3f);
        // The arrow is never launched; one hit on a plain collider is enough to play an impact
        // sound.
        arrow.SendMessage("OnTriggerEnter", new GameObject("Wall").AddComponent<BoxCollider>());
        AudioSource impact = Assert.Single(OneShots());
        Assert.Contains(impact.clip, new[] { a, b });
        // 0.2 is master 0.5 times sfx 0.4. The UI save sound below plays at 0.4, which is 0.5
        // times ui 0.8.
        Assert.Equal(0.2f, impact.volume, 4);
        Assert.True(impact.transform.position == new Vector3(1f, 2f, 3f));
        Add<SavePoint>("Save").SaveGame();
        AudioSource ui = manager.GetComponent<AudioSource>();
        Assert.True(ui.isPlaying);
        Assert.Contains(ui.clip, new[] { a, b });
        Assert.Equal(0.4f, ui.volume, 4);
    }

    [Fact]
    public void ClipsArePickedAtRandomAndNothingPlaysForAnEmptyListOrNoManager()
    {
        GameAudioManager manager = Manager();
        // Forty random picks from two clips all land on the same clip with probability 2 × 0.5^40,
        // so seeing both clips is effectively certain.
        for (int i = 0; i < 40; i++)
        {
            GameAudioManager.PlayWorldRandom(new[] { a, b }, Vector3.zero, 1f);
        }

        Assert.Equal(2, OneShots().Select(s => s.clip).Distinct().Count());
        GameAudioManager.PlayWorldRandom(null, Vector3.zero, 1f);
        GameAudioManager.PlayWorldRandom(new AudioClip[0], Vector3.zero, 1f);
        GameAudioManager.PlayUiRandom(new AudioClip[0], 1f);
        // A null or empty list plays nothing, so the UI source stays idle.
        Assert.False(manager.GetComponent<AudioSource>().isPlaying);
        Object.Destroy(manager.gameObject);
        Host.Frame();
        GameAudioManager.PlayWorldRandom(new[] { a }, Vector3.zero, 1f);
        GameAudioManager.PlayUiRandom(new[] { a }, 1f);
        // With no manager, neither call plays anything, and the count stays at the 40 sounds from
        // the loop.
        Assert.Equal(40, OneShots().Length);
    }
}
