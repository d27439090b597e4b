// Part of the Jellyfin server stand-in: answers a Jellyfin interface's members from a table by name
// (a property by its name without "get_"); any other member throws NotSupportedException.
using System.Reflection;

namespace JellyfinHost;

public class Stand : DispatchProxy
{
    private Dictionary<string, Func<object?[], object?>> _members = new();

    public static T For<T>(Dictionary<string, Func<object?[], object?>> members)
        where T : class
    {
        var proxy = Create<T, Stand>();
        ((Stand)(object)proxy)._members = members;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var name = targetMethod!.Name.Replace("get_", string.Empty);
        return _members.TryGetValue(name, out var member)
            ? member(args ?? [])
            : throw new NotSupportedException("The Jellyfin stand-in does not serve " + name);
    }
}
