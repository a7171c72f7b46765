/*
 * Attribute that holds an assembly name; the runtime reads it to skip access checks into that
 * assembly.
 */
namespace System.Runtime.CompilerServices
{
    internal class IgnoresAccessChecksToAttribute : System.Attribute
    {
        readonly string _assemblyName;
        public IgnoresAccessChecksToAttribute(string assemblyName) => _assemblyName= assemblyName;
        internal string AssemblyName => _assemblyName;
    }
}
