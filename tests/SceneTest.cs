using System;
using System.IO;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from a new scene and a temporary persistentDataPath. Objects are made as a scene
/// load makes them: inactive, fields set, then activated.
/// </summary>
public abstract class SceneTest : IDisposable
{
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected SceneTest()
    {
        Host.NewScene("Hub");
        Host.PersistentDataPath = Path.Combine(Path.GetTempPath(), "tlp-tests-" + Guid.NewGuid().ToString("N"));
        Console.SetOut(Log);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        Host.NewScene("Empty");
        if (Directory.Exists(Host.PersistentDataPath))
        {
            Directory.Delete(Host.PersistentDataPath, true);
        }
    }

    /// <summary>
    /// A component on a new object (or on the given one), its fields set in name, value pairs before
    /// its Awake.
    /// </summary>
    protected static T Add<T>(string name, params object[] fields) where T : Component =>
        Add<T>(new GameObject(name), fields);

    protected static T Add<T>(GameObject go, params object[] fields) where T : Component
    {
        bool active = go.activeSelf;
        go.SetActive(false);
        T component = go.AddComponent<T>();
        for (int i = 0; i < fields.Length; i += 2)
        {
            Host.Set(component, (string)fields[i], fields[i + 1]);
        }

        go.SetActive(active);
        return component;
    }

    protected static GameObject Child(string name, Component parent, Vector3 position = default)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.position = position;
        return go;
    }

    /// <summary>
    /// The player as the scene has it: input reader, story lock and movement.
    /// </summary>
    protected static PlayerInputReader Player()
    {
        PlayerInputReader input = Add<PlayerInputReader>("Player");
        Add<PlayerStoryLock>(input.gameObject);
        Add<PlayerMovement>(input.gameObject);
        return input;
    }

    /// <summary>
    /// The dialogue panel on the given root; returns its line text.
    /// </summary>
    protected static TMP_Text DialoguePanel(GameObject root)
    {
        TMP_Text line = Add<TextMeshProUGUI>("Line");
        Add<DialogueUI>("DialogueUI", "root", root, "speakerText", Add<TextMeshProUGUI>("Speaker"), "lineText", line);
        return line;
    }

    protected static DialogueData Dialogue(string id, bool advanceOnInteract, params string[] lines)
    {
        DialogueData dialogue = ScriptableObject.CreateInstance<DialogueData>();
        Host.Set(dialogue, "dialogueId", id);
        Host.Set(dialogue, "speakerName", "Тесса");
        Host.Set(dialogue, "lockPlayer", true);
        Host.Set(dialogue, "advanceOnInteract", advanceOnInteract);
        Host.Set(dialogue, "lines", lines);
        return dialogue;
    }

    protected static void Frames(int count, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++)
        {
            Host.Frame(deltaTime);
        }
    }

    /// <summary>
    /// Presses the button and runs the frame that reads it.
    /// </summary>
    protected static void Press(ButtonControl button, float deltaTime = 1f / 60f)
    {
        Host.Press(button);
        Host.Frame(deltaTime);
    }

    protected static void PressE() => Press(Keyboard.current.eKey);
}
