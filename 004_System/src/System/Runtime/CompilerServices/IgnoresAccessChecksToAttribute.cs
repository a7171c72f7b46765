namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Matched by name; grants access to the named assembly's internals.
    /// </summary>
    internal class IgnoresAccessChecksToAttribute : System.Attribute
    {
        readonly string _backing;
        public IgnoresAccessChecksToAttribute(string assemblyName) => _backing= assemblyName;
        internal string AssemblyName => _backing;
    }
}
