// Stand-in of the framework's input event, which the input latency telemetry follows.
namespace osu.Framework.Input.StateChanges
{
    public interface IInput
    {
    }
}
