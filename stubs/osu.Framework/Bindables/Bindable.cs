// Stand-in of the framework's bindables: a value holder, and its bool form that the hooks create by name.
namespace osu.Framework.Bindables
{
    public class Bindable<T>
    {
        public Bindable(T defaultValue = default!)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }

        public override string ToString() => Value?.ToString() ?? "null";
    }

    public class BindableBool : Bindable<bool>
    {
    }
}
