// Stands in for Unity's UnityEngine.SceneManagement: scenes are the set-ups the host registers with Engine.RegisterScene.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal Scene(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
        public string name { get; }
        public int buildIndex { get; }
    }

    // LoadScene called during a frame loads at the end of that frame (outside a frame, at once); LoadSceneAsync on a later frame.
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.RequestLoad(sceneName, mode, null);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            Engine.RequestLoad(sceneName, mode, op);
            return op;
        }
        public static Scene GetActiveScene() => Engine.ActiveScene();
    }
}
