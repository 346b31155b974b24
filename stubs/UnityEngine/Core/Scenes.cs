// Stand-in for Unity's scene management (UnityEngine.SceneManagement): one active scene; LoadScene destroys the
// roots not kept by DontDestroyOnLoad, lets the host build the new scene, then raises the scene events.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode
{
    Single
}

public struct Scene
{
    internal Scene(string name)
    {
        this.name = name;
    }

    public string name { get; }
}

public static class SceneManager
{
    internal static Scene active = new("");

    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

    public static event UnityAction<Scene, Scene> activeSceneChanged;

    public static Scene GetActiveScene() => active;

    public static void LoadScene(string sceneName)
    {
        foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent is null && !g.dontDestroy).ToList())
        {
            Object.DestroyNow(go);
        }
        var previous = active;
        active = new Scene(sceneName);
        EngineHost.SceneBuilder?.Invoke(sceneName);
        foreach (var handler in activeSceneChanged?.GetInvocationList() ?? new System.Delegate[0])
        {
            EngineHost.Guard(() => ((UnityAction<Scene, Scene>)handler)(previous, active));
        }
        foreach (var handler in sceneLoaded?.GetInvocationList() ?? new System.Delegate[0])
        {
            EngineHost.Guard(() => ((UnityAction<Scene, LoadSceneMode>)handler)(active, LoadSceneMode.Single));
        }
    }
}
