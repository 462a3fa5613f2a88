namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Used to indicate that a type is being embedded into an assembly
    /// instead of referenced.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class EmbeddedAttribute : global::System.Attribute
    {
    }
}
