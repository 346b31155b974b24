// Stand-in for the game's player classes (Assembly-CSharp): PlayerAvatar with its visuals, right arm and death head,
// the map tool the player holds, and the Map it shows.
using System;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    // The local player; the host sets it when it builds the level.
    public static PlayerAvatar instance;
    public string playerName;
    public bool deadSet;
    public PlayerDeathHead playerDeathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;

    public void Revive(bool effects)
    {
        deadSet = false;
        Console.WriteLine($"[PlayerAvatar] {playerName} revived");
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatarRightArm playerAvatarRightArm;
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public MapToolController mapToolController;
}

public class PlayerDeathHead : MonoBehaviour
{
}

public class MapToolController : MonoBehaviourPun
{
    // The local player's tool; the host sets it when it builds the level.
    public static MapToolController instance;
    public Transform VisualTransform;
    public MeshRenderer DisplayMesh;
    public Material DisplayMaterial;
    public Transform displaySpringTransform;
    private bool active;

    // Taking the tool out shows its visual; the local player's tool also turns the map on and off.
    public bool Active
    {
        get => active;
        set
        {
            active = value;
            if (VisualTransform != null)
            {
                VisualTransform.gameObject.SetActive(value);
            }
            if (this == instance && Map.Instance != null)
            {
                Map.Instance.ActiveSet(value);
            }
        }
    }
}

public class Map : MonoBehaviour
{
    public static Map Instance { get; private set; }
    public bool Active { get; private set; }

    private void Awake() => Instance = this;

    public void ActiveSet(bool active)
    {
        if (Active == active)
        {
            return;
        }
        Active = active;
        Console.WriteLine($"[Map] active {active}");
    }
}
