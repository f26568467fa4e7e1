// Stand-in for small Unity namespaces the library imports (UnityEngine.Profiling,
// UnityEngine.Assertions, UnityEngine.SceneManagement, AOT): the one type each needs to exist.

namespace UnityEngine.Profiling
{
    // Created by the library but never begun/ended.
    public sealed class CustomSampler
    {
        private CustomSampler()
        {
        }

        public static CustomSampler Create(string name)
        {
            return new CustomSampler();
        }
    }
}

namespace UnityEngine.Assertions
{
    // Only so the imported namespace exists.
    public static class Assert
    {
    }
}

namespace UnityEngine.SceneManagement
{
    // Only so the imported namespace exists.
    public static class SceneManager
    {
    }
}

namespace AOT
{
    // Only so the imported namespace exists.
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : System.Attribute
    {
    }
}
