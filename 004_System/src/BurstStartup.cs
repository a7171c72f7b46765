/*
 * Reads Burst's compiler options right after assemblies load, so Burst's static setup runs early.
 */
using UnityEngine;

internal static class BurstStartup
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    static void Initialize() {
    _ = Unity.Burst.BurstCompiler.Options;
    }
}
