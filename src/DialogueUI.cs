using TMPro;
using UnityEngine;

/// <summary>
/// The dialogue panel: the speaker's name and the current line. Hidden until a dialogue shows a
/// line.
/// </summary>
[DisallowMultipleComponent]
public sealed class DialogueUI : MonoBehaviour
{
    [Header("Ссылки")]
    [SerializeField] private GameObject root;
    [SerializeField] private TMP_Text speakerText;
    [SerializeField] private TMP_Text lineText;

    private void Awake()
    {
        Hide();
    }

    public void Show(string speakerName, string line)
    {
        speakerText.text = speakerName;
        lineText.text = line;
        root.SetActive(true);
    }

    public void Hide()
    {
        root.SetActive(false);
    }
}
