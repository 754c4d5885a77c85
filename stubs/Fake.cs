// Stand-in for the module framework's core package (namespace Fake), which can't be had here.
namespace Fake
{
    public interface IApplicationInfo
    {
        string ApplicationName { get; }
    }

    internal sealed record ApplicationInfo(string ApplicationName) : IApplicationInfo;
}

namespace Fake.Helpers
{
    public static class ProxyHelper
    {
        // No proxies are generated here, so an object's own type is its unproxied type.
        public static Type GetUnProxiedType(object obj) => obj.GetType();
    }
}
