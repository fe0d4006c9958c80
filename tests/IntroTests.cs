/*
 * Tests the first-launch intro and its hand-over to the hub guide. Build makes a progress manager
 * that does not load a save, a player, a dialogue panel and the guide, whose opening dialogue does
 * not lock the player and whose reading point is at x = 5. It also makes the intro, with a black
 * screen and typed text at 16 characters per second. Whether the intro runs depends on the
 * progress flags set before the first frame.
 */
using System.Collections.Generic;
using StandIn;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class IntroTests : SceneTest
{
    private ProgressManager progress;
    private PlayerStoryLock storyLock;
    private CanvasGroup screen;
    private TMP_Text speaker, message, line;
    private TessaHubGuide tessa;
    private Transform spot;

    private void Build()
    {
        progress = Add<ProgressManager>("PM", "loadSaveOnAwake", false);
        storyLock = Player().GetComponent<PlayerStoryLock>();
        line = DialoguePanel(new GameObject("Panel"));
        DialogueData opening = Dialogue("open", true, "Привет");
        // The opening dialogue does not lock, so any lock observed here belongs to the intro.
        Host.Set(opening, "lockPlayer", false);
        spot = new GameObject("Spot").transform;
        spot.position = new Vector3(5f, 0f, 0f);
        GameObject go = new GameObject("Tessa");
        go.AddComponent<NavMeshAgent>();
        tessa = Add<TessaHubGuide>(go, "openingDialogue", opening, "readingPoint", spot);
        screen = Add<CanvasGroup>("Black");
        speaker = Add<TMP_Text>("Speaker");
        message = Add<TMP_Text>("Message");
        Add<FirstGameIntroSequence>("Intro", "blackScreenCanvasGroup", screen, "speakerText", speaker,
            "messageText", message, "charactersPerSecond", 16f);
    }

    [Fact]
    public void FirstLaunchTypesTheLinesThenStartsTessa()
    {
        Build();
        Frames(1, 0.25f);
        Assert.True(screen.gameObject.activeSelf && screen.alpha == 1f && storyLock.IsInteractionLocked);
        Frames(5, 0.25f);
        Assert.Equal("НЕИЗВЕСТНЫЙ", speaker.text);
        Assert.Equal("Ты ещё не готов умереть. Я это слышу.", message.text);
        Assert.Equal(16, message.maxVisibleCharacters);
        // The first press reveals the whole line by setting maxVisibleCharacters to int.MaxValue
        // rather than advancing. The next press moves to the following line.
        PressE();
        Frames(1);
        Assert.Equal(int.MaxValue, message.maxVisibleCharacters);
        Assert.StartsWith("Ты ещё", message.text);
        PressE();
        Assert.StartsWith("Я залечу", message.text);
        List<string> shown = new List<string>();
        // This collects each distinct text until the intro completes, with a limit of 200 frames
        // of 0.25 s, or 50 s. It expects four lines, the last being the ability message.
        for (int i = 0; i < 200 && !progress.IntroCompleted; i++)
        {
            if (shown.Count == 0 || shown[^1] != message.text)
            {
                shown.Add(message.text);
            }

            Frames(1, 0.25f);
        }

        Assert.Equal(4, shown.Count);
        Assert.Equal("Получена способность: Незаметность", shown[3]);
        Assert.False(speaker.gameObject.activeSelf);
        // When the intro is marked complete, the screen is still fading and the lock is still
        // held. Five more frames bring alpha to 0, hide the screen and release the player.
        Assert.True(screen.gameObject.activeSelf && screen.alpha > 0f && storyLock.IsInteractionLocked);
        Frames(5, 0.25f);
        Assert.False(screen.gameObject.activeSelf || storyLock.IsInteractionLocked);
        Assert.Equal(0f, screen.alpha);
        Assert.Equal(TessaGuideState.OpeningDialogue, tessa.State);
        Assert.Equal("Привет", line.text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LaterLaunchSkipsTheBlackScreen(bool hubDone)
    {
        Build();
        // The flags are set before any frame, so the intro skips its black screen. With the hub
        // tutorial done, the guide starts in Reading at the reading point; otherwise it starts the
        // opening dialogue at the origin.
        progress.MarkIntroCompleted();
        if (hubDone)
        {
            progress.MarkHubTutorialCompleted();
        }

        Frames(1);
        Assert.False(screen.gameObject.activeSelf || storyLock.IsInteractionLocked);
        Assert.Equal(hubDone ? TessaGuideState.Reading : TessaGuideState.OpeningDialogue, tessa.State);
        Assert.Equal(hubDone ? spot.position : Vector3.zero, tessa.transform.position);
    }
}
