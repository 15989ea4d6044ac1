// Plain stand-in for the host game's classes, with the field and method names the plugin reflects on.
// The managers only record what the plugin asks of them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Extracting, Complete }
    public State currentState;
    public bool stateStart;
    /// <summary>The extraction area.</summary>
    public GameObject roomVolume;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State state) { currentState = state; stateStart = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateExtracting() { stateStart = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateComplete() { stateStart = false; }

    void Update()
    {
        if (currentState == State.Extracting) StateExtracting();
        else if (currentState == State.Complete) StateComplete();
    }
}

public class RoomVolume : MonoBehaviour { }

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public bool inExtractionPoint;
}

public class ValuableObject : MonoBehaviour
{
    public RoomVolumeCheck roomVolumeCheck;
    public float dollarValueCurrent;
}

public class RoundDirector { public static RoundDirector instance; public List<GameObject> dollarHaulList = new List<GameObject>(); }

public class StatsManager
{
    public static StatsManager instance;
    public Dictionary<string, string> itemDictionary = new Dictionary<string, string>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>(), itemsPurchasedTotal = new Dictionary<string, int>();
}

/// <summary>levelCurrent is "Level", "Shop", "Lobby" or "LobbyMenu".</summary>
public class RunManager { public static RunManager instance; public string levelCurrent = ""; }

public class GameDirector
{
    public static GameDirector instance;
    public float inputDisabledUntil;
    public void SetDisableInput(float time) { inputDisabledUntil = Time.unscaledTime + time; }
}

public class PlayerController
{
    public static PlayerController instance;
    public float inputDisabledUntil;
    public void InputDisable(float time) { inputDisabledUntil = Time.unscaledTime + time; }
}

public class InputManager { public static InputManager instance; public float movementHeldAt = -1, aimingHeldAt = -1; }

public static class SemiFunc
{
    public static bool IsMultiplayer() { return PhotonNetwork.InRoom; }
    public static bool RunIsLevel() { return RunManager.instance.levelCurrent == "Level"; }
    public static bool RunIsShop() { return RunManager.instance.levelCurrent == "Shop"; }
    public static bool RunIsLobby() { return RunManager.instance.levelCurrent == "Lobby"; }
    public static bool RunIsLobbyMenu() { return RunManager.instance.levelCurrent == "LobbyMenu"; }
    public static void InputDisableMovement() { InputManager.instance.movementHeldAt = Time.unscaledTime; }
    public static void InputDisableAiming() { InputManager.instance.aimingHeldAt = Time.unscaledTime; }
}
