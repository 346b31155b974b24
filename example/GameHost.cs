// Plays the game's side of the host (example): builds the level's objects and works the map tool, the Photon room,
// the game's console and incoming Photon events from commands.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace TwitchChat.Example;

internal static class GameHost
{
    private static readonly string[] EnemyNames = ["Enemy - Thin Man", "Enemy - Ceiling Eye", "Enemy Group - Gnome", "Enemy - Tick"];

    /// <summary>
    /// Called with each scene's name. It sets the level-running flag for every scene and makes sure
    /// the console exists, but builds the level's objects only for "Level". Players are made first,
    /// so the director's list and the local-player statics can point at them.
    /// </summary>
    public static void BuildScene(string name)
    {
        SemiFunc.LevelRunning = name == "Level";
        // The static instance check stops a second console from being made when a later scene is
        // built.
        if (DebugCommandHandler.instance == null)
        {
            // The game's console lives across scenes, so commands registered at start stay registered.
            var console = new GameObject("Debug Console");
            console.AddComponent<DebugCommandHandler>();
            UnityEngine.Object.DontDestroyOnLoad(console);
        }
        if (name != "Level")
        {
            return;
        }

        var director = Add<GameDirector>("Game Director");
        director.currentState = GameDirector.gameState.Main;
        // Players get actors 1 (Host), 3 (Bob) and 2 (Carl). Only Host and Carl get map tools, and
        // Bob is set dead with a death head under him.
        var host = Player("Host", 1, true);
        // The local player stands off the origin, so a spawn "where the player stood" shows in its printed position.
        host.transform.position = new Vector3(4f, 0f, 7f);
        var bob = Player("Bob", 3, false);
        bob.deadSet = true;
        bob.playerDeathHead = Add<PlayerDeathHead>("Death Head", bob.transform);
        var carl = Player("Carl", 2, true);
        // The remote player holds his map tool out, so his screen light shows what he picks.
        carl.playerAvatarVisuals.playerAvatarRightArm.mapToolController.Active = true;
        // The list keeps this order, Host, Bob, Carl, not actor order.
        director.PlayerList.AddRange([host, bob, carl]);
        PlayerAvatar.instance = host;
        // The tool's Active setter turns the map on or off only for the tool held here. This makes
        // "map on|off" drive the map through the host's tool.
        MapToolController.instance = host.playerAvatarVisuals.playerAvatarRightArm.mapToolController;

        Add<Map>("Map");
        var enemies = Add<EnemyDirector>("Enemy Director");
        foreach (var enemyName in EnemyNames)
        {
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = enemyName;
            enemies.enemies.Add(setup);
        }
        Add<MissionUI>("Mission UI");
        Add<ChatManager>("Chat Manager");

        var overlay = Add<CameraOverlay>("Camera Overlay");
        var camera = Add<Camera>("Overlay Camera", overlay.transform);
        camera.orthographic = true;
        camera.orthographicSize = 5f;
        // A size of 5 is half the view's height, so the view is 10 units high and, at 16:9, about
        // 17.8 wide.
        camera.aspect = 16f / 9f;
        overlay.overlayCamera = camera;
        // Layer 5 is Unity's built-in UI layer.
        Add<HUDCanvas>("HUD Canvas").gameObject.layer = 5;

        // The game draws its view into a render texture shown by a full-screen image on an overlay canvas.
        var main = Add<RenderTextureMain>("Render Texture Main");
        main.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        // The RectTransform is added at creation so that the anchors and offsets below apply.
        var imageObject = new GameObject("Overlay Raw Image", typeof(RectTransform));
        imageObject.transform.SetParent(main.transform, false);
        var image = imageObject.AddComponent<RawImage>();
        // Anchors from 0 to 1 with zero offsets stretch the image over the whole canvas.
        image.rectTransform.anchorMin = Vector2.zero;
        image.rectTransform.anchorMax = Vector2.one;
        image.rectTransform.offsetMin = Vector2.zero;
        image.rectTransform.offsetMax = Vector2.zero;
        main.overlayRawImage = image;
    }

