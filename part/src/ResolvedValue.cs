/// <summary>
/// The value that IValueResolver.Resolve hands back.
/// </summary>
internal class ResolvedValue {
}
