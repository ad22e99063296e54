/// <summary>
/// Holds a Start and End index pair as mutable public fields.
/// </summary>
internal struct IndexRange {
    public int Start;

    public int End;
}
