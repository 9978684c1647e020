// Stand-in for UnityEngine.SceneManagement: src only imports the namespace; the scene is the one world Frames runs.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
