/// <summary>
/// Declares a single parameterless Refresh operation for implementing types to provide.
/// </summary>
internal interface IRefreshable {
    void Refresh();
}
