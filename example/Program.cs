// The start: the host's part (loader and game) around the plugin. It plays one level with the
// valuables named on the command line, then opens the craft menu in the shop and crafts.
// dotnet run --project example -- [NAME=DOLLARS ...] [--craft RECIPE ...] [--room NAME]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using RepoCraft;
using UnityEngine;
using UnityEngine.SceneManagement;

List<string> crafts = new List<string>();
List<(string, float)> valuables = new List<(string, float)>();
string room = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--craft") crafts.Add(args[++i]);
    else if (args[i] == "--room") room = args[++i];
    else valuables.Add((args[i].Split('=')[0], float.Parse(args[i].Split('=')[1], CultureInfo.InvariantCulture)));
}
Plugin plugin = Host.Load(Path.GetFullPath(Path.Combine("BepInEx", "config")));
if (room != null) PhotonNetwork.JoinRoom(room, 1, 2);
Host.Extract(Host.Level(valuables.ToArray()));
Host.Print("Level screen", Host.Screen());
if (room != null) Host.Print("Room properties", Host.Properties());
Host.Shop();
Host.Print("Shop screen after F7", Host.Screen());
foreach (string recipe in crafts)
{
    string refused = Host.Craft(recipe);
    if (refused != null) Console.WriteLine("Craft " + recipe + ": " + refused);
    string key = Host.Items.FirstOrDefault(k => recipe.Split(' ').All(k.Split(' ').Contains)) ?? recipe;
    Host.Print("After craft " + recipe, new[] { "Notice: " + GUI.drawn.First(c => c.kind == "Box").text, "Purchased " + key + ": " + StatsManager.instance.itemsPurchased.GetValueOrDefault(key) });
    if (room != null) Host.Print("Room properties", Host.Properties());
}
Host.Frame(KeyCode.Escape);
Console.WriteLine("Menu closed: " + !GUI.drawn.Any(c => c.kind == "Button") + ", cursor " + Cursor.lockState);
UnityEngine.Object.Destroy(plugin);
PhotonNetwork.LeaveRoom();

/// <summary>The game's side: managers, scenes, frames and the player's keys and clicks.</summary>
public static class Host
{
    public static readonly string[] Items =
    {
        "Item Gun Handgun", "Item Gun Shotgun", "Item Gun Stun", "Item Gun Tranq", "Item Gun Shockwave", "Item Gun Laser",
        "Item Melee Baseball Bat", "Item Melee Frying Pan", "Item Melee Sledge Hammer", "Item Melee Inflatable Hammer",
        "Item Grenade Explosive", "Item Grenade Stun", "Item Power Crystal", "Item Cart Medium", "Item Health Pack Small"
    };
    /// <summary>The objects that get Update, LateUpdate and OnGUI each frame.</summary>
    public static readonly List<GameObject> Objects = new List<GameObject>();

    /// <summary>Sets up the game's managers, then loads the plugin as the loader does.</summary>
    public static Plugin Load(string configPath)
    {
        Directory.CreateDirectory(Paths.ConfigPath = configPath);
        RunManager.instance = new RunManager { levelCurrent = "LobbyMenu" };
        StatsManager.instance = new StatsManager { itemDictionary = Items.ToDictionary(k => k, k => k.Substring(5)) };
        RoundDirector.instance = new RoundDirector();
        GameDirector.instance = new GameDirector();
        PlayerController.instance = new PlayerController();
        InputManager.instance = new InputManager();
        Objects.Clear();
        GUI.drawn.Clear();
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        GameObject loader = new GameObject("BepInEx_Manager");
        Objects.Add(loader);
        return loader.AddComponent<Plugin>();
    }

    public static void Scene(string level)
    {
        RunManager.instance.levelCurrent = level;
        Objects.RemoveAll(o => o.GetComponent<ExtractionPoint>() != null);
        RoundDirector.instance.dollarHaulList.Clear();
        SceneManager.LoadScene(level);
        Frame();
    }

    /// <summary>Loads the shop and presses F7.</summary>
    public static void Shop()
    {
        Scene("Shop");
        Frame(KeyCode.F7);
    }

    /// <summary>Loads a level with an extraction point whose area holds one valuable for each (name, dollars).</summary>
    public static ExtractionPoint Level(params (string name, float dollars)[] valuables)
    {
        Scene("Level");
        GameObject area = new GameObject("Extraction Area");
        area.AddComponent<RoomVolume>();
        ExtractionPoint point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        point.roomVolume = area;
        Objects.Add(point.gameObject);
        foreach ((string name, float dollars) in valuables)
        {
            GameObject go = new GameObject(name);
            RoomVolumeCheck check = go.AddComponent<RoomVolumeCheck>();
            check.CurrentRooms.Add(area.GetComponent<RoomVolume>());
            check.inExtractionPoint = true;
            ValuableObject valuable = go.AddComponent<ValuableObject>();
            valuable.roomVolumeCheck = check;
            valuable.dollarValueCurrent = dollars;
            RoundDirector.instance.dollarHaulList.Add(go);
        }
        return point;
    }

    public static void Extract(ExtractionPoint point)
    {
        point.StateSet(ExtractionPoint.State.Extracting);
        Frame();
        point.StateSet(ExtractionPoint.State.Complete);
        Frame();
    }

    /// <summary>One frame, a tenth of a second long, in which the given keys are pressed.</summary>
    public static void Frame(params KeyCode[] keys)
    {
        Time.unscaledTime += 0.1f;
        Input.pressed.UnionWith(keys);
        foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
        {
            if (message == "OnGUI") GUI.drawn.Clear();
            foreach (GameObject o in Objects.ToArray()) o.SendMessage(message);
        }
        Input.pressed.Clear();
        GUI.click = -1;
    }

    /// <summary>Clicks the control at this position of the last frame, in a new frame.</summary>
    public static void Click(int control)
    {
        GUI.click = control;
        Frame();
    }

    /// <summary>
    /// Moves time past the craft throttle, then clicks Craft in the recipe's row and draws the next
    /// frame. Returns why it did not click, or null.
    /// </summary>
    public static string Craft(string recipe)
    {
        Time.unscaledTime += 1;
        Frame();
        int button = CraftButton(recipe);
        if (button < 0) return "no such recipe";
        if (!GUI.drawn[button].enabled) return "button disabled";
        Click(button);
        Frame();
        return null;
    }

    /// <summary>The position of the Craft button in the row of the recipe with this name, or -1.</summary>
    public static int CraftButton(string recipe)
    {
        int row = GUI.drawn.FindIndex(c => c.kind == "Label" && (c.text == recipe || c.text == recipe + " (Unavailable)"));
        return row < 0 ? -1 : GUI.drawn.FindIndex(row, c => c.kind == "Button");
    }

    public static IEnumerable<string> Screen()
    {
        return GUI.drawn.Select(c => c.kind + ": " + c.text + (c.kind == "Button" && !c.enabled ? " [disabled]" : ""));
    }

    public static IEnumerable<string> Properties()
    {
        return PhotonNetwork.CurrentRoom.CustomProperties.Select(p => p.Key + " = " + p.Value);
    }

    public static void Print(string title, IEnumerable<string> lines)
    {
        Console.WriteLine("== " + title);
        foreach (string line in lines) Console.WriteLine("  " + line);
    }
}
