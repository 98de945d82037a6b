/*
 * Reads one attribute of a type, optionally also looking in its base types.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class TypeExtensions
{
    public static T? GetCustomAttribute<T>(this Type type, bool inherit) where T : Attribute =>
        CustomAttributeExtensions.GetCustomAttribute<T>(type, inherit);
}
