// Stand-in for Il2CppInterop's managed object wrapper: a unique pointer, a collected flag and checked casts.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        static long _next = 0x1000;
        public Il2CppObjectBase() => Pointer = (IntPtr)Interlocked.Add(ref _next, 16);

        /// <summary>The native object's address; unique per stand-in object.</summary>
        public IntPtr Pointer { get; }
        /// <summary>True once the native object is gone (destroyed by the game).</summary>
        public bool WasCollected { get; internal set; }

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

// Imported by the plug-in only; a namespace exists in an assembly only through a type, hence this empty one.
namespace Il2CppInterop.Runtime.Injection { internal static class NamespaceAnchor { } }
