// Stand-in for the game's level singletons (Assembly-CSharp): GameDirector, SemiFunc, MissionUI, EnemyDirector with its
// enemy setups, ChatManager, and the HUD's CameraOverlay, HUDCanvas and RenderTextureMain.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Main = 2
    }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new();

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    // Whether a level is running; the host sets it for each scene it builds.
    public static bool LevelRunning { get; set; }

    public static bool RunIsLevel() => LevelRunning;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
}

public class MissionUI : MonoBehaviour
{
    public static MissionUI instance;

    private void Awake() => instance = this;

    public void MissionText(string message, Color colorMain, Color colorFlash, float time)
    {
        Console.WriteLine($"[MissionUI] {message}");
    }
}

public class EnemySetup : ScriptableObject
{
}

public class EnemyParent : MonoBehaviour
{
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemies = new();

    private void Awake() => instance = this;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    private void Awake() => instance = this;

    // The local player says the text in the game's chat.
    public void ForceSendMessage(string message)
    {
        var speaker = PlayerAvatar.instance != null ? PlayerAvatar.instance.playerName : "?";
        Console.WriteLine($"[ChatManager] {speaker} says: {message}");
    }
}

public class CameraOverlay : MonoBehaviour
{
    public static CameraOverlay instance;
    public Camera overlayCamera;

    private void Awake() => instance = this;
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    private void Awake() => instance = this;
}

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;
    public RawImage overlayRawImage;

    private void Awake() => instance = this;
}
