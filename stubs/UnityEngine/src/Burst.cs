// Stands in for Unity's Burst compiler: its attributes are plain attributes and its compiler
// hands back the managed delegate, so the kernels run as managed code.
using System.Runtime.InteropServices;

namespace Unity.Burst
{
    public enum FloatMode { Default, Strict, Deterministic, Fast }
    public enum FloatPrecision { Standard, High, Medium, Low }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public FloatMode FloatMode { get; set; }
        public FloatPrecision FloatPrecision { get; set; }
        public bool CompileSynchronously { get; set; }
        public bool Debug { get; set; }
        public bool DisableSafetyChecks { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class BurstDiscardAttribute : Attribute { }

    public sealed class BurstCompilerOptions
    {
        public bool IsEnabled => false;
        public bool EnableBurstCompilation { get; set; }
        public bool EnableBurstCompileSynchronously { get; set; }
    }

    /// <summary>A compiled entry point: here the managed delegate itself.</summary>
    public readonly struct FunctionPointer<T> where T : Delegate
    {
        readonly T _delegate;
        readonly IntPtr _pointer;
        internal FunctionPointer(T d, IntPtr pointer) { _delegate = d; _pointer = pointer; }
        public IntPtr Value => _pointer;
        public T Invoke => _delegate;
        public bool IsCreated => _pointer != IntPtr.Zero;
    }

    public static class BurstCompiler
    {
        // Keeps every handed-out delegate alive so that its native entry point stays valid.
        static readonly List<Delegate> Kept = new();

        public static BurstCompilerOptions Options { get; } = new();
        public static bool IsEnabled => false;

        public static FunctionPointer<T> CompileFunctionPointer<T>(T delegateMethod) where T : Delegate
        {
            lock (Kept) Kept.Add(delegateMethod);
            return new FunctionPointer<T>(delegateMethod, Marshal.GetFunctionPointerForDelegate(delegateMethod));
        }
    }
}
