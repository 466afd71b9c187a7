// Stand-in for the game's global managers: TimeHandler (the game's clock scales), the main
// camera holder, the test map flag, input lock, escape menu and screen shake.
using System.Runtime.CompilerServices;
using UnityEngine;

[DefaultExecutionOrder(-1000)]
public class TimeHandler : MonoBehaviour
{
    public static TimeHandler instance;
    public static float timeScale = 1f;
    public static float deltaTime = 1f / 60f;
    public static float fixedDeltaTime = 1f / 60f;
    public float baseTimeScale = 1f;
    public float gameStartTime = 1f;
    public float gameOverTime = 1f;

    private void Awake() { instance = this; }

    /// <summary>Recomputes the game's clock from its scales each frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        timeScale = baseTimeScale * gameStartTime * gameOverTime;
        Time.timeScale = timeScale;
        deltaTime = Time.unscaledDeltaTime * timeScale;
        fixedDeltaTime = Time.fixedDeltaTime * timeScale;
    }
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public class GM_Test : MonoBehaviour
{
    public static GM_Test instance;

    private void Awake() { instance = this; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public static bool lockInput;

    private void Awake() { instance = this; }
}

public class EscapeMenuHandler : MonoBehaviour
{
    public static bool isEscMenu;
}

public class GamefeelManager : MonoBehaviour
{
    public static GamefeelManager instance;

    private void Awake() { instance = this; }

    /// <summary>Screen shake; nothing is drawn here.</summary>
    public static void GameFeel(Vector2 direction) { }
}
