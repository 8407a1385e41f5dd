// Stand-in for the XSharp runtime (XSharp.Core / XSharp.RT): only the members the module calls.
// Strings and memory blocks live on the native heap, as the runtime's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace XSharp
{
    /// <summary>A value of any type; NIL when it holds nothing.</summary>
    public readonly struct __Usual
    {
        public static readonly __Usual _NIL = default;
        private readonly object oValue;

        public __Usual(object oValue)
        {
            this.oValue = oValue;
        }

        public static object ToObject(__Usual u) => u.oValue;

        public static implicit operator __Usual(string c) => new __Usual(c);
        public static implicit operator __Usual(int n) => new __Usual(n);
        public static implicit operator __Usual(uint n) => new __Usual(n);
        public static implicit operator __Usual(__Array a) => new __Usual(a);
        public static explicit operator string(__Usual u) => (string)u.oValue;
        public static explicit operator int(__Usual u) => Convert.ToInt32(u.oValue);
        public static explicit operator uint(__Usual u) => Convert.ToUInt32(u.oValue);
        public static explicit operator __Array(__Usual u) => (__Array)u.oValue;

        public static bool operator ==(__Usual u1, __Usual u2) => Equals(u1.oValue, u2.oValue);
        public static bool operator !=(__Usual u1, __Usual u2) => !Equals(u1.oValue, u2.oValue);
        public override bool Equals(object o) => o is __Usual u && this == u;
        public override int GetHashCode() => this.oValue?.GetHashCode() ?? 0;
    }

    /// <summary>A dynamic array of usuals; the C# indexer counts from 0.</summary>
    public class __Array : IEnumerable<__Usual>
    {
        internal readonly List<__Usual> aElements = new List<__Usual>();

        public __Usual this[int nIndex] => this.aElements[nIndex];

        public IEnumerator<__Usual> GetEnumerator() => this.aElements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>A pointer to a native zero-terminated string.</summary>
    public readonly struct __Psz
    {
        private readonly IntPtr pValue;

        public __Psz(IntPtr pValue)
        {
            this.pValue = pValue;
        }

        public static explicit operator IntPtr(__Psz psz) => psz.pValue;
        public static bool operator ==(__Psz psz1, __Psz psz2) => psz1.pValue == psz2.pValue;
        public static bool operator !=(__Psz psz1, __Psz psz2) => psz1.pValue != psz2.pValue;
        public override bool Equals(object o) => o is __Psz psz && this == psz;
        public override int GetHashCode() => this.pValue.GetHashCode();
    }
}

namespace XSharp.Internal
{
    /// <summary>Names the parameters of a method that takes its arguments the Clipper way.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ClipperCallingConventionAttribute : Attribute
    {
        public ClipperCallingConventionAttribute(string[] parameterNames)
        {
        }
    }
}

namespace XSharp.Core
{
    public static class Functions
    {
        /// <summary>The length of a string; 0 for a null one.</summary>
        public static uint SLen(string c) => (uint)(c?.Length ?? 0);
    }
}

namespace XSharp.RT
{
    public static class Functions
    {
        private const uint NIL = 0, LONG = 1, ARRAY = 5, OBJECT = 6, STRING = 7;

        /// <summary>Gives u the default value when it is NIL.</summary>
        public static void Default(ref __Usual u, __Usual uDefault)
        {
            if (__Usual.ToObject(u) == null)
            {
                u = uDefault;
            }
        }

        public static uint UsualType(__Usual u)
        {
            switch (__Usual.ToObject(u))
            {
                case null: return NIL;
                case int _:
                case uint _: return LONG;
                case string _: return STRING;
                case __Array _: return ARRAY;
                default: return OBJECT;
            }
        }

        public static bool IsString(__Usual u) => UsualType(u) == STRING;

        public static uint ALen(__Array a) => (uint)a.aElements.Count;

        public static void AAdd(__Array a, __Usual u) => a.aElements.Add(u);

        /// <summary>Cuts the array to nSize elements, or fills it up with NIL.</summary>
        public static void ASize(__Array a, uint nSize)
        {
            if (nSize < a.aElements.Count)
            {
                a.aElements.RemoveRange((int)nSize, a.aElements.Count - (int)nSize);
            }
            while (a.aElements.Count < nSize)
            {
                a.aElements.Add(__Usual._NIL);
            }
        }

        public static IntPtr MemAlloc(uint nSize) => Marshal.AllocHGlobal((int)nSize);

        public static unsafe void MemClear(IntPtr p, uint nSize) => NativeMemory.Clear((void*)p, nSize);

        public static void MemFree(IntPtr p) => Marshal.FreeHGlobal(p);

        /// <summary>A native copy of the string, to be released with MemFree.</summary>
        public static __Psz StringAlloc(string c) => new __Psz(Marshal.StringToHGlobalAnsi(c ?? ""));

        /// <summary>The native string's text; "" for a null pointer.</summary>
        public static string Psz2String(__Psz psz) => Marshal.PtrToStringAnsi((IntPtr)psz) ?? "";
    }
}
