// The start: the host's part for the hub scene, as the engine would load and run it. It creates the
// scene's objects with the game's classes, sets their fields, runs frames, walks the player and
// presses keys, and prints what the player sees. It holds no game logic of its own.
using System;
using System.IO;
using StandIn;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

/// <summary>
/// Static fields hold what Run, PressE and Print share across steps: the texts and panel they read,
/// and Tessa's guide.
/// </summary>
public static class Program
{
    private static TMP_Text introText, lineText, speakerText, promptText;
    private static GameObject dialogueRoot;
    private static TessaHubGuide tessa;
    /// <summary>
    /// The last line printed. Print writes a line only when the newly derived line differs from
    /// this one.
    /// </summary>
    private static string lastSeen;
    /// <summary>
    /// Starts at the enum's default value, so Tessa's first state is printed only once it differs
    /// from that default.
    /// </summary>
    private static TessaGuideState lastState;

    public static void Main()
    {
        Host.NewScene("Hub");
        Host.PersistentDataPath = Path.Combine(AppContext.BaseDirectory, "PersistentData");
        if (Directory.Exists(Host.PersistentDataPath))
        {
            Directory.Delete(Host.PersistentDataPath, true);
        }

        ProgressManager progress = Make<ProgressManager>("[ProgressManager]", Vector3.zero);

        GameObject player = new GameObject("Player");
        player.AddComponent<BoxCollider>();
        foreach (Type type in new[] { typeof(PlayerInputReader), typeof(PlayerStoryLock), typeof(PlayerMovement), typeof(PlayerHealth),
            typeof(PlayerStealthAbility), typeof(PlayerCrossbowShooter), typeof(PlayerProgressBridge) })
        {
            player.AddComponent(type);
        }

        // DialogueUI toggles this panel. Run and Print read its activeSelf to tell whether a
        // dialogue line is on screen.
        dialogueRoot = new GameObject("DialoguePanel");
        speakerText = Text("Speaker", dialogueRoot);
        lineText = Text("Line", dialogueRoot);
        Make<DialogueUI>("DialogueUI", Vector3.zero, "root", dialogueRoot, "speakerText", speakerText, "lineText", lineText);
        Make<DialogueRunner>("DialogueRunner", Vector3.zero);
        // One prompt text with no parent, passed to Tessa, the alchemist and the save point alike.
        promptText = Text("InteractPrompt", null);

        GameObject blackScreen = new GameObject("BlackScreen");
        TMP_Text introSpeaker = Text("IntroSpeaker", blackScreen);
        introText = Text("IntroMessage", blackScreen);

        Transform[] points = new Transform[4];
        string[] pointNames = { "AlchemistPoint", "BlacksmithPoint", "CampPoint", "ReadingPoint" };
        Vector3[] pointPositions = { new Vector3(4f, 0f, 8f), new Vector3(-6f, 0f, 8f), new Vector3(0f, 0f, 16f), new Vector3(-4f, 0f, -4f) };
        for (int i = 0; i < 4; i++)
        {
            points[i] = new GameObject(pointNames[i]).transform;
            points[i].position = pointPositions[i];
        }

        GameObject tessaObject = new GameObject("Tessa");
        tessaObject.AddComponent<NavMeshAgent>();
        // Fields go in as name/value pairs, set while the object is inactive; see Make.
        tessa = Make<TessaHubGuide>(tessaObject, new Vector3(0f, 0f, 2f),
            "alchemistPoint", points[0], "blacksmithPoint", points[1], "campPoint", points[2], "readingPoint", points[3],
            "interactionPromptText", promptText,
            "openingDialogue", Dialogue("tessa_opening", "Тесса", "О, ты очнулся! Я Тесса.", "Пойдём, я покажу тебе лагерь."),
            "controlsMessage", Dialogue("tessa_controls", "Подсказка", "[E] — говорить, [Q] — скрытность, ЛКМ — выстрел из арбалета."),
            "alchemistPointDialogue", Dialogue("tessa_alchemist", "Тесса", "Здесь работает Зельевар. У него всегда есть поручения."),
            "blacksmithPointDialogue", Dialogue("tessa_blacksmith", "Тесса", "А это кузница. Кузнец улучшит твой арбалет."),
            "campPointDialogue", Dialogue("tessa_camp", "Тесса", "Тут можно отдохнуть. Дальше — сам, а я пойду читать."));

        Make<AlchemistQuestGiver>("Alchemist", new Vector3(5f, 0f, 9f),
            "interactionPromptText", promptText,
            "firstQuestDialogue", Dialogue("alchemist_first", "Зельевар", "Вот зелье для сэра Эдрика.", "Отнеси его, и я заплачу."),
            "waitingForDeliveryDialogues", new[] { Dialogue("alchemist_wait_1", "Зельевар", "Сэр Эдрик всё ещё ждёт зелье.") });

        GameObject saveObject = new GameObject("SavePoint");
        saveObject.AddComponent<BoxCollider>();
        Make<SavePoint>(saveObject, new Vector3(0f, 0f, -8f), "fallbackSpawnPointId", "hub_campfire", "interactionPromptText", promptText);
        TMP_Text savedText = Text("SavedMessage", null);
        Make<SaveNotificationUI>("SaveNotification", Vector3.zero, "messageText", savedText);

        Make<FirstGameIntroSequence>("IntroSequence", Vector3.zero,
            "blackScreenCanvasGroup", blackScreen.AddComponent<CanvasGroup>(), "speakerText", introSpeaker, "messageText", introText);

        Console.WriteLine("== Вступление");
        // Frames run with the player standing still until ProgressManager reports the intro done
        // and the black screen is inactive.
        Run(() => !progress.IntroCompleted || blackScreen.activeSelf, () => { });

        Console.WriteLine("== Экскурсия с Тессой");
        // The player trails Tessa, keeping 2 units away, until her state becomes Reading.
        Run(() => tessa.State != TessaGuideState.Reading, () => Follow(player, tessa.transform.position, 2f));

        Console.WriteLine("== Зельевар");
        // The keep distance of 1.4 lies just inside the loop's 1.5 threshold. Follow stops the
        // player at 1.4, where the condition turns false, so the loop ends instead of running to
        // its frame cap.
        Run(() => Vector3.Distance(player.transform.position, new Vector3(5f, 0f, 9f)) > 1.5f,
            () => Follow(player, new Vector3(5f, 0f, 9f), 1.4f));
        // This press starts the alchemist's dialogue. The Run below advances its lines by E until
        // the quest phase becomes DeliverPotion.
        PressE();
        Run(() => progress.CurrentQuestPhase != QuestPhase.DeliverPotion, () => { });
        Console.WriteLine($"Получено задание: {progress.GetCurrentQuest().title}");

        Console.WriteLine("== Точка сохранения");
        Run(() => Vector3.Distance(player.transform.position, saveObject.transform.position) > 1f,
            () => Follow(player, saveObject.transform.position, 0.9f));
        // The trigger message is sent straight to the save point with the player's collider. The
        // frame after it lets the prompt text update before it is printed.
        saveObject.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
        Host.Frame();
        Console.WriteLine($"Подсказка: {promptText.text}");
        PressE();
        Console.WriteLine($"{savedText.text}: {Path.Combine(Host.PersistentDataPath, "the_last_potion_progress.json")}");
    }

