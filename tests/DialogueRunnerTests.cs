/*
 * Tests the dialogue runner together with the input reader, the story lock, the dialogue UI, the
 * interaction prompt arbiter and the interactive scene door. Build wires a progress manager that
 * does not load a save, a player with input and story lock, a dialogue panel, a probe and the
 * runner. Play starts a dialogue whose completion callback increments done. Probe runs a callback
 * in Update, which lets a case act in the same frame as a key press.
 */
using System;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class DialogueRunnerTests : SceneTest
{
    private sealed class Probe : MonoBehaviour
    {
        /// <summary>
        /// Cases set or clear this delegate. Clearing it inside the callback makes an action run
        /// only once.
        /// </summary>
        public Action Tick;

        private void Update() => Tick?.Invoke();
    }

    private PlayerInputReader input;
    private PlayerStoryLock storyLock;
    private GameObject panel;
    private TMP_Text speaker, line;
    private Probe probe;
    private DialogueRunner runner;
    /// <summary>
    /// This counts completion callbacks. StopDialogue must leave it unchanged.
    /// </summary>
    private int done;

    private void Build()
    {
        Add<ProgressManager>("PM", "loadSaveOnAwake", false);
        input = Add<PlayerInputReader>("Player");
        storyLock = Add<PlayerStoryLock>(input.gameObject);
        panel = new GameObject("Panel");
        speaker = Add<TMP_Text>("Speaker");
        line = Add<TMP_Text>("Line");
        Add<DialogueUI>("UI", "root", panel, "speakerText", speaker, "lineText", line);
        probe = Add<Probe>("Probe");
        runner = Add<DialogueRunner>("Runner");
    }

    private bool Play(DialogueData dialogue, bool interrupt = false) =>
        runner.TryStartDialogue(dialogue, null, () => done++, interrupt);

    [Fact]
    public void RefusesEmptyOrBusyUnlessInterruptingAndStopsWithoutCallback()
    {
        Build();
        DialogueData a = Dialogue("a", true, "A"), b = Dialogue("b", true, "B");
        Assert.False(Play(null));
        // A dialogue given no lines is refused in the same way as null, and neither shows the
        // panel.
        Assert.False(Play(Dialogue("e", true)));
        Assert.False(runner.IsRunning || panel.activeSelf);
        Assert.True(Play(a));
        // A busy runner refuses a second dialogue unless it is asked to interrupt. Interrupting
        // replaces the current dialogue and shows its first line at once.
        Assert.False(Play(b));
        Assert.Same(a, runner.CurrentDialogue);
        Assert.True(Play(b, true));
        Assert.Same(b, runner.CurrentDialogue);
        Assert.Equal("B", line.text);
        // Stopping hides the panel and releases the lock without calling the completion callback.
        // A later press then has nothing to advance.
        runner.StopDialogue();
        PressE();
        Assert.Equal(0, done);
        Assert.False(runner.IsRunning || panel.activeSelf || storyLock.IsInteractionLocked);
    }

    [Fact]
    public void PressAdvancesLinesExceptThePressThatStarted()
    {
        Build();
        // The dialogue starts from inside the frame of the first press. The runner must not let
        // that same press skip line "1".
        probe.Tick = () =>
        {
            if (input.InteractPressed)
            {
                probe.Tick = null;
                Play(Dialogue("d", true, "1", "2"));
            }
        };
        PressE();
        Assert.Equal("Тесса", speaker.text);
        Assert.Equal("1", line.text);
        Assert.True(panel.activeSelf && storyLock.IsInteractionLocked);
        // Five seconds of frames leave line "1" in place, because these lines only move on when
        // pressed.
        Frames(5, 1f);
        Assert.Equal("1", line.text);
        PressE();
        Assert.Equal("2", line.text);
        // The first press finishes the dialogue and the second does nothing, so completion fires
        // exactly once.
        PressE();
        PressE();
        Assert.Equal(1, done);
        Assert.False(runner.IsRunning || panel.activeSelf || storyLock.IsInteractionLocked);
    }

    [Fact]
    public void TimedLinesMoveOnByTimeNotByPress()
    {
        Build();
        Play(Dialogue("t", false, "1", "2"));
        // At 2.9 s the line still shows and a press is ignored. After 3.1 s the next line appears,
        // so a timed line lasts more than 2.9 s and at most 3.1 s.
        Frames(1, 2.9f);
        PressE();
        Assert.Equal("1", line.text);
        Frames(1, 0.2f);
        Assert.Equal("2", line.text);
        Frames(1, 3.1f);
        Assert.Equal(1, done);
        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void PressIsConsumedOnce()
    {
        Build();
        bool[] got = new bool[3];
        probe.Tick = () =>
        {
            // Only the first consume in a frame succeeds. After it, InteractPressed also reads
            // false for the rest of that frame.
            got[0] = input.TryConsumeInteract();
            got[1] = input.TryConsumeInteract();
            got[2] = input.InteractPressed;
        };
        PressE();
        Assert.Equal(new[] { true, false, false }, got);
        Frames(1);
        // A frame without a press consumes nothing.
        Assert.False(got[0]);
    }

    [Fact]
    public void LockCountsPushesAndNeverGoesBelowZero()
    {
        PlayerStoryLock l = Add<PlayerStoryLock>("P");
        // A pop at zero is ignored, so the following push alone locks. The lock counts pushes, and
        // ClearLocks drops every push at once.
        l.PopLock();
        l.PushLock();
        Assert.True(l.IsInteractionLocked);
        l.PushLock();
        l.PopLock();
        Assert.True(l.IsInteractionLocked);
        l.PushLock();
        l.ClearLocks();
        Assert.False(l.IsInteractionLocked);
    }

    [Fact]
    public void ArbiterShowsOnlyTheHighestPriority()
    {
        GameObject a = new GameObject("A"), b = new GameObject("B");
        TMP_Text ta = Add<TMP_Text>("TA"), tb = Add<TMP_Text>("TB");
        // Arguments are the owner, priority, object to show, text and message. Showing a again at
        // priority 10 does not displace b at 20, and hiding b brings a back.
        InteractionPromptArbiter.Show(a, 10, a, ta, "a");
        InteractionPromptArbiter.Show(b, 20, b, tb, "b");
        InteractionPromptArbiter.Show(a, 10, a, ta, "a");
        Assert.True(b.activeSelf && !a.activeSelf);
        Assert.Equal("b", tb.text);
        InteractionPromptArbiter.Hide(b);
        Assert.True(a.activeSelf && !b.activeSelf);
        Assert.Equal("a", ta.text);
        InteractionPromptArbiter.Hide(a);
        Assert.False(a.activeSelf || b.activeSelf);
        // With no object to show, the text's own object is shown and later hidden.
        InteractionPromptArbiter.Show(a, 10, null, tb, "c");
        Assert.True(tb.gameObject.activeSelf);
        Assert.Equal("c", tb.text);
        InteractionPromptArbiter.Hide(a);
        Assert.False(tb.gameObject.activeSelf);
    }

    [Fact]
    public void InteractiveTransitionLoadsOnPressInside()
    {
        Build();
        SceneTransitionTrigger door = Add<SceneTransitionTrigger>("Door", "targetSceneName", "Forest");
        Collider body = Child("Body", input).AddComponent<BoxCollider>();
        // A collider that is not the player's is ignored. The player is recognised through a
        // collider on a child of its input reader.
        door.SendMessage("OnTriggerEnter", new GameObject("Rock").AddComponent<BoxCollider>());
        Assert.False(SceneTransitionTrigger.HasActiveInteractiveTransition);
        door.SendMessage("OnTriggerEnter", body);
        // The transition only reports itself active after frames have run.
        Frames(2);
        Assert.True(SceneTransitionTrigger.HasActiveInteractiveTransition);
        door.SendMessage("OnTriggerExit", body);
        Assert.False(SceneTransitionTrigger.HasActiveInteractiveTransition);
        // A press after leaving the trigger loads nothing and keeps the current scene. A press
        // inside loads the target scene and clears the active flag.
        PressE();
        Assert.Equal("Hub", SceneManager.GetActiveScene().name);
        door.SendMessage("OnTriggerEnter", body);
        PressE();
        Assert.Equal("Forest", SceneManager.GetActiveScene().name);
        Assert.False(SceneTransitionTrigger.HasActiveInteractiveTransition);
    }
}
