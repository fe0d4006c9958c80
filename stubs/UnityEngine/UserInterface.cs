// Stand-in of the Unity engine (not the engine): events, UI controls and TextMeshPro texts. Nothing is
// drawn; the controls keep their values.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
            {
                listener();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Slider : MonoBehaviour
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float valueField;

        /// <summary>
        /// Changing minValue or maxValue does not re-clamp value in this stub, unlike Unity's
        /// setters, which clamp the current value to the new range.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        /// <summary>
        /// Clamped to minValue..maxValue; a change raises onValueChanged.
        /// </summary>
        public float value
        {
            get => valueField;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers)
            {
                next = Mathf.RoundToInt(next);
            }

            if (next == valueField)
            {
                return;
            }

            valueField = next;
            if (notify)
            {
                onValueChanged.Invoke(next);
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
        public int maxVisibleCharacters { get; set; } = 99999;
        /// <summary>
        /// characterCount changes only through ForceMeshUpdate, which takes the raw text length, so
        /// rich-text tags count as characters, unlike TextMeshPro, which leaves them out.
        /// </summary>
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>
        /// Lays the text out again, so textInfo counts its characters.
        /// </summary>
        public void ForceMeshUpdate() => textInfo.characterCount = text?.Length ?? 0;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_Dropdown : MonoBehaviour
    {
        public int value { get; set; }
    }
}
