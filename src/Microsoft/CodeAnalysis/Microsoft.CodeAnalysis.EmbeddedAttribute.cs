/*
 * Declares a marker attribute type inside the assembly, with no members.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}
