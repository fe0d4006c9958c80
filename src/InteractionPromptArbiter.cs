using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Decides which of several interaction prompts is on screen. Of the owners asking, the one with
/// the highest priority (the earliest on a tie) shows its root (the text's own object when no root
/// is given) with its message and the other asking owners' roots are hidden; the root the arbiter
/// showed last is hidden once nobody asks for it. Roots nobody asks for are otherwise left alone,
/// so a Hide every frame does not fight other scripts over a shared prompt. Destroyed owners drop
/// out.
/// </summary>
public static class InteractionPromptArbiter
{
    private sealed class PromptRequest
    {
        public Object Owner;
        public int Priority;
        public GameObject Root;
        public TMP_Text Text;
        public string Message;
    }

    private static readonly List<PromptRequest> requests = new List<PromptRequest>();
    private static GameObject shownRoot;

    public static void Show(Object owner, int priority, GameObject root, TMP_Text text, string message)
    {
        PromptRequest request = FindRequest(owner);
        if (request == null)
        {
            request = new PromptRequest { Owner = owner };
            requests.Add(request);
        }

        request.Priority = priority;
        request.Root = root != null ? root : text != null ? text.gameObject : null;
        request.Text = text;
        request.Message = message;
        Refresh();
    }

    public static void Hide(Object owner)
    {
        PromptRequest request = FindRequest(owner);
        if (request != null)
            requests.Remove(request);

        Refresh();
    }

    private static PromptRequest FindRequest(Object owner)
    {
        // Compared by reference: two destroyed owners would be equal under Unity's ==.
        for (int i = 0; i < requests.Count; i++)
        {
            if (ReferenceEquals(requests[i].Owner, owner))
                return requests[i];
        }

        return null;
    }

    private static void Refresh()
    {
        requests.RemoveAll(request => request.Owner == null);

        PromptRequest winner = null;
        for (int i = 0; i < requests.Count; i++)
        {
            if (winner == null || requests[i].Priority > winner.Priority)
                winner = requests[i];
        }

        GameObject winnerRoot = winner != null ? winner.Root : null;

        // A root shared with the winner stays up.
        for (int i = 0; i < requests.Count; i++)
        {
            GameObject root = requests[i].Root;
            if (requests[i] != winner && root != null && root != winnerRoot)
                root.SetActive(false);
        }

        if (shownRoot != null && shownRoot != winnerRoot)
            shownRoot.SetActive(false);

        shownRoot = winnerRoot;

        if (winner == null)
            return;

        if (winner.Text != null)
            winner.Text.text = winner.Message;

        if (winnerRoot != null)
            winnerRoot.SetActive(true);
    }
}
