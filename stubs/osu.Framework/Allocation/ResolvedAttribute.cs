// Stand-in of the framework's dependency injection: [Resolved] properties, filled by a small injector that the host calls.
using System;
using System.Linq;
using System.Reflection;

namespace osu.Framework.Allocation
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ResolvedAttribute : Attribute
    {
    }

    public static class DependencyInjector
    {
        /// <summary>Sets each [Resolved] property of the target, its base types' included, to the first dependency of its type.</summary>
        public static void Inject(object target, params object[] dependencies)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (property.GetCustomAttribute<ResolvedAttribute>() == null)
                        continue;

                    object dependency = dependencies.FirstOrDefault(property.PropertyType.IsInstanceOfType)
                                        ?? throw new InvalidOperationException($"No dependency of type {property.PropertyType.Name} for {type.Name}.{property.Name}.");
                    property.SetValue(target, dependency);
                }
            }
        }
    }
}
