// Stand-in of the Unity engine (not the engine): game objects, their components and activity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal bool keptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AttachComponent(typeof(Transform));
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfField;

        public bool activeInHierarchy =>
            !destroyed && activeSelfField && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string tagName) => tag == tagName;

        public void SetActive(bool value)
        {
            if (activeSelfField == value || destroyed)
            {
                return;
            }

            bool before = activeInHierarchy;
            activeSelfField = value;
            Engine.RefreshActivity(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// [RequireComponent] types come first (a BoxCollider for Collider); then Awake and OnEnable
        /// run at once when the object is active, else on its first activation.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in require.Types)
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required == typeof(Collider) ? typeof(BoxCollider) : required);
                    }
                }
            }

            Component component = AttachComponent(type);
            Engine.InitSerializedFields(component);
            (component as Behaviour)?.Refresh();
            return component;
        }

        internal Component AttachComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            component.sequence = ++Engine.sequence;
            component.executionOrder = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform current = transform; current is not null; current = current.parent)
            {
                if (includeInactive || current.gameObject.activeInHierarchy)
                {
                    T found = current.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Engine.Subtree(this)
                .Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<T>())
                .ToArray();

        /// <summary>
        /// Calls the named method on every script of this object, as the engine does for its
        /// messages (OnTriggerEnter, OnTriggerExit, OnCollisionEnter and others).
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                Engine.SendWithArgument(behaviour, methodName, value);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal int sequence;
        internal int executionOrder;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public override string name
        {
            get => owner.name;
            set => owner.name = value;
        }

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public bool CompareTag(string tagName) => owner.CompareTag(tagName);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => owner.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        private bool enabledField = true;
        internal bool awoken;
        internal bool live;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value)
                {
                    return;
                }

                enabledField = value;
                Refresh();
            }
        }

        public bool isActiveAndEnabled => live;

        /// <summary>
        /// Brings the engine messages up to date with the object's activity: Awake on the first
        /// activation, then OnEnable or OnDisable when the component starts or stops running.
        /// </summary>
        internal void Refresh()
        {
            if (destroyed || owner is null)
            {
                return;
            }

            if (!awoken && owner.activeInHierarchy)
            {
                awoken = true;
                Engine.Send(this, "Awake");
            }

            bool shouldLive = !destroyed && awoken && enabledField && owner.activeInHierarchy;
            if (shouldLive == live)
            {
                return;
            }

            live = shouldLive;
            if (shouldLive)
            {
                Engine.Send(this, "OnEnable");
                if (this is MonoBehaviour behaviour && !behaviour.started)
                {
                    Engine.pendingStarts.Add(behaviour);
                }
            }
            else
            {
                Engine.Send(this, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);

        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public sealed class Transform : Component
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionField;
        private Quaternion localRotationField = Quaternion.identity;

        public Vector3 localPosition
        {
            get => localPositionField;
            set => localPositionField = value;
        }

        public Quaternion localRotation
        {
            get => localRotationField;
            set => localRotationField = value;
        }

        public Vector3 position
        {
            get => parentField is null ? localPositionField : parentField.rotation * localPositionField + parentField.position;
            set => localPositionField = parentField is null
                ? value
                : Quaternion.Inverse(parentField.rotation) * (value - parentField.position);
        }

        public Quaternion rotation
        {
            get => parentField is null ? localRotationField : parentField.rotation * localRotationField;
            set => localRotationField = parentField is null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => parentField;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool before = gameObject.activeInHierarchy;

            parentField?.children.Remove(this);
            parentField = newParent;
            newParent?.children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }

            Engine.RefreshActivity(gameObject, before);
        }

        /// <summary>
        /// Finds a direct child by name, or a path of names separated by '/'.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(child => child.name == part);
                if (current is null)
                {
                    return null;
                }
            }

            return current;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current is not null; current = current.parentField)
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
