// Stand-in for Unity's UnityEngine.Object, ScriptableObject, MonoBehaviour and HideFlags: plain .NET objects with Unity's null check.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static int _lastId;
        private int _id = System.Threading.Interlocked.Increment(ref _lastId);
        private bool _destroyed;

        public string name { get; set; } = string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>A copy with its own instance id; lists and arrays are copied, referenced objects shared, as Unity's serializer does.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            T copy = (T)original.MemberwiseClone();
            copy._id = System.Threading.Interlocked.Increment(ref _lastId);
            copy.name = original.name + "(Clone)";
            for (Type type = copy.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(copy);
                    if (value is Array array)
                        field.SetValue(copy, array.Clone());
                    else if (value is IList list && field.FieldType.IsGenericType)
                        field.SetValue(copy, Activator.CreateInstance(value.GetType(), list));
                }
            }
            return copy;
        }

        /// <summary>
        /// Marks the object destroyed at once, so == null holds immediately; Unity instead defers
        /// Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null)
                obj._destroyed = true;
        }

        private static bool IsNull(Object obj) => (object)obj == null || obj._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            if (IsNull(x) || IsNull(y))
                return IsNull(x) && IsNull(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => _id;
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;

        internal Coroutine(IEnumerator routine)
        {
            Routine = routine;
        }
    }

    public class MonoBehaviour : Object
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>Runs the routine to its first yield now; AdvanceFrame runs it on, one step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (routine.MoveNext())
                Running.Add(coroutine);
            return coroutine;
        }

        /// <summary>The host's frame: every running coroutine takes one step.</summary>
        public static void AdvanceFrame()
        {
            foreach (Coroutine coroutine in Running.ToArray())
            {
                if (!coroutine.Routine.MoveNext())
                    Running.Remove(coroutine);
            }
        }
    }
}
