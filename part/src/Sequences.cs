/// <summary>
/// Static container for a nested private Walker class, which declares no members.
/// </summary>
internal static class Sequences {
    private static class Walker {
    }
}
