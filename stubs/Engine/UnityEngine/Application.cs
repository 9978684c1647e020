// Stand-in for UnityEngine.Application: isBatchMode can be set (no window, as in a headless run).
namespace UnityEngine
{
    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }
}
