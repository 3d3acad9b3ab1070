// Stand-in for UnityEngine.SceneManagement: one scene at a time, rebuilt by the player's scene builder on each load.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal Scene(int index) { buildIndex = index; }
        public int buildIndex { get; }
    }

    public static class SceneManager
    {
        internal static Scene s_Active = new Scene(0);

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_Active;

        /// <summary>As in Unity, the load happens at the end of the frame: every object not kept with
        /// DontDestroyOnLoad goes and the scene is built again.</summary>
        public static void LoadScene(int sceneBuildIndex) => EngineLoop.RequestScene(sceneBuildIndex);

        internal static void RaiseLoaded() => sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
    }
}
