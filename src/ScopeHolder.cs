/// <summary>
/// The declaration part a type name is written in; it restricts the kinds of types offered.
/// </summary>
internal sealed class ScopeHolder
{
    public ScopeData Scope;

    internal enum ScopeData
    {
        None, New, ClassExtends, InterfaceExtends, Implements, InstanceOf, TraitUse
    }
}
