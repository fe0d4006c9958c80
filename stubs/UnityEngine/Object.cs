// Stand-in of the Unity engine (not the engine): the base object with the engine's null rules.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        internal bool destroyed;
        private string objectName = string.Empty;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        /// <summary>
        /// As in the engine, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj)
        {
            if (obj is not null)
            {
                Engine.ScheduleDestroy(obj, -1f);
            }
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj is not null)
            {
                Engine.ScheduleDestroy(obj, t);
            }
        }

        /// <summary>
        /// No check that the object is a root; Unity keeps only root GameObjects and warns
        /// otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is not null)
            {
                go.keptOnLoad = true;
            }
        }

        public static T FindFirstObjectByType<T>() where T : Object =>
            FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            Engine.Find<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// sortMode is ignored here; in Unity, InstanceID sorts the result by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Engine.Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, position, rotation);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.InitSerializedFields(instance);
            Engine.Send(instance, "Awake");
            Engine.Send(instance, "OnEnable");
            return instance;
        }
    }
}
