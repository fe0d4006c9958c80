using System;
using UnityEngine.Events;

/// <summary>
/// UnityEvent&lt;T&gt; is generic, so it needs this concrete serializable subclass before the
/// Inspector can show it and store its listeners.
/// </summary>
[Serializable]
public sealed class FinalShadowEncounterStateEvent : UnityEvent<FinalShadowEncounterState>
{
}