    /// <summary>
    /// Frames until the condition ends; the player reads each dialogue line for a second, then
    /// presses E, and otherwise does what the step asks.
    /// </summary>
    private static void Run(Func<bool> condition, Action playerStep)
    {
        // Counts frames the dialogue panel has been open since the last press. It is reset after
        // each press.
        int shownFor = 0;
        // The 20000-frame cap ends a step whose condition never turns false.
        for (int frame = 0; condition() && frame < 20000; frame++)
        {
            // After 60 open frames, E is pressed. continue skips this iteration's frame, because
            // PressE already ran a frame and printed.
            if (dialogueRoot.activeSelf && ++shownFor >= 60)
            {
                shownFor = 0;
                PressE();
                continue;
            }

            // The player does not move while a dialogue line is shown.
            if (!dialogueRoot.activeSelf)
            {
                playerStep();
            }

            Host.Frame();
            Print();
        }
    }

    private static void PressE()
    {
        // The press is registered before the frame runs, so that frame's input handling sees it.
        Host.Press(Keyboard.current.eKey);
        Host.Frame();
        Print();
    }

    private static void Follow(GameObject player, Vector3 target, float keepDistance)
    {
        Vector3 toTarget = target - player.transform.position;
        if (toTarget.magnitude > keepDistance)
        {
            // Each call moves at most 4/60 units and never past keepDistance. Target 2.05 away
            // with keep 2: the step is Min(0.0667, 0.05) = 0.05, which lands exactly at 2.
            player.transform.position += toTarget.normalized * Mathf.Min(4f / 60f, toTarget.magnitude - keepDistance);
        }
    }

    /// <summary>
    /// What changed on screen this frame: a fully typed intro line, a dialogue line, Tessa's state.
    /// </summary>
    private static void Print()
    {
        if (tessa.State != lastState)
        {
            Console.WriteLine($"[Тесса: {tessa.State}]");
            lastState = tessa.State;
        }

        // The intro text counts only once fully typed, when maxVisibleCharacters reaches its
        // length. Otherwise an open dialogue panel is shown. With neither, lastSeen is kept, so
        // nothing prints.
        string seen = introText.gameObject.activeInHierarchy && introText.text.Length > 0 && introText.maxVisibleCharacters >= introText.text.Length
            ? "  " + introText.text
            : dialogueRoot.activeSelf ? $"  {speakerText.text}: {lineText.text}" : lastSeen;
        if (seen != lastSeen)
        {
            Console.WriteLine(seen);
            lastSeen = seen;
        }
    }

    private static T Make<T>(string name, Vector3 position, params object[] fields) where T : Component =>
        Make<T>(new GameObject(name), position, fields);

    /// <summary>
    /// As a scene load: the object inactive, the component's fields set, then the object activated.
    /// </summary>
    private static T Make<T>(GameObject go, Vector3 position, params object[] fields) where T : Component
    {
        go.transform.position = position;
        // Awake and OnEnable run on activation, so they already see the fields set below.
        // DialogueUI's Awake, for example, needs its root set before it can hide it.
        go.SetActive(false);
        T component = go.AddComponent<T>();
        // fields must come in name/value pairs. An odd count reads past the end of the array and
        // throws.
        for (int i = 0; i < fields.Length; i += 2)
        {
            Host.Set(component, (string)fields[i], fields[i + 1]);
        }

        go.SetActive(true);
        return component;
    }

    private static TMP_Text Text(string name, GameObject parent)
    {
        GameObject go = new GameObject(name);
        // A null parent leaves the text at the scene's top level.
        go.transform.SetParent(parent?.transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    private static DialogueData Dialogue(string id, string speaker, params string[] lines)
    {
        // lockPlayer and advanceOnInteract keep their initializers' value of true. Every dialogue
        // made here therefore advances by E, which is why Run presses E.
        DialogueData dialogue = ScriptableObject.CreateInstance<DialogueData>();
        Host.Set(dialogue, "dialogueId", id);
        Host.Set(dialogue, "speakerName", speaker);
        Host.Set(dialogue, "lines", lines);
        return dialogue;
    }
}
