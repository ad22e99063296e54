/// <summary>
/// Holds static head and tail integers, marked volatile for access across threads.
/// </summary>
internal static class RingIndexes {
    private static volatile int head;

    private static volatile int tail;
}
