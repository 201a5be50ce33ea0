/*
 * Silences type-conflict warning 436 and declares an assembly attribute that names assemblies
 * whose access checks are skipped.
 */
#pragma warning disable 436
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
