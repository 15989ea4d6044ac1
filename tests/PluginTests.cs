/*
 * Drives the plugin through whole play sessions: Load writes an optional materials file and cfg
 * lines into a fresh temporary folder and starts the plugin, then Host moves it between scenes,
 * extracts valuables, runs frames and clicks, while the tests read back the materials file text,
 * the controls drawn, purchase counts and the Photon room properties. The game, engine and network
 * state they touch is static (GUI.drawn, Time.unscaledTime, StatsManager.instance, the current
 * room), so parallel runs are turned off and Dispose unloads the plugin, leaves the room and
 * deletes the folder. Materials always appear as seven counts in the order Scrap, Metal, Circuit,
 * Glass, Wood, Energy, Monster Core.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoCraft;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test loads the plugin into the example's host in a folder of its own and destroys it.</summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The frying pan's default recipe in that order, 6 Scrap and 9 Metal, as the cfg and the menu
    /// show; used as stock it pays for exactly one pan.
    /// </summary>
    const string Costs = "6,9,0,0,0,0,0";
    /// <summary>
    /// A new folder per test instance, so no test sees another's cfg, materials, .bak or .tmp
    /// files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "craft-" + Guid.NewGuid().ToString("N"));
    Plugin plugin;
    string MaterialsPath => Path.Combine(dir, "den.repo.craft.shared.tsv");
    /// <summary>
    /// Null when the file does not exist, which lets the client and migration tests prove the
    /// plugin never created it.
    /// </summary>
    string Materials => File.Exists(MaterialsPath) ? File.ReadAllText(MaterialsPath) : null;
    string Screen => string.Join("\n", Host.Screen());

    /// <summary>
    /// Stock "6,9,0,0,0,0,0" is written as "v1\t6\t9\t0\t0\t0\t0\t0" with no newline, while every
    /// save by the plugin ends in "\n", so an exact match shows the plugin left the file untouched.
    /// The cfg is rewritten even when no lines are given, and one frame runs after loading.
    /// </summary>
    Plugin Load(string stock = null, params string[] cfg)
    {
        Directory.CreateDirectory(dir);
        if (stock != null) File.WriteAllText(MaterialsPath, "v1\t" + stock.Replace(",", "\t"));
        File.WriteAllLines(Path.Combine(dir, "den.repo.craft.cfg"), cfg);
        plugin = Host.Load(dir);
        Host.Frame();
        return plugin;
    }

    /// <summary>
    /// The stub's Destroy runs OnDisable and OnDestroy at once, so patches and subscriptions are
    /// gone before the next statement; clearing plugin keeps Dispose from destroying it twice.
    /// </summary>
    void Unload()
    {
        UnityEngine.Object.Destroy(plugin);
        plugin = null;
    }

    /// <summary>
    /// Gives -1 for a key never added, so a craft that never happened is told apart from a count of
    /// 0.
    /// </summary>
    static int Purchased(string key) => StatsManager.instance.itemsPurchased.GetValueOrDefault(key, -1);

    public void Dispose()
    {
        if (plugin != null) Unload();
        // Resets the static room so the next test starts offline.
        PhotonNetwork.LeaveRoom();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Load_LogsInitializedAndWritesEveryBoundEntry()
    {
        // Console output is captured to read the plugin's startup line in the stub logger's
        // format.
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        Load();
        Assert.Contains("[Info   :REPO Craft] REPO Craft initialized", log.ToString());
        string cfg = File.ReadAllText(Path.Combine(dir, "den.repo.craft.cfg"));
        // An empty cfg gets a "key = value" line for every bound setting: 22 in all, counted as 3
        // + 6 + 13.
        Assert.Equal(3 + 6 + 13, cfg.Split('\n').Count(l => l.Contains(" = ")));
        Assert.Contains("[Recipes]", cfg);
        Assert.Contains("ItemMeleeFryingPan = " + Costs, cfg);
        Assert.Contains("MonsterCoreKeywords = enemy valuable,", cfg);
    }

    [Fact]
    public void BadMaterialsFile_RefusesToCraftAndIsLeftAsItIs()
    {
        // Four files that must be refused: another version tag, too few counts, a count that is
        // not a number and a negative count. Each must suspend crafting even after an extraction,
        // and keep its text exactly as written.
        foreach (string bad in new[] { "v2\t6\t9\t0\t0\t0\t0\t0", "v1\t6\t9", "v1\t6\t9\t0\t0\t0\t0\tx", "v1\t-1\t9\t0\t0\t0\t0\t0" })
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(MaterialsPath, bad);
            plugin = Host.Load(dir);
            Host.Extract(Host.Level(("Pan", 100)));
            Host.Shop();
            Assert.Contains("Label: Waiting for host / crafting suspended", Screen);
            Assert.Equal(bad, Materials);
            // Unloading inside the loop keeps one live plugin at a time while the folder is
            // reused.
            Unload();
        }
    }

    [Fact]
    public void Extraction_AddsClassifiedMaterialsToTheSharedFile()
    {
        Load("0,0,0,0,0,0,0");
        // The pipe gives Metal 1 and the rock Scrap 1, and the vase, worth 12000, passes the
        // default bonus threshold and gives Glass 2; the settings test places that threshold
        // between 9999 and 10000.
        Host.Extract(Host.Level(("Metal Pipe", 3000), ("Glass Vase", 12000), ("Rock", 500)));
        Assert.Equal("v1\t1\t1\t0\t2\t0\t0\t0\n", Materials);
        // The previous text is kept as a .bak before the new stock is written.
        Assert.Equal("v1\t0\t0\t0\t0\t0\t0\t0", File.ReadAllText(MaterialsPath + ".bak"));
        Assert.Equal("Box: Materials recovered: Scrap +1  Metal +1  Glass +2", Host.Screen().First());
    }

    [Fact]
    public void Classification_FollowsTheCategoryOrderAndTheBonusFloor()
    {
        Load(null, "[Materials]", "BonusValueThreshold = 500");
        // The threshold is raised to its floor of 1000: the jar at 999 gives Energy 1, the enemy
        // valuable at exactly 1000 gives Monster Core 2, the laptop mirror gives Circuit 2 and the
        // chair Wood 1, so a value equal to the threshold earns the bonus.
        Host.Extract(Host.Level(("Battery Jar", 999), ("Enemy Valuable Metal", 1000), ("Laptop Mirror", 50000), ("Old Wooden Chair", 20)));
        // Energy before Glass, Monster Core before Metal, Circuit before Glass; the threshold never goes below 1000.
        Assert.Equal("v1\t0\t0\t2\t0\t1\t1\t2\n", Materials);
    }

    [Fact]
    public void Extraction_CountsOnlyValuablesInTheAreaAndEachOncePerScene()
    {
        Load();
        ExtractionPoint point = Host.Level(("Pan Outside", 100), ("Pan Elsewhere", 100), ("Pan Free", 0), ("Pan Child", 100));
        GameObject[] haul = RoundDirector.instance.dollarHaulList.ToArray();
        // Only the fourth valuable may count: the first is outside the extraction point, the
        // second sits in an unrelated room, the third is worth 0, and the fourth's room is a child
        // of the area, matched through Transform.IsChildOf.
        haul[0].GetComponent<RoomVolumeCheck>().inExtractionPoint = false;
        haul[1].GetComponent<RoomVolumeCheck>().CurrentRooms[0] = new GameObject("Hall").AddComponent<RoomVolume>();
        RoomVolume inner = new GameObject("Area Corner").AddComponent<RoomVolume>();
        inner.transform.parent = point.roomVolume.transform;
        haul[3].GetComponent<RoomVolumeCheck>().CurrentRooms[0] = inner;
        Host.Extract(point);
        Assert.Equal("v1\t0\t1\t0\t0\t0\t0\t0\n", Materials);

        // A second point over the same area in the same scene must not count the same haul again.
        ExtractionPoint second = new GameObject("Second Point").AddComponent<ExtractionPoint>();
        second.roomVolume = point.roomVolume;
        Host.Objects.Add(second.gameObject);
        Host.Extract(second);
        Assert.Equal("v1\t0\t1\t0\t0\t0\t0\t0\n", Materials);
    }

    [Fact]
    public void Notice_ShowsForSevenSecondsAndTheHintFollowsTheScene()
    {
        Load();
        Host.Extract(Host.Level(("Pan", 100)));
        Assert.Equal("Box: Materials recovered: Metal +1\nBox: F7: Craft Menu (Shop only)", Screen);
        // Advancing the clock by exactly seven seconds removes the notice; the hint stays, and
        // drops "(Shop only)" only in the shop.
        Time.unscaledTime += 7;
        Host.Frame();
        Assert.Equal("Box: F7: Craft Menu (Shop only)", Screen);
        Host.Scene("Lobby");
        Assert.Equal("Box: F7: Craft Menu (Shop only)", Screen);
        Host.Scene("Shop");
        Assert.Equal("Box: F7: Craft Menu", Screen);
    }

    [Fact]
    public void CraftMenu_OpensOnlyInTheShopAndClosesEveryWay()
    {
        Load(Costs);
        // Dropping the laser gun from the item dictionary turns its entry into an Unavailable
        // label with no button.
        StatsManager.instance.itemDictionary.Remove("Item Gun Laser");
        Host.Scene("Level");
        // F7 outside the shop must not open the menu.
        Host.Frame(KeyCode.F7);
        Assert.DoesNotContain("TEAM CRAFTING", Screen);
        // Entering the shop opens the menu in this test, freeing and showing the cursor.
        Host.Shop();
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Host.Frame();
        // While the menu is open, each frame keeps game and player input disabled past the current
        // time and holds movement at this frame.
        Assert.True(GameDirector.instance.inputDisabledUntil > Time.unscaledTime && PlayerController.instance.inputDisabledUntil > Time.unscaledTime);
        Assert.Equal(Time.unscaledTime, InputManager.instance.movementHeldAt);
        Assert.Contains("Label: Scrap: 6  |  Metal: 9  |  Circuit: 0  |  Glass: 0\nLabel: Wood: 0  |  Energy: 0  |  Monster Core: 0\nLabel: Remaining crafts this shop: 4", Screen);
        Assert.Contains("Label: Laser Gun (Unavailable)", Screen);
        Assert.Contains("Label: Frying Pan\nLabel: Scrap:6  Metal:9\nButton: Craft\n", Screen);
        // With 6 Scrap and 9 Metal only the frying pan is affordable, so its button is the one
        // enabled Craft; disabled ones appear as "Button: Craft [disabled]".
        Assert.Equal(1, Host.Screen().Count(l => l == "Button: Craft"));

        Host.Click(GUI.drawn.FindIndex(c => c.text == "Close (F7)"));
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        // Each way of closing, F7, Escape or leaving the shop, must relock and hide the cursor and
        // stop drawing the menu.
        foreach (Action close in new Action[] { () => Host.Frame(KeyCode.F7), () => Host.Frame(KeyCode.Escape), () => Host.Scene("Level") })
        {
            Host.Scene("Shop");
            Host.Frame(KeyCode.F7);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            close();
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
            Assert.DoesNotContain("TEAM CRAFTING", Screen);
        }
    }

    [Fact]
    public void Craft_TakesMaterialsAndAddsAPurchase()
    {
        Load("7,9,0,0,0,0,0");
        Host.Shop();
        // 7 Scrap and 9 Metal minus the pan's 6 and 9 leaves 1 and 0, and the craft counts in both
        // purchase dictionaries under the item key.
        Assert.Null(Host.Craft("Frying Pan"));
        Assert.Equal("v1\t1\t0\t0\t0\t0\t0\t0\n", Materials);
        Assert.Equal((1, 1), (Purchased("Item Melee Frying Pan"), StatsManager.instance.itemsPurchasedTotal["Item Melee Frying Pan"]));
        Assert.Equal("Box: CRAFTED: Frying Pan - next truck delivery", Host.Screen().First());
    }

    [Fact]
    public void Craft_StopsAtTheShopLimitAndRollsBackAFailedSave()
    {
        Load("60,90,0,0,0,0,0", "[Crafting]", "MaxCraftsPerShop = 1");
        // A directory where the plugin writes its .tmp file makes the save fail, so the craft must
        // be undone in purchases, on screen and in the file.
        Directory.CreateDirectory(MaterialsPath + ".tmp");
        Host.Shop();
        Host.Craft("Frying Pan");
        Assert.Equal(-1, Purchased("Item Melee Frying Pan"));
        Assert.Contains("Scrap: 60  |  Metal: 90", Screen);
        Assert.Equal("v1\t60\t90\t0\t0\t0\t0\t0", Materials);

        // With saving possible again the one allowed craft goes through, reaching MaxCraftsPerShop
        // = 1 and disabling the button until the next shop visit.
        Directory.Delete(MaterialsPath + ".tmp");
        Host.Craft("Frying Pan");
        Assert.Equal(1, Purchased("Item Melee Frying Pan"));
        Assert.Contains("Remaining crafts this shop: 0", Screen);
        Assert.False(GUI.drawn[Host.CraftButton("Frying Pan")].enabled);
        Time.unscaledTime += 1;
        Host.Shop();
        Assert.True(GUI.drawn[Host.CraftButton("Frying Pan")].enabled);
    }

    [Fact]
    public void Settings_FromTheCfgTakeEffectOnTheNextLoad()
    {
        // Rock matches the Wood keyword, an unparsable threshold falls back to its default, a
        // limit of 0 disables every craft, and the two recipes that are too short or all zero keep
        // their defaults.
        Load("60,90,60,60,60,60,60", "[Classification]", "WoodKeywords = rock", "[Crafting]", "MaxCraftsPerShop = 0", "[Materials]", "BonusValueThreshold = many",
            "[Recipes]", "ItemGunHandgun = 5,5", "ItemGunShotgun = 0,0,0,0,0,0,0", "ItemMeleeFryingPan = 1,1,0,0,0,0,0");
        Host.Extract(Host.Level(("Rock", 9999), ("Rock Pile", 10000)));
        // Wood goes from 60 to 63: the 9999 rock gives 1 and the 10000 pile gives 2 under the
        // default threshold.
        Assert.Equal("v1\t60\t90\t60\t60\t63\t60\t60\n", Materials);
        Host.Shop();
        Assert.Contains("Label: Handgun\nLabel: Scrap:8  Metal:8  Circuit:4  Energy:3\n", Screen);
        Assert.Contains("Label: Shotgun\nLabel: Scrap:12  Metal:14  Circuit:5  Wood:2  Energy:5\n", Screen);
        Assert.Contains("Label: Frying Pan\nLabel: Scrap:1  Metal:1\nButton: Craft [disabled]", Screen);
        Unload();
        string before = Materials;

        // Rewriting the cfg with Enabled = false must leave the materials file alone and draw
        // nothing at all.
        Load(null, "[General]", "Enabled = false");
        Host.Extract(Host.Level(("Pan", 100)));
        Host.Shop();
        Assert.Equal(before, Materials);
        Assert.Empty(GUI.drawn);
    }

    [Fact]
    public void Unload_UnpatchesUnsubscribesAndFocusLossClosesTheMenu()
    {
        Load(Costs);
        Host.Shop();
        // Losing focus closes the open menu.
        plugin.gameObject.SendMessage("OnApplicationFocus", false);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        Unload();
        // After unload no Harmony patch remains, extraction no longer writes and loading a scene
        // no longer publishes room properties.
        Assert.False(Harmony.HasAnyPatches("den.repo.craft"));
        Host.Extract(Host.Level(("Pan", 100)));
        Assert.Equal("v1\t6\t9\t0\t0\t0\t0\t0", Materials);
        PhotonNetwork.JoinRoom("after", 1);
        Host.Scene("Shop");
        Assert.Empty(PhotonNetwork.CurrentRoom.CustomProperties);
    }

    [Fact]
    public void Host_PublishesStockCatalogAndNotices()
    {
        // The local player is the master client here, so it owns the stock and mirrors it into
        // room properties.
        PhotonNetwork.JoinRoom("R", 1, 2);
        Load(Costs);
        Host.Extract(Host.Level(("Pan", 100)));
        Hashtable room = PhotonNetwork.CurrentRoom.CustomProperties;
        // 6,9 plus one Metal from the pan; the notice carries a 32-hex-digit id before its text.
        Assert.Equal("6,10,0,0,0,0,0", room["den.craft.stock.v1"]);
        string notice = (string)room["den.craft.notice.v1"];
        Assert.Matches("^[0-9a-f]{32}\\|Materials recovered: Metal \\+1$", notice);
        Host.Shop();
        string session = (string)room["den.craft.session.v1"];
        // The catalog starts with the remaining crafts (4) and then the handgun's default recipe;
        // crafting keeps the session, drops the stock to 0,1 and the count to 3.
        Assert.StartsWith("8191|4|8,8,4,0,0,3,0;", (string)room["den.craft.catalog.v1"]);
        Host.Craft("Frying Pan");
        Assert.Equal(("0,1,0,0,0,0,0", session), ((string)room["den.craft.stock.v1"], (string)room["den.craft.session.v1"]));
        Assert.StartsWith("8191|3|", (string)room["den.craft.catalog.v1"]);
        Assert.EndsWith("|CRAFTED: Frying Pan - next truck delivery", (string)room["den.craft.notice.v1"]);
    }

    [Fact]
    public void Host_CraftsEachValidClientRequestOnce()
    {
        PhotonNetwork.JoinRoom("R", 1, 2);
        Load("12,18,0,0,0,0,0");
        Host.Shop();
        string session = (string)PhotonNetwork.CurrentRoom.CustomProperties["den.craft.session.v1"], id = Guid.NewGuid().ToString("N");
        // Delivers event 187 as if from sender, carrying the request tag, a session, a recipe
        // index and a request id.
        void Send(int sender, string s, object index, string request) => PhotonNetwork.NetworkingClient.Deliver(
            new EventData { Code = 187, Sender = sender, CustomData = new object[] { "den.craft.request.v1", s, index, request } });
        // Index 7 is the frying pan and only this first send crafts; the repeated id, the stale
        // session, sender 3 who is not in the room, index 13 past the 13 recipes and an id that is
        // not a GUID must all be ignored.
        Send(2, session, 7, id);
        Send(2, session, 7, id);
        Send(2, "old" + session, 7, Guid.NewGuid().ToString("N"));
        Send(3, session, 7, Guid.NewGuid().ToString("N"));
        Send(2, session, 13, Guid.NewGuid().ToString("N"));
        Send(2, session, 7, "not-a-guid");
        Assert.Equal(1, Purchased("Item Melee Frying Pan"));
        // 12,18 less one pan leaves 6,9, too little for the recipe at index 5, so the host answers
        // with a notice instead of a purchase.
        Send(2, session, 5, Guid.NewGuid().ToString("N"));
        Assert.Equal(-1, Purchased("Item Gun Laser"));
        Assert.EndsWith("|Not enough team materials", (string)PhotonNetwork.CurrentRoom.CustomProperties["den.craft.notice.v1"]);
    }

    [Fact]
    public void Client_ShowsTheHostsStockAndSendsCraftRequests()
    {
        PhotonNetwork.JoinRoom("R", 2, 1);
        Load();
        // Until the host publishes its properties the client shows crafting as suspended.
        Host.Shop();
        Assert.Contains("Label: Waiting for host / crafting suspended", Screen);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "den.craft.session.v1", "s1" }, { "den.craft.stock.v1", Costs },
            { "den.craft.catalog.v1", "8191|2|" + string.Join(";", Enumerable.Repeat(Costs, 13)) }, { "den.craft.notice.v1", "n1|CRAFTED: Shotgun - next truck delivery" } });
        Time.unscaledTime += 1;
        Host.Frame();
        Assert.Contains("Label: Scrap: 6  |  Metal: 9", Screen);
        Assert.Contains("Remaining crafts this shop: 2", Screen);
        Assert.Equal("Box: CRAFTED: Shotgun - next truck delivery", Host.Screen().First());
        Host.Craft("Frying Pan");
        // A client craft sends exactly one request event from actor 2 with session s1, index 7 and
        // a fresh GUID, and never writes a materials file.
        EventData sent = Assert.Single(PhotonNetwork.Sent);
        object[] request = (object[])sent.CustomData;
        Assert.Equal(((byte)187, 2), (sent.Code, sent.Sender));
        Assert.Equal(new object[] { "den.craft.request.v1", "s1", 7 }, request.Take(3));
        Assert.True(Guid.TryParseExact((string)request[3], "N", out _));
        Assert.Null(Materials);

        // A stock with only two counts is refused and suspends crafting again.
        PhotonNetwork.CurrentRoom.CustomProperties["den.craft.stock.v1"] = "6,9";
        Host.Frame();
        Assert.Contains("Label: Waiting for host / crafting suspended", Screen);
    }

    [Fact]
    public void HostMigration_SuspendsCraftingAndTheSharedFile()
    {
        PhotonNetwork.JoinRoom("R", 2, 1);
        Load();
        // The local client becomes master after loading; the plugin then neither writes the shared
        // file nor allows crafting.
        PhotonNetwork.CurrentRoom.MasterClientId = 2;
        Host.Extract(Host.Level(("Pan", 100)));
        Assert.Null(Materials);
        Host.Shop();
        Assert.Contains("Label: Waiting for host / crafting suspended", Screen);

        // Offline again, the plugin uses its own stock, all zero since no file exists.
        PhotonNetwork.LeaveRoom();
        Host.Frame();
        Assert.Contains("Label: Scrap: 0", Screen);
    }
}
