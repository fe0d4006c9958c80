/*
 * Binds three 0–1 sliders and their percentage labels to the master, SFX and UI volumes of
 * GameAudioManager. On enable, it copies the manager's current volumes into the sliders without
 * raising their events. It then listens for slider changes and passes each one to the manager, and
 * the listeners are removed on disable. The applyingValues flag makes the public setters ignore
 * calls while values are being pushed into the sliders.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class AudioSettingsController : MonoBehaviour
{
    [SerializeField]
    private Slider masterSlider;

    [SerializeField]
    private Slider sfxSlider;

    [SerializeField]
    private Slider uiSlider;

    [SerializeField]
    private TMP_Text masterValueText;

    [SerializeField]
    private TMP_Text sfxValueText;

    [SerializeField]
    private TMP_Text uiValueText;

    private bool applyingValues;

    private void Awake()
    {
        ConfigureSlider(masterSlider);
        ConfigureSlider(sfxSlider);
        ConfigureSlider(uiSlider);
    }

    private void OnEnable()
    {
        // Refreshing before subscribing, together with SetValueWithoutNotify, keeps the initial
        // sync from echoing back into the manager.
        RefreshFromManager();
        Subscribe();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    public void RefreshFromManager()
    {
        GameAudioManager manager = GameAudioManager.Instance;
        // Without a manager, the sliders keep whatever values they already have and the labels are
        // not updated.
        if (manager == null)
        {
            return;
        }

        applyingValues = true;
        SetSlider(masterSlider, manager.MasterVolume);
        SetSlider(sfxSlider, manager.SfxVolume);
        SetSlider(uiSlider, manager.UiVolume);
        applyingValues = false;
        RefreshLabels();
    }

    public void SetMasterVolume(float value)
    {
        if (applyingValues)
        {
            return;
        }

        // If no manager exists, the change goes nowhere, but the label still updates to match the
        // slider.
        GameAudioManager.Instance?.SetMasterVolume(value);
        RefreshLabels();
    }

    public void SetSfxVolume(float value)
    {
        if (applyingValues)
        {
            return;
        }

        GameAudioManager.Instance?.SetSfxVolume(value);
        RefreshLabels();
    }

    public void SetUiVolume(float value)
    {
        if (applyingValues)
        {
            return;
        }

        GameAudioManager.Instance?.SetUiVolume(value);
        RefreshLabels();
    }

    private void Subscribe()
    {
        if (masterSlider != null)
        {
            masterSlider.onValueChanged.AddListener(SetMasterVolume);
        }

        if (sfxSlider != null)
        {
            sfxSlider.onValueChanged.AddListener(SetSfxVolume);
        }

        if (uiSlider != null)
        {
            uiSlider.onValueChanged.AddListener(SetUiVolume);
        }
    }

    private void Unsubscribe()
    {
        if (masterSlider != null)
        {
            masterSlider.onValueChanged.RemoveListener(SetMasterVolume);
        }

        if (sfxSlider != null)
        {
            sfxSlider.onValueChanged.RemoveListener(SetSfxVolume);
        }

        if (uiSlider != null)
        {
            uiSlider.onValueChanged.RemoveListener(SetUiVolume);
        }
    }

    private void RefreshLabels()
    {
        SetValueText(masterValueText, masterSlider);
        SetValueText(sfxValueText, sfxSlider);
        SetValueText(uiValueText, uiSlider);
    }

    private static void ConfigureSlider(Slider slider)
    {
        if (slider == null)
        {
            return;
        }

        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
    }

    private static void SetSlider(Slider slider, float value)
    {
        if (slider != null)
        {
            // Values outside 0–1 are clamped before being shown, and the slider's change event
            // does not fire.
            slider.SetValueWithoutNotify(Mathf.Clamp01(value));
        }
    }

    private static void SetValueText(TMP_Text text, Slider slider)
    {
        if (text == null || slider == null)
        {
            return;
        }

        // The slider value is shown as a whole percentage. For example, 0.456 becomes 45.6 and is
        // shown as "46%".
        text.text = $"{Mathf.RoundToInt(slider.value * 100f)}%";
    }
}
