/*
 * Drives TessaHubGuide, a NavMeshAgent guide who runs an opening dialogue, leads the player to
 * three points and then reads at a fourth. Build creates a ProgressManager that skips loading, a
 * player far from Tessa, a dialogue panel, four points and Tessa with her dialogues and book
 * objects. Until steps 0.05-second frames until a state is reached. The tests check the tour
 * order, the distances at which point dialogues and the reading prompt start, the progress flags
 * set along the way, and a guide that starts reading at once when the tutorial is already done.
 */
using System;
using StandIn;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class TessaHubGuideTests : SceneTest
{
    private ProgressManager progress;
    private PlayerInputReader player;
    private TMP_Text line, promptText;
    private GameObject prompt, closedBook, openBook;
    private TessaHubGuide tessa;
    private readonly Transform[] points = new Transform[4];

    /// <summary>
    /// hubDone marks the tutorial before Tessa exists, so her setup sees it as done; a campDialogue
    /// of false leaves the third point without a dialogue.
    /// </summary>
    private void Build(bool hubDone, bool campDialogue = true)
    {
        progress = Add<ProgressManager>("PM", "loadSaveOnAwake", false);
        if (hubDone)
        {
            progress.MarkHubTutorialCompleted();
        }

        player = Player();
        // Far from every point, so nothing starts until Near moves the player.
        player.transform.position = new Vector3(50f, 0f, 50f);
        line = DialoguePanel(new GameObject("Panel"));
        Vector3[] at = { new Vector3(10f, 0f, 0f), new Vector3(10f, 0f, 10f), new Vector3(0f, 0f, 10f), new Vector3(-5f, 0f, 0f) };
        for (int i = 0; i < 4; i++)
        {
            points[i] = new GameObject("P" + i).transform;
            points[i].position = at[i];
        }

        GameObject go = new GameObject("Tessa");
        go.AddComponent<NavMeshAgent>();
        prompt = new GameObject("Prompt");
        prompt.SetActive(false);
        promptText = Add<TMP_Text>("PromptText");
        closedBook = new GameObject("Closed");
        openBook = new GameObject("Open");
        tessa = Add<TessaHubGuide>(go, "alchemistPoint", points[0], "blacksmithPoint", points[1], "campPoint", points[2],
            "readingPoint", points[3], "openingDialogue", Dialogue("o", true, "o"), "controlsMessage", Dialogue("c", true, "c"),
            "alchemistPointDialogue", Dialogue("a", true, "a"), "blacksmithPointDialogue", Dialogue("b", true, "b"),
            "campPointDialogue", campDialogue ? Dialogue("k", true, "k") : null, "closedBookObject", closedBook, "openBookObject", openBook,
            "interactionPromptRoot", prompt, "interactionPromptText", promptText);
        Frames(2);
    }

    /// <summary>
    /// Allows up to 2000 frames of 0.05 s, or 100 s of game time, before failing.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        for (int i = 0; i < 2000 && !condition(); i++)
        {
            Host.Frame(0.05f);
        }

        Assert.True(condition());
    }

    /// <summary>
    /// Offsets the player along x from Tessa's current position, for checking distance thresholds.
    /// </summary>
    private void Near(float distance) =>
        player.transform.position = tessa.transform.position + new Vector3(distance, 0f, 0f);

    [Fact]
    public void TourOpensVisitsThreePointsThenReads()
    {
        Build(false);
        int opened = 0;
        Assert.Equal(TessaGuideState.WaitingForIntro, tessa.State);
        // Each E advances one line; after the controls line and one more frame, the opening is
        // recorded and the callback has run exactly once.
        tessa.PlayOpeningSequence(() => opened++);
        Assert.Equal("o", line.text);
        PressE();
        Assert.Equal("c", line.text);
        PressE();
        Frames(1);
        Assert.True(progress.TessaOpeningCompleted);
        Assert.Equal(1, opened);
        string[] said = { "a", "b", "k" };
        // At each point Tessa waits with the book closed; at 3.6 units the point dialogue does not
        // start and at 3.4 it does.
        for (int i = 0; i < 3; i++)
        {
            Until(() => tessa.State == TessaGuideState.WaitingForPlayer);
            Assert.True(Vector3.Distance(tessa.transform.position, points[i].position) < 0.7f);
            Assert.True(closedBook.activeSelf && !openBook.activeSelf);
            Near(3.6f);
            Frames(3);
            Assert.Equal(TessaGuideState.WaitingForPlayer, tessa.State);
            Near(3.4f);
            Frames(1);
            Assert.Equal(said[i], line.text);
            PressE();
        }

        // The tutorial counts as complete after the third point's dialogue, and Tessa then walks
        // to the reading point and opens the book.
        Assert.True(progress.HubTutorialCompleted);
        Until(() => tessa.State == TessaGuideState.Reading);
        Assert.True(Vector3.Distance(tessa.transform.position, points[3].position) < 0.7f);
        Assert.True(openBook.activeSelf && !closedBook.activeSelf);
    }

    [Fact]
    public void TourWithAPointDialogueUnsetAndNoArrivalDelayStillEndsReading()
    {
        Build(false, false);
        // A missing camp dialogue and zero arrivalDelay must not stall the tour; E is still
        // pressed at every point.
        Host.Set(tessa, "arrivalDelay", 0f);
        tessa.PlayOpeningSequence();
        PressE();
        PressE();
        for (int i = 0; i < 3; i++)
        {
            Until(() => tessa.State == TessaGuideState.WaitingForPlayer);
            Near(3.4f);
            Frames(1);
            PressE();
        }

        Until(() => tessa.State == TessaGuideState.Reading);
        Assert.True(progress.HubTutorialCompleted);
    }

    [Fact]
    public void ReadingTessaTalksOnPressNearHer()
    {
        // With the tutorial done before setup, Tessa starts at the reading point, already reading.
        Build(true);
        DialogueRunner own = tessa.GetComponentInChildren<DialogueRunner>();
        Assert.Equal(TessaGuideState.Reading, tessa.State);
        Assert.Equal(points[3].position, tessa.transform.position);
        Assert.True(openBook.activeSelf && !closedBook.activeSelf);
        // At 2.3 units E does nothing and no prompt shows; at 2.1 the prompt appears.
        Near(2.3f);
        PressE();
        Assert.False(prompt.activeSelf || own.IsRunning);
        Near(2.1f);
        Frames(1);
        Assert.True(prompt.activeSelf);
        Assert.Equal("Нажмите [E]", promptText.text);
        // Talking hides the prompt and runs her own DialogueRunner for two lines; after the last E
        // and one frame, the prompt returns.
        PressE();
        Assert.False(prompt.activeSelf);
        Assert.True(own.IsRunning);
        Assert.StartsWith("Не обращай", line.text);
        PressE();
        Assert.StartsWith("После твоего", line.text);
        PressE();
        Assert.False(own.IsRunning);
        Frames(1);
        Assert.True(prompt.activeSelf);
    }
}
