namespace osu.Framework.Input.StateChanges
{
    /// <summary>
    /// Implemented by input types that provide <see cref="PressedCount"/> and <see cref="ReleasedCount"/>.
    /// </summary>
    public interface IButtonInput
    {
        int PressedCount { get; }

        int ReleasedCount { get; }
    }
}