    /// <summary>
    /// Returns true for its four commands, even when they only print a usage line, and false for
    /// any other command so the caller can try elsewhere. A null rest becomes empty.
    /// </summary>
    public static bool Handle(string command, string rest)
    {
        rest = rest?.Trim() ?? string.Empty;
        switch (command)
        {
            case "map":
                if (MapToolController.instance == null)
                {
                    Console.WriteLine("map: no map tool here");
                }
                else if (rest is "on" or "off")
                {
                    MapToolController.instance.Active = rest == "on";
                }
                else
                {
                    Console.WriteLine("usage: map on|off");
                }
                return true;
            case "room":
                if (rest is "solo" or "host" or "client")
                {
                    // solo gives InRoom false and master true; host gives true and true; client
                    // gives true and false.
                    PhotonNetwork.InRoom = rest != "solo";
                    PhotonNetwork.IsMasterClient = rest != "client";
                }
                else
                {
                    Console.WriteLine("usage: room solo|host|client");
                }
                return true;
            case "console":
                if (DebugCommandHandler.instance == null)
                {
                    Console.WriteLine("console: no console here");
                }
                else
                {
                    // Everything after "console" is one typed line: its first word names the
                    // registered command and the rest are its arguments.
                    DebugCommandHandler.instance.Run(rest);
                }
                return true;
            case "event":
                Deliver(rest);
                return true;
            default:
                return false;
        }
    }

    // "ACTOR CODE VALUE…": True/False become bools, other values stay strings.
    private static void Deliver(string rest)
    {
        // For example, "2 7 True hi" gives actor 2, code 7 and values [true, "hi"]. bool.TryParse
        // ignores case, so "true" also becomes a bool.
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The code must parse as a byte from 0 to 255, so "300" falls through to the usage line.
        if (words.Length < 2 || !int.TryParse(words[0], out var actor) || !byte.TryParse(words[1], out var code))
        {
            Console.WriteLine("usage: event ACTOR CODE VALUE…");
            return;
        }
        var values = words.Skip(2).Select(v => bool.TryParse(v, out var flag) ? flag : (object)v).ToArray();
        // The event goes to every EventReceived handler right away. CustomData is always an object
        // array, and it is empty when no values follow.
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Sender = actor, Code = code, CustomData = values });
    }

    // A player with visuals and a right arm; a map tool in the arm when asked, owned by the player's actor.
    private static PlayerAvatar Player(string name, int actor, bool tool)
    {
        var avatar = Add<PlayerAvatar>("Player " + name);
        avatar.playerName = name;
        // The view sits on the player's root, and MapToolController looks it up through its
        // parents, so a held tool's owner is this actor.
        avatar.gameObject.AddComponent<PhotonView>().OwnerActorNr = actor;
        avatar.playerAvatarVisuals = Add<PlayerAvatarVisuals>("Visuals", avatar.transform);
        var arm = Add<PlayerAvatarRightArm>("Right Arm", avatar.playerAvatarVisuals.transform);
        avatar.playerAvatarVisuals.playerAvatarRightArm = arm;
        if (tool)
        {
            arm.mapToolController = MapTool(arm.transform);
        }
        return avatar;
    }

    // Map tool > Visual (hidden while put away) > Display Spring > Display (the screen mesh) and Display Light.
    private static MapToolController MapTool(Transform arm)
    {
        var tool = Add<MapToolController>("Map Tool", arm);
        tool.VisualTransform = new GameObject("Visual").transform;
        tool.VisualTransform.SetParent(tool.transform, false);
        // The tool starts put away. Setting Active to true shows this object.
        tool.VisualTransform.gameObject.SetActive(false);
        tool.displaySpringTransform = new GameObject("Display Spring").transform;
        tool.displaySpringTransform.SetParent(tool.VisualTransform, false);

        // 256 by 160 pixels with no depth buffer.
        var mapTexture = new RenderTexture(256, 160, 0, RenderTextureFormat.ARGB32) { name = "Map Texture" };
        tool.DisplayMaterial = new Material(Shader.Find("Standard")) { name = "Map Display", mainTexture = mapTexture };
        // The same texture is also used as the emission map, so the screen shows lit.
        tool.DisplayMaterial.SetTexture("_EmissionMap", mapTexture);
        var display = Add<MeshFilter>("Display", tool.displaySpringTransform);
        // The mesh carries only bounds, about 16 by 10 cm, and no vertices.
        display.sharedMesh = new Mesh { name = "Display Quad", bounds = new Bounds(Vector3.zero, new Vector3(0.16f, 0.01f, 0.1f)) };
        tool.DisplayMesh = display.gameObject.AddComponent<MeshRenderer>();
        tool.DisplayMesh.sharedMaterial = tool.DisplayMaterial;

        var light = Add<Light>("Display Light", tool.displaySpringTransform);
        light.color = new Color(0.3f, 0.9f, 0.6f);
        light.intensity = 1f;
        light.range = 0.6f;
        return tool;
    }

    /// <summary>
    /// SetParent with false keeps the new object's local transform relative to the parent. With no
    /// parent, the object is a scene root.
    /// </summary>
    private static T Add<T>(string name, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        return go.AddComponent<T>();
    }
}
