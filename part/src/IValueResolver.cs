/// <summary>
/// Declares a parameterless Resolve operation that returns a ResolvedValue to callers.
/// </summary>
internal interface IValueResolver {
    ResolvedValue Resolve();
}
