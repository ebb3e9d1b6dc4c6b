// Stand-in for Il2CppInterop and the Il2CppSystem base types (the IL2CPP bridge the loader ships):
// plain managed types with the members the mod calls, so that its code builds and runs outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        /// <summary>
        /// Pointer values come from this counter, which starts at 1 and rises by one per object.
        /// They are unique within the process but are not native IL2CPP addresses and point at
        /// nothing.
        /// </summary>
        private static long _next;
        /// <summary>Each object gets its own native address, as in the game.</summary>
        public IntPtr Pointer { get; protected set; } = (IntPtr)System.Threading.Interlocked.Increment(ref _next);
        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr pointer) { if (pointer != IntPtr.Zero) Pointer = pointer; }
        /// <summary>
        /// This stub casts with a plain managed "as", so it succeeds only when the object already
        /// is a T. The real TryCast checks the IL2CPP class and can wrap the same native object in
        /// a derived wrapper.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException(GetType().Name + " is no " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public partial class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        public Il2CppArrayBase(int length) { items = new T[length]; }
        public Il2CppArrayBase(T[] source) { items = source?.ToArray() ?? Array.Empty<T>(); }
        public int Length => items.Length;
        public int Count => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items.ToArray();
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(int length) : base(length) { }
        public Il2CppReferenceArray(T[] source) : base(source) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] source) => source == null ? null : new Il2CppReferenceArray<T>(source);
    }

    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(int length) : base(length) { }
        public Il2CppStructArray(T[] source) : base(source) { }
        public static implicit operator Il2CppStructArray<T>(T[] source) => source == null ? null : new Il2CppStructArray<T>(source);
    }

    public partial class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(int length) : base(length) { }
        public Il2CppStringArray(string[] source) : base(source) { }
        public static implicit operator Il2CppStringArray(string[] source) => source == null ? null : new Il2CppStringArray(source);
    }
}

namespace Il2CppInterop.Runtime
{
    public static partial class DelegateSupport
    {
        /// <summary>Wraps a managed delegate into the Il2CppSystem delegate type the game expects.</summary>
        public static T ConvertDelegate<T>(Delegate source) where T : class
            => source == null ? null : (T)Activator.CreateInstance(typeof(T), source);
    }

    public static partial class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
        public static Il2CppSystem.Type From(Type type) => new Il2CppSystem.Type(type);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector
    {
        public static readonly HashSet<Type> Registered = new();
        /// <summary>
        /// Registration here only records the type in this set. Unlike the real injector, it
        /// creates no IL2CPP class.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
        public static void RegisterTypeInIl2Cpp(Type type) => Registered.Add(type);
        /// <summary>
        /// The options, including any interfaces, are ignored in this stub.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>(RegisterTypeOptions options) => Registered.Add(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp<T>() => Registered.Contains(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) => Registered.Contains(type);
        /// <summary>
        /// This stub always returns IntPtr.Zero, while the real method allocates a native object of
        /// the injected class.
        /// </summary>
        public static IntPtr DerivedConstructorPointer<T>() => IntPtr.Zero;
        /// <summary>
        /// The body is empty in this stub. The real method ties the managed object to its native
        /// counterpart.
        /// </summary>
        public static void DerivedConstructorBody(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase obj) { }
    }

    public partial class RegisterTypeOptions
    {
        public Il2CppInterfaceCollection Interfaces { get; set; }
    }

    public partial class Il2CppInterfaceCollection : List<Type>
    {
        public Il2CppInterfaceCollection(IEnumerable<Type> types) : base(types) { }
        public static implicit operator Il2CppInterfaceCollection(Type[] types) => new(types);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.All)] public sealed partial class HideFromIl2CppAttribute : Attribute { }
}

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class RegisterTypeInIl2CppAttribute : Attribute
    {
        public RegisterTypeInIl2CppAttribute() { }
        public RegisterTypeInIl2CppAttribute(bool logSuccess) { }
    }
}

namespace Il2CppSystem
{
    public partial class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => new Type(GetType());
        public virtual string ToString(string format) => ToString();
    }

    public partial class Type : Object
    {
        public readonly System.Type Managed;
        public Type(System.Type managed) { Managed = managed; }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
    }

    public partial class Delegate : Object
    {
        protected readonly System.Delegate Target;
        public Delegate(System.Delegate target) { Target = target; }
    }

    public partial class Action : Delegate
    {
        public Action(System.Action target) : base(target) { }
        public Action(System.Delegate target) : base(target) { }
        public void Invoke() => ((System.Action)Target)?.Invoke();
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
    }

    public partial class Action<T> : Delegate
    {
        public Action(System.Action<T> target) : base(target) { }
        public Action(System.Delegate target) : base(target) { }
        public void Invoke(T a) => ((System.Action<T>)Target)?.Invoke(a);
        public static implicit operator Action<T>(System.Action<T> a) => a == null ? null : new Action<T>(a);
    }

    public partial class Action<T1, T2> : Delegate
    {
        public Action(System.Action<T1, T2> target) : base(target) { }
        public Action(System.Delegate target) : base(target) { }
        public void Invoke(T1 a, T2 b) => ((System.Action<T1, T2>)Target)?.Invoke(a, b);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> a) => a == null ? null : new Action<T1, T2>(a);
    }

    public partial class Func<T, TResult> : Delegate
    {
        public Func(System.Func<T, TResult> target) : base(target) { }
        public Func(System.Delegate target) : base(target) { }
        public TResult Invoke(T a) => ((System.Func<T, TResult>)Target)(a);
        public static implicit operator Func<T, TResult>(System.Func<T, TResult> f) => f == null ? null : new Func<T, TResult>(f);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> source) { items.AddRange(source); }
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void AddRange(System.Collections.Generic.IEnumerable<T> source) => items.AddRange(source);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public T[] ToArray() => items.ToArray();
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();
        public int Count => items.Count;
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public bool Remove(TKey key) => items.Remove(key);
        public System.Collections.Generic.IEnumerable<TKey> Keys => items.Keys;
        public System.Collections.Generic.IEnumerable<TValue> Values => items.Values;
        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
