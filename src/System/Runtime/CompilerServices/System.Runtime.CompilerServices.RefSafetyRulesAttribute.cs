/*
 * Declares a module-level attribute that stores one integer version, allowed once per module and
 * not inherited.
 */
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Module,
                           AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) { Version = version; }
    }
}
