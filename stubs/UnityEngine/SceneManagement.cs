// Stand-in for UnityEngine.SceneManagement. LoadScene clears the old scene's objects at once (all but those
// kept by DontDestroyOnLoad) and makes the new scene active; sceneLoaded is raised in the next frame, as Unity
// loads a scene in the next frame. What a scene holds, its host puts in after LoadScene.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement;

public struct Scene
{
    public string name { get; internal set; }
}

public enum LoadSceneMode
{
    Single,
    Additive
}

public static class SceneManager
{
    private static Scene _active;
    private static bool _pending;

    public static event Action<Scene, LoadSceneMode> sceneLoaded;

    public static Scene GetActiveScene() => _active;

    public static void LoadScene(string sceneName)
    {
        foreach (var root in GameObject.all.Where(g => g.transform.parent == null && !g.persistent).ToList()) Object.Destroy(root);
        _active = new Scene { name = sceneName };
        _pending = true;
    }

    internal static void FinishLoad()
    {
        if (!_pending) return;
        _pending = false;
        sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
    }
}
