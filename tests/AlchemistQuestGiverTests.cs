/*
 * Drives the alchemist quest giver through a built scene by moving the player along x, pressing E
 * and checking the dialogue panel text, the runner state, the prompt and the progress manager's
 * quest phase. Build wires a progress manager, optionally with the hub tutorial done, a player, a
 * panel, a runner and a giver with first, waiting, turn-in and all-done dialogues. Gold rewards
 * land in the gold list, and the giver's start and finish events bump two counters that the first
 * test totals.
 */
using System.Collections.Generic;
using StandIn;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Xunit;

public class AlchemistQuestGiverTests : SceneTest
{
    private ProgressManager progress;
    private PlayerInputReader player;
    private TMP_Text line;
    private DialogueRunner runner;
    private AlchemistQuestGiver giver;
    private GameObject prompt;
    /// <summary>
    /// Each gold reward the giver raises is appended, so its count is the number of paid turn-ins.
    /// </summary>
    private readonly List<int> gold = new List<int>();
    private int started, finished;

    /// <summary>
    /// Dialogue whose text is its own id, so line.text names the dialogue that ran.
    /// </summary>
    private static DialogueData D(string id) => Dialogue(id, true, id);

    private void Build(bool hubDone)
    {
        progress = Add<ProgressManager>("PM", "loadSaveOnAwake", false);
        if (hubDone)
        {
            progress.MarkHubTutorialCompleted();
        }

        player = Player();
        line = DialoguePanel(new GameObject("Panel"));
        runner = Add<DialogueRunner>("Runner");
        prompt = new GameObject("Prompt");
        IntUnityEvent reward = new IntUnityEvent();
        reward.AddListener(gold.Add);
        UnityEvent onStarted = new UnityEvent(), onFinished = new UnityEvent();
        onStarted.AddListener(() => started++);
        onFinished.AddListener(() => finished++);
        giver = Add<AlchemistQuestGiver>("Alchemist", "firstQuestDialogue", D("first"),
            "waitingForDeliveryDialogues", new[] { D("w0"), D("w1"), D("w2"), D("w3") },
            "returnAndNextQuestDialogues", new[] { D("r0"), D("r1"), D("r2") },
            "finalQuestTurnInDialogue", D("r3"), "allQuestsCompletedDialogue", D("all"),
            "interactionPromptRoot", prompt, "onGoldRewardReceived", reward,
            "onConversationStarted", onStarted, "onConversationFinished", onFinished);
        At(1f);
    }

    private void At(float x) => player.transform.position = new Vector3(x, 0f, 0f);

    /// <summary>
    /// The first E opens the conversation and shows id, and the second ends it; giver and runner
    /// must both report it active in between and neither after.
    /// </summary>
    private void Talk(string id)
    {
        PressE();
        Assert.Equal(id, line.text);
        Assert.True(giver.IsConversationActive && runner.IsRunning);
        PressE();
        Assert.False(giver.IsConversationActive || runner.IsRunning);
    }

    [Fact]
    public void PressNearHimPlaysThePlannedDialogueAndAppliesIt()
    {
        Build(true);
        // At x 2.3 a press starts nothing and the prompt stays hidden; at x 2.1, one frame later,
        // the prompt shows.
        At(2.3f);
        PressE();
        Assert.False(runner.IsRunning || prompt.activeSelf);
        At(2.1f);
        Frames(1);
        Assert.True(prompt.activeSelf);
        // While the runner plays another dialogue, a press leaves the giver inactive yet still
        // raises started and finished once each.
        DialogueData busy = Dialogue("busy", false, "busy");
        Host.Set(busy, "lockPlayer", false);
        runner.TryStartDialogue(busy, null);
        PressE();
        Assert.Equal((false, 1, 1), (giver.IsConversationActive, started, finished));
        runner.StopDialogue();
        Talk("first");
        Assert.Equal(QuestPhase.DeliverPotion, progress.CurrentQuestPhase);
        Talk("w0");
        Assert.Equal(QuestPhase.DeliverPotion, progress.CurrentQuestPhase);
        // Each delivered potion makes the next visit a turn-in paying 50 gold: r0 to r2 come from
        // returnAndNextQuestDialogues and r3 from finalQuestTurnInDialogue.
        for (int i = 0; i < 4; i++)
        {
            progress.TryDeliverQuestPotion(i);
            Talk("r" + i);
            Assert.Equal(i + 1, gold.Count);
            Assert.Equal(50, gold[i]);
        }

        Assert.True(progress.AllQuestsCompleted);
        Talk("all");
        Assert.Equal(4, gold.Count);
        // Eight: the press while busy, first, w0, four turn-ins and all.
        Assert.Equal((8, 8), (started, finished));
    }

    [Fact]
    public void BeforeTheTourEndsOnlyTheTutorialDialogueIsAllowed()
    {
        Build(false);
        // With the hub tutorial not done and no tutorial dialogue set, a press does nothing and
        // the prompt stays hidden.
        PressE();
        Assert.False(runner.IsRunning || giver.IsConversationActive || prompt.activeSelf);
        Host.Set(giver, "tutorialNotCompletedDialogue", D("tut"));
        Talk("tut");
        Assert.Equal(QuestPhase.NotStarted, progress.CurrentQuestPhase);
    }

    [Fact]
    public void LeavesThePressToTessaWhenNearerHerReadingSpot()
    {
        Build(true);
        Transform spot = new GameObject("Spot").transform;
        spot.position = new Vector3(3f, 0f, 0f);
        GameObject go = new GameObject("Tessa");
        go.AddComponent<NavMeshAgent>();
        Add<TessaHubGuide>(go, "readingPoint", spot);
        At(0.9f);
        Frames(3);
        Assert.True(prompt.activeSelf);
        // At x 2 the player is 1 from the reading spot at x 3, so the prompt hides and E starts no
        // giver conversation, though the panel gets a line that is none of the giver's ids.
        At(2f);
        Frames(1);
        Assert.False(prompt.activeSelf);
        PressE();
        Assert.False(giver.IsConversationActive || runner.IsRunning);
        Assert.StartsWith("Не обращай", line.text);
    }
}
