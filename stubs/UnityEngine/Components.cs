// Stand-in of the Unity engine (not the engine): physics bodies and colliders (not simulated: the
// host moves bodies by their velocity and delivers trigger and collision messages), particles,
// canvas groups and audio.
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }

            // A mass of 1: an impulse changes the velocity by the force itself.
            linearVelocity += mode == ForceMode.Impulse || mode == ForceMode.VelocityChange ? force : force * Time.deltaTime;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }

    public sealed class BoxCollider : Collider
    {
    }

    /// <summary>
    /// What a host hands to OnCollisionEnter.
    /// </summary>
    public sealed class Collision
    {
        public Collision(Collider collider)
        {
            this.collider = collider;
        }

        public Collider collider { get; }
        public Transform transform => collider.transform;
        public GameObject gameObject => collider.gameObject;
        public Rigidbody rigidbody => collider.attachedRigidbody;
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        /// <summary>
        /// This stub only sets isPlaying on this system, or on it and every child system including
        /// inactive ones, and emits no particles. Nothing here sets it back to false, whereas in
        /// Unity a non-looping system stops playing when it is done.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                system.isPlaying = true;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    /// <summary>
    /// Plays nothing: it keeps the clip and volume it was asked to play.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Here isPlaying stays true after the clip's length has passed, while Unity's AudioSource
        /// turns it false when the clip ends. With no clip it is false, as in Unity.
        /// </summary>
        public void Play() => isPlaying = clip != null;

        /// <summary>
        /// A one-shot object at the position, removed when the clip has played.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.Play();
            Object.Destroy(go, clip != null ? clip.length * Mathf.Max(Time.timeScale, 0.01f) : 0f);
        }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        internal virtual AnimatorControllerParameter[] Parameters => new AnimatorControllerParameter[0];
    }

    /// <summary>
    /// Keeps the parameter values of its controller; it runs no state machine.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, object> values =
            new System.Collections.Generic.Dictionary<string, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.Parameters : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619;
                }

                return hash;
            }
        }

        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);

        /// <summary>
        /// A trigger reads as a bool: true from SetTrigger on, as nothing consumes it.
        /// </summary>
        public bool GetBool(string name) => values.TryGetValue(name, out object value) && value is bool b && b;
        /// <summary>
        /// An unknown name gives 0 silently here, whereas Unity also logs a warning that the
        /// parameter does not exist.
        /// </summary>
        public float GetFloat(string name) => values.TryGetValue(name, out object value) && value is float f ? f : 0f;

        private void Set(string name, AnimatorControllerParameterType type, object value)
        {
            if (!parameters.Any(p => p.name == name && p.type == type))
            {
                Debug.LogWarning($"Parameter '{name}' does not exist.", this);
                return;
            }

            values[name] = value;
        }
    }
}

namespace UnityEditor.Animations
{
    using UnityEngine;

    /// <summary>
    /// How a controller gets its parameters in the editor.
    /// </summary>
    public sealed class AnimatorController : RuntimeAnimatorController
    {
        private readonly System.Collections.Generic.List<AnimatorControllerParameter> list =
            new System.Collections.Generic.List<AnimatorControllerParameter>();

        public AnimatorControllerParameter[] parameters => list.ToArray();

        internal override AnimatorControllerParameter[] Parameters => parameters;

        public void AddParameter(string name, AnimatorControllerParameterType type) =>
            list.Add(new AnimatorControllerParameter { name = name, type = type });
    }
}
