/*
 * Turns valuables hauled through completed extraction points into team crafting materials, keeps
 * the stock in a shared tab-separated file in the config folder, and lets players spend it in the
 * shop to add game items. Harmony prefixes on the extraction state methods snapshot the qualifying
 * valuables, and a postfix on completion credits them through a temp-file save. Inside the shop,
 * F7 opens an IMGUI menu. The host crafts by raising the item's purchase counts in StatsManager,
 * while other clients read the stock and catalog that the host publishes as room properties and
 * send craft requests to the master client. Scene loads and room changes reset the per-scene and
 * per-room state.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RepoCraft
{
    [BepInPlugin("den.repo.craft", "REPO Craft", "0.1.0")]
    [DefaultExecutionOrder(10000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Material names in stock order. Index i here is stock[i], the i-th cost entry of every
        /// recipe, the kind number returned by Classify and the order of the config cost strings.
        /// </summary>
        readonly string[] names = { "Scrap", "Metal", "Circuit", "Glass", "Wood", "Energy", "Monster Core" };

        /// <summary>
        /// Pairs a menu name with the item dictionary key used for availability and purchase
        /// counts. Cost is the default amount per material index.
        /// </summary>
        sealed class Recipe
        {
            public string Name, Key;
            public int[] Cost;
            public Recipe(string n, string k, params int[] c) { Name = n; Key = k; Cost = c; }
        }

        /// <summary>
        /// The array index of each recipe is its bit in AvailableMask, its slot in recipeCost and
        /// the index sent in craft requests. For example, Handgun defaults to 8 Scrap, 8 Metal, 4
        /// Circuit and 3 Energy.
        /// </summary>
        readonly Recipe[] recipes =
        {
            new Recipe("Handgun", "Item Gun Handgun", 8, 8, 4, 0, 0, 3, 0),
            new Recipe("Shotgun", "Item Gun Shotgun", 12, 14, 5, 0, 2, 5, 0),
            new Recipe("Stun Gun", "Item Gun Stun", 8, 5, 8, 0, 0, 6, 0),
            new Recipe("Tranq Gun", "Item Gun Tranq", 8, 7, 6, 2, 0, 5, 0),
            new Recipe("Shockwave Gun", "Item Gun Shockwave", 10, 12, 7, 0, 0, 8, 1),
            new Recipe("Laser Gun", "Item Gun Laser", 14, 10, 12, 6, 0, 12, 2),
            new Recipe("Baseball Bat", "Item Melee Baseball Bat", 6, 2, 0, 0, 9, 0, 0),
            new Recipe("Frying Pan", "Item Melee Frying Pan", 6, 9, 0, 0, 0, 0, 0),
            new Recipe("Sledge Hammer", "Item Melee Sledge Hammer", 8, 15, 0, 0, 5, 0, 0),
            new Recipe("Inflatable Hammer", "Item Melee Inflatable Hammer", 7, 5, 0, 0, 5, 0, 0),
            new Recipe("Explosive Grenade", "Item Grenade Explosive", 5, 6, 2, 0, 0, 3, 0),
            new Recipe("Stun Grenade", "Item Grenade Stun", 4, 4, 3, 0, 0, 3, 0),
            new Recipe("Power Crystal", "Item Power Crystal", 8, 0, 5, 4, 0, 12, 1)
        };

        /// <summary>
        /// Room custom property keys for the host's session ID, stock text, catalog text and latest
        /// notice.
        /// </summary>
        const string StockKey = "den.craft.stock.v1", CatalogKey = "den.craft.catalog.v1", SessionKey = "den.craft.session.v1", MessageKey = "den.craft.notice.v1";
        const string RequestTag = "den.craft.request.v1";
        /// <summary>
        /// Photon event code for client craft requests. RequestTag must be the first payload
        /// element for OnEvent to accept one.
        /// </summary>
        const byte CraftEvent = 187;
        const int Count = 7;
        /// <summary>
        /// Lets the static Harmony patch methods reach this instance. OnDestroy clears it only if
        /// it still points here.
        /// </summary>
        static Plugin self;
        ConfigEntry<bool> active;
        ConfigEntry<int> valuableBonus, maxCrafts;
        readonly ConfigEntry<string>[] keywords = new ConfigEntry<string>[Count];
        readonly ConfigEntry<string>[] recipeCost = new ConfigEntry<string>[13];
        /// <summary>
        /// Private game members resolved by reflection in Awake. If any one is null, the plugin
        /// stays disabled.
        /// </summary>
        FieldInfo start, volume, valuableRoom, rooms, inExtraction, value, haulList, itemDictionary, purchased, purchasedTotal;
        Harmony harmony;
        /// <summary>
        /// ready means the patches and handlers are installed. blocked stops all host writes after
        /// a bad stock file or a host change. hadRoom is the last seen InRoom value. menu means the
        /// craft window is open.
        /// </summary>
        bool ready, blocked, hadRoom, menu;
        CursorLockMode savedLock;
        bool savedVisible;
        /// <summary>
        /// originalMaster is the master actor number seen on entering the room. crafts counts the
        /// crafts made in the current scene.
        /// </summary>
        int originalMaster, crafts;
        readonly int[] stock = new int[Count];
        /// <summary>
        /// pending holds one snapshot per extraction point instance ID. completed holds the points
        /// already committed, and awarded holds the valuables already credited in this scene.
        /// </summary>
        readonly Dictionary<int, List<MaterialDrop>> pending = new Dictionary<int, List<MaterialDrop>>();
        readonly HashSet<int> completed = new HashSet<int>(), awarded = new HashSet<int>();
        /// <summary>
        /// Accepted "sender:guid" request keys, so a repeated event crafts only once.
        /// </summary>
        readonly HashSet<string> requests = new HashSet<string>();
        string room = "", session = "", file, notice = "", lastNotice = "", lastPublished = "";
        float nextTick, noticeUntil, nextRequest;
        Vector2 scroll;
        /// <summary>
        /// True in single player, or when this client is the Photon master.
        /// </summary>
        bool Host
        {
            get { return !SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient; }
        }
        bool Stage
        {
            get { return RunManager.instance != null && SemiFunc.RunIsLevel(); }
        }
        bool Shop
        {
            get { return RunManager.instance != null && SemiFunc.RunIsShop(); }
        }
        /// <summary>
        /// Gate for every action that writes stock or publishes room properties.
        /// </summary>
        bool CanHost
        {
            get { return ready && active.Value && Host && !blocked; }
        }

        /// <summary>
        /// Binds the config and loads the stock file, then resolves private game members. A missing
        /// member logs an error and returns with ready false, so none of the other handlers do
        /// anything. Patching runs in a try, and a failure unpatches whatever was already applied.
        /// </summary>
        void Awake()
        {
            self = this;
            active = Config.Bind("General", "Enabled", true, "Enable crafting and materials");
            valuableBonus = Config.Bind("Materials", "BonusValueThreshold", 10000, "Items at or above this dollar value grant 2 instead of 1");
            maxCrafts = Config.Bind("Crafting", "MaxCraftsPerShop", 4, "Limit team crafts per shop; 0 disables crafting");
            // Entry 0 is empty because Scrap is the fallback kind. The loop below starts at 1, so
            // keywords[0] stays null, and Classify never reads it.
            string[] defaults = { "", "metal,iron,steel,pot,pan,knife,tool,anvil,gear,chain,can,pipe,clock,robot", "computer,laptop,phone,radio,monitor,television,camera,keyboard,console,remote,electronic,calculator", "glass,vase,bottle,mirror,crystal,jar,porcelain,ceramic,lamp,bulb", "wood,chair,table,desk,book,shelf,crate,box,plank,stool,violin,piano,painting", "battery,power,energy,cell,circuit,charger,motor,capacitor", "enemy valuable,enemyvaluable,monster core,enemy orb" };
            for (int i = 1; i < Count; i++) keywords[i] = Config.Bind("Classification", names[i].Replace(" ", "") + "Keywords", defaults[i], "Prefab-name keyword list, comma separated");
            // The config key is the item key without spaces, and the default value is the
            // comma-joined cost, such as "8,8,4,0,0,3,0" for Handgun.
            for (int i = 0; i < recipes.Length; i++) recipeCost[i] = Config.Bind("Recipes", recipes[i].Key.Replace(" ", ""), string.Join(",", recipes[i].Cost), "Scrap,Metal,Circuit,Glass,Wood,Energy,MonsterCore");
            file = Path.Combine(BepInEx.Paths.ConfigPath, "den.repo.craft.shared.tsv");
            Load();
            start = AccessTools.Field(typeof(ExtractionPoint), "stateStart");
            volume = AccessTools.Field(typeof(ExtractionPoint), "roomVolume");
            valuableRoom = AccessTools.Field(typeof(ValuableObject), "roomVolumeCheck");
            rooms = AccessTools.Field(typeof(RoomVolumeCheck), "CurrentRooms");
            inExtraction = AccessTools.Field(typeof(RoomVolumeCheck), "inExtractionPoint");
            value = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
            haulList = AccessTools.Field(typeof(RoundDirector), "dollarHaulList");
            itemDictionary = AccessTools.Field(typeof(StatsManager), "itemDictionary");
            purchased = AccessTools.Field(typeof(StatsManager), "itemsPurchased");
            purchasedTotal = AccessTools.Field(typeof(StatsManager), "itemsPurchasedTotal");
            // StateSet is matched with any parameter list, but StateComplete must be the
            // parameterless overload.
            MethodInfo set = AccessTools.Method(typeof(ExtractionPoint), "StateSet", null, null), complete = AccessTools.Method(typeof(ExtractionPoint), "StateComplete", Type.EmptyTypes);
            if (new FieldInfo[] { start, volume, valuableRoom, rooms, inExtraction, value, haulList, itemDictionary, purchased, purchasedTotal }.Any(f => f == null) || set == null || complete == null)
            {
                Logger.LogError("REPO Craft: unsupported extraction or item API. Disabled.");
                return;
            }
            harmony = new Harmony("den.repo.craft");
            try
            {
                harmony.Patch(set, prefix: new HarmonyMethod(typeof(Plugin), "StateSetBefore"));
                MethodInfo extracting = AccessTools.Method(typeof(ExtractionPoint), "StateExtracting", Type.EmptyTypes);
                // StateExtracting is optional. Without it, only the StateSet snapshot is taken.
                if (extracting != null) harmony.Patch(extracting, prefix: new HarmonyMethod(typeof(Plugin), "ExtractingBefore"));
                // The prefix stores the point's ID in __state, and the postfix commits only after
                // the original completion has run.
                harmony.Patch(complete, prefix: new HarmonyMethod(typeof(Plugin), "CompleteBefore"), postfix: new HarmonyMethod(typeof(Plugin), "CompleteAfter"));
                SceneManager.sceneLoaded += OnScene;
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                ready = true;
                Logger.LogInfo("REPO Craft initialized");
            }
            catch (Exception e) { harmony.UnpatchAll(harmony.Id); Logger.LogError(e); }
        }

        /// <summary>
        /// Restores the cursor and unsubscribes only if Awake got as far as subscribing.
        /// </summary>
        void OnDestroy()
        {
            SetMenu(false);
            if (ready)
            {
                SceneManager.sceneLoaded -= OnScene;
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            }
            harmony?.UnpatchAll(harmony.Id);
            if (self == this) self = null;
        }

        void OnDisable()
        {
            SetMenu(false);
        }

        void OnApplicationFocus(bool focus)
        {
            if (!focus) SetMenu(false);
        }

        /// <summary>
        /// Each scene starts with empty snapshots, awards and request keys, and a zero craft count.
        /// The host's new session ID makes OnEvent reject requests stamped with the old one.
        /// Clearing lastPublished forces Publish to send again.
        /// </summary>
        void OnScene(Scene s, LoadSceneMode m)
        {
            pending.Clear();
            completed.Clear();
            awarded.Clear();
            requests.Clear();
            crafts = 0;
            SetMenu(false);
            lastPublished = "";
            if (Host) { session = Guid.NewGuid().ToString("N"); Publish(); }
        }

        /// <summary>
        /// Expects "v1" followed by seven tab-separated counts from 0 to 1000000. A wrong shape, a
        /// bad count or an exception sets blocked, which turns CanHost false so nothing is saved
        /// over that file. A missing file leaves stock at zero without blocking.
        /// </summary>
        void Load()
        {
            try
            {
                if (!File.Exists(file)) return;
                string[] p = File.ReadAllText(file).Trim().Split('\t');
                if (p.Length != 8 || p[0] != "v1") { blocked = true; Logger.LogError("Invalid material file; no overwrite."); return; }
                for (int i = 0; i < Count; i++) if (!int.TryParse(p[i + 1], out stock[i]) || stock[i] < 0 || stock[i] > 1000000) { blocked = true; Logger.LogError("Invalid material count; no overwrite."); return; }
            }
            catch (Exception e) { blocked = true; Logger.LogError(e); }
        }

        /// <summary>
        /// Writes a temp file first, then either replaces the real file while keeping a .bak copy
        /// or moves the temp file into place. stock is copied from next only after the file step
        /// succeeds, so a failure leaves memory unchanged and returns false.
        /// </summary>
        bool Save(int[] next)
        {
            try
            {
                string temp = file + ".tmp";
                File.WriteAllText(temp, "v1\t" + string.Join("\t", next) + "\n");
                if (File.Exists(file)) File.Replace(temp, file, file + ".bak");
                else File.Move(temp, file);
                Array.Copy(next, stock, Count);
                return true;
            }
            catch (Exception e) { Logger.LogError(e); return false; }
        }

        /// <summary>
        /// Lowercases the prefab name and checks each kind's keywords as substrings in the order
        /// Monster Core, Energy, Circuit, Glass, Wood, Metal, and the first match wins. With the
        /// defaults, "Valuable Radio Battery" matches "battery" and becomes Energy (5) before
        /// "radio" is tested for Circuit. No match returns 0, which is Scrap.
        /// </summary>
        int Classify(string prefab)
        {
            string n = (prefab ?? "").ToLowerInvariant();
            foreach (int k in new[] { 6, 5, 2, 3, 4, 1 })
                if (keywords[k].Value.Split(',').Select(x => x.Trim().ToLowerInvariant()).Any(x => x.Length > 0 && n.Contains(x))) return k;
            return 0;
        }

        /// <summary>
        /// Prefix on StateSet. A change to a state whose name is "Extracting" takes the first
        /// snapshot, and that snapshot cannot be replaced.
        /// </summary>
        static void StateSetBefore(ExtractionPoint __instance, object[] __args)
        {
            try { if (self != null && __args != null && __args.Length > 0 && __args[0]?.ToString() == "Extracting") self.Snapshot(__instance, false); }
            catch (Exception e) { self?.Logger.LogWarning(e); }
        }

        /// <summary>
        /// Prefix on each StateExtracting call that sees stateStart true. As a retry, it can
        /// replace an earlier snapshot only if that one was empty.
        /// </summary>
        static void ExtractingBefore(ExtractionPoint __instance)
        {
            try { if (self != null && __instance != null && self.start.GetValue(__instance) is bool start && start) self.Snapshot(__instance, true); }
            catch (Exception e) { self?.Logger.LogWarning(e); }
        }

        /// <summary>
        /// Runs on the host during a level. It records the valuables that are in this extraction
        /// point while extraction starts, and credits nothing yet. Committed points are skipped. A
        /// valuable counts once, only if it is not already awarded, is flagged as in an extraction
        /// point, shares a room with the point's room volume, and has a value above zero.
        /// </summary>
        void Snapshot(ExtractionPoint point, bool retry)
        {
            if (!CanHost || !Stage || point == null || RoundDirector.instance == null) return;
            int id = point.GetInstanceID();
            if (completed.Contains(id)) return;
            List<MaterialDrop> old;
            if (pending.TryGetValue(id, out old) && (!retry || old.Count > 0)) return;
            GameObject area = volume.GetValue(point) as GameObject;
            IEnumerable haul = haulList.GetValue(RoundDirector.instance) as IEnumerable;
            if (area == null || haul == null) return;
            List<MaterialDrop> drops = new List<MaterialDrop>();
            HashSet<int> seen = new HashSet<int>();
            foreach (object entry in haul)
            {
                GameObject go = entry as GameObject;
                if (go == null) continue;
                ValuableObject valuable = go.GetComponent<ValuableObject>();
                if (valuable == null) continue;
                int valuableId = valuable.GetInstanceID();
                if (awarded.Contains(valuableId) || !seen.Add(valuableId)) continue;
                RoomVolumeCheck check = valuableRoom.GetValue(valuable) as RoomVolumeCheck;
                if (check == null || !(inExtraction.GetValue(check) is bool inside) || !inside) continue;
                IEnumerable rooms = this.rooms.GetValue(check) as IEnumerable;
                if (rooms == null) continue;
                bool match = false;
                foreach (object r in rooms)
                {
                    Component c = r as Component;
                    // A room matches if it is the point's room volume object, a child of it, or a
                    // parent of it.
                    if (c != null && (c.gameObject == area || c.transform.IsChildOf(area.transform) || area.transform.IsChildOf(c.transform))) { match = true; break; }
                }
                if (!match) continue;
                float currentValue = Convert.ToSingle(value.GetValue(valuable));
                if (currentValue <= 0) continue;
                int kind = Classify(valuable.gameObject.name);
                // The bonus threshold never drops below 1000. With the default of 10000, a 12000
                // valuable gives 2 and a 9000 one gives 1. With a threshold of 500, the threshold
                // is 1000, so an 800 valuable gives 1.
                drops.Add(new MaterialDrop { Id = valuableId, Kind = kind, Amount = currentValue >= Mathf.Max(1000, valuableBonus.Value) ? 2 : 1 });
            }
            pending[id] = drops;
            Logger.LogInfo("Craft snapshot: " + drops.Count + " valuables");
        }

        /// <summary>
        /// Captures the point ID only on the host during a level, and only while stateStart is
        /// true. A __state of 0 tells CompleteAfter that there is nothing to commit.
        /// </summary>
        static void CompleteBefore(ExtractionPoint __instance, out int __state)
        {
            __state = 0;
            try { if (self != null && self.CanHost && self.Stage && __instance != null && self.start.GetValue(__instance) is bool start && start) __state = __instance.GetInstanceID(); }
            catch (Exception e) { self?.Logger.LogWarning(e); }
        }

        static void CompleteAfter(int __state)
        {
            try { if (self != null && __state != 0) self.CommitExtraction(__state); }
            catch (Exception e) { self?.Logger.LogError(e); }
        }

        sealed class MaterialDrop { public int Id, Kind, Amount; }

        /// <summary>
        /// completed.Add runs first, so each point commits at most once per scene even if a later
        /// step returns. Drops are added to a copy of stock, skipping valuables that are already
        /// awarded or repeated. Valuables are marked awarded and the snapshot is dropped only after
        /// Save succeeds.
        /// </summary>
        void CommitExtraction(int id)
        {
            if (!CanHost || !completed.Add(id)) return;
            List<MaterialDrop> list;
            if (!pending.TryGetValue(id, out list)) { Logger.LogWarning("Craft: extraction complete without snapshot"); return; }
            int[] next = (int[])stock.Clone(), gained = new int[Count];
            List<int> processed = new List<int>();
            foreach (MaterialDrop drop in list)
            {
                if (awarded.Contains(drop.Id) || processed.Contains(drop.Id)) continue;
                // Caps each kind at 1000000. For example, 999999 plus a drop of 2 adds only 1.
                int add = Math.Min(1000000 - next[drop.Kind], drop.Amount);
                next[drop.Kind] += add; gained[drop.Kind] += add;
                processed.Add(drop.Id);
            }
            // With nothing new to credit, there is no save and no notice, and the snapshot stays
            // in pending.
            if (processed.Count == 0) return;
            if (!Save(next)) return;
            foreach (int valuable in processed) awarded.Add(valuable);
            pending.Remove(id);
            Tell("Materials recovered: " + string.Join("  ", Enumerable.Range(0, Count).Where(i => gained[i] > 0).Select(i => names[i] + " +" + gained[i])));
            Publish();
        }

        IDictionary Dict(FieldInfo f)
        {
            return StatsManager.instance == null ? null : f.GetValue(StatsManager.instance) as IDictionary;
        }

        /// <summary>
        /// Needs exactly seven integers, each from 0 to 100000, with a sum above zero. Anything
        /// else falls back to a copy of the built-in cost, so "5,5" or "0,0,0,0,0,0,0" both give
        /// the default.
        /// </summary>
        int[] Cost(int index)
        {
            string[] p = recipeCost[index].Value.Split(',');
            int[] c = new int[Count];
            bool valid = p.Length == Count;
            for (int i = 0; valid && i < Count; i++) if (!int.TryParse(p[i], out c[i]) || c[i] < 0 || c[i] > 100000) valid = false;
            return valid && c.Sum() > 0 ? c : (int[])recipes[index].Cost.Clone();
        }

        /// <summary>
        /// Produces recipe costs in recipe order, for example "8,8,4,0,0,3,0;12,14,5,0,2,5,0;…".
        /// ReadRoom parses this back.
        /// </summary>
        string CostsWire()
        {
            return string.Join(";", Enumerable.Range(0, recipes.Length).Select(i => string.Join(",", Cost(i))));
        }

        /// <summary>
        /// Sets bit i when the game's item dictionary has recipe i's key. If only Handgun and
        /// Shotgun exist, the mask is 3.
        /// </summary>
        int AvailableMask()
        {
            IDictionary d = Dict(itemDictionary);
            if (d == null) return 0;
            int mask = 0;
            for (int i = 0; i < recipes.Length; i++) if (d.Contains(recipes[i].Key)) mask |= 1 << i;
            return mask;
        }

        /// <summary>
        /// A missing key counts as 0.
        /// </summary>
        int GetInt(IDictionary d, string key)
        {
            return !d.Contains(key) ? 0 : Convert.ToInt32(d[key]);
        }

        bool Enough(int[] a, int[] b)
        {
            return Enumerable.Range(0, Count).All(i => a[i] >= b[i]);
        }

        /// <summary>
        /// Host-only, in the shop. The per-shop limit is clamped to 0–50, so 0 blocks every craft.
        /// A craft raises the item's purchased and purchased-total counts in StatsManager, so the
        /// game treats the item as bought, and it takes the materials off through Save.
        /// </summary>
        void Craft(int index)
        {
            if (!CanHost || !Shop || index < 0 || index >= recipes.Length || crafts >= Mathf.Clamp(maxCrafts.Value, 0, 50)) return;
            string key = recipes[index].Key;
            IDictionary items = Dict(itemDictionary), bought = Dict(purchased), total = Dict(purchasedTotal);
            if (items == null || bought == null || total == null || !items.Contains(key)) { Tell("Item not available in this game version"); return; }
            int[] costs = Cost(index);
            if (!Enough(stock, costs)) { Tell("Not enough team materials"); return; }
            int oldQty = GetInt(bought, key), oldTotal = GetInt(total, key);
            // Counts outside these bounds end the craft silently, before anything is changed.
            if (oldQty < 0 || oldQty >= 1000 || oldTotal < 0 || oldTotal >= 100000) return;
            // Records whether each key existed, so a rollback removes keys it added instead of
            // leaving them at 0.
            bool qtyDirect = bought.Contains(key), totalDirect = total.Contains(key);
            int[] next = stock.Select((v, i) => v - costs[i]).ToArray();
            try
            {
                bought[key] = oldQty + 1; total[key] = oldTotal + 1;
                // If the save fails, both dictionaries go back to their earlier state, so no item
                // is granted without paying materials.
                if (!Save(next)) { if (qtyDirect) bought[key] = oldQty; else bought.Remove(key); if (totalDirect) total[key] = oldTotal; else total.Remove(key); return; }
            }
            catch (Exception e)
            {
                if (qtyDirect) bought[key] = oldQty; else bought.Remove(key);
                if (totalDirect) total[key] = oldTotal; else total.Remove(key);
                Logger.LogError(e); return;
            }
            // The craft count grows only after the save has succeeded.
            crafts++;
            Tell("CRAFTED: " + recipes[index].Name + " - next truck delivery");
            Publish();
            Logger.LogInfo("Crafted " + key + "; purchased " + oldQty + " -> " + (oldQty + 1));
        }

        /// <summary>
        /// Shows the notice locally for 7 seconds. The host also publishes it as "guid|text", so a
        /// repeat of the same text is still a new value that clients will show.
        /// </summary>
        void Tell(string text)
        {
            notice = text; noticeUntil = Time.unscaledTime + 7f; Logger.LogInfo(text);
            if (PhotonNetwork.InRoom && Host) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { MessageKey, Guid.NewGuid().ToString("N") + "|" + text } });
        }

        /// <summary>
        /// Publishes "session|stock|catalog" state, where the catalog is "mask|crafts left|costs".
        /// It skips the call when that state equals the last successful publish. lastPublished
        /// changes only when SetCustomProperties returns true, so a refused call is tried again on
        /// the next tick.
        /// </summary>
        void Publish()
        {
            if (!CanHost || !PhotonNetwork.InRoom) return;
            if (string.IsNullOrEmpty(session)) session = Guid.NewGuid().ToString("N");
            string stockText = string.Join(",", stock), catalog = AvailableMask() + "|" + Math.Max(0, Mathf.Clamp(maxCrafts.Value, 0, 50) - crafts) + "|" + CostsWire();
            string source = session + "|" + stockText + "|" + catalog;
            if (source == lastPublished) return;
            if (PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { SessionKey, session }, { StockKey, stockText }, { CatalogKey, catalog } }))
                lastPublished = source;
        }

        /// <summary>
        /// The host returns its own values, valid when CanHost is true. Clients parse the published
        /// properties with the same bounds the host uses, and any malformed part returns false,
        /// which makes the menu show the waiting message.
        /// </summary>
        bool ReadRoom(out int[] quantities, out int mask, out int left, out int[][] costs)
        {
            quantities = (int[])stock.Clone();
            mask = AvailableMask(); left = Math.Max(0, Mathf.Clamp(maxCrafts.Value, 0, 50) - crafts);
            costs = Enumerable.Range(0, recipes.Length).Select(Cost).ToArray();
            if (Host) return CanHost;
            if (!PhotonNetwork.InRoom) return false;
            Hashtable p = PhotonNetwork.CurrentRoom.CustomProperties;
            if (!p.TryGetValue(StockKey, out object rawStock) || !(rawStock is string stockText) || !p.TryGetValue(CatalogKey, out object rawCatalog) || !(rawCatalog is string catalog)) return false;
            string[] ss = stockText.Split(',');
            if (ss.Length != Count) return false;
            for (int i = 0; i < Count; i++) if (!int.TryParse(ss[i], out quantities[i]) || quantities[i] < 0 || quantities[i] > 1000000) return false;
            string[] w = catalog.Split('|');
            if (w.Length != 3 || !int.TryParse(w[0], out mask) || !int.TryParse(w[1], out left) || left < 0 || left > 50) return false;
            string[] costWire = w[2].Split(';');
            if (costWire.Length != recipes.Length) return false;
            for (int i = 0; i < costWire.Length; i++)
            {
                string[] item = costWire[i].Split(',');
                if (item.Length != Count) return false;
                for (int j = 0; j < Count; j++) if (!int.TryParse(item[j], out costs[i][j]) || costs[i][j] < 0 || costs[i][j] > 100000) return false;
            }
            return true;
        }

        /// <summary>
        /// A 0.5 second throttle, also used to disable the buttons, limits requests. The host
        /// crafts directly. A client sends the tag, the host's current session, the index and a
        /// fresh GUID to the master client only.
        /// </summary>
        void Request(int i)
        {
            if (!Shop || Time.unscaledTime < nextRequest) return;
            nextRequest = Time.unscaledTime + 0.5f;
            if (Host) { Craft(i); return; }
            if (!PhotonNetwork.InRoom || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(SessionKey, out object raw) || !(raw is string current)) return;
            PhotonNetwork.RaiseEvent(CraftEvent, new object[] { RequestTag, current, i, Guid.NewGuid().ToString("N") },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        /// <summary>
        /// The host checks the payload shape, tag, session, index range, GUID format and that the
        /// sender is in the room. It then deduplicates on "sender:guid". Once 5000 keys are held,
        /// every request is refused until a scene or room change clears the set.
        /// </summary>
        void OnEvent(EventData e)
        {
            if (e.Code != CraftEvent || !CanHost || !Shop || !PhotonNetwork.InRoom) return;
            object[] p = e.CustomData as object[];
            if (p == null || p.Length != 4 || !object.Equals(p[0], RequestTag) || !object.Equals(p[1], session) || !(p[2] is int index) || index < 0 || index >= recipes.Length || !(p[3] is string request) || !Guid.TryParseExact(request, "N", out _) || PhotonNetwork.CurrentRoom.GetPlayer(e.Sender, false) == null || requests.Count >= 5000 || !requests.Add(e.Sender.ToString() + ":" + request)) return;
            try { Craft(index); }
            catch (Exception ex) { Logger.LogError(ex); }
        }

        /// <summary>
        /// Opening is allowed only in the shop with the plugin ready and enabled. The cursor state
        /// is saved on opening and restored on closing. The early return keeps a repeated open from
        /// overwriting the saved state.
        /// </summary>
        void SetMenu(bool open)
        {
            if (menu == open) return;
            if (open)
            {
                if (!ready || !active.Value || !Shop) return;
                savedLock = Cursor.lockState; savedVisible = Cursor.visible; menu = true; Hold();
            }
            else
            {
                menu = false; Cursor.lockState = savedLock; Cursor.visible = savedVisible;
            }
        }

        /// <summary>
        /// Input is disabled for only 0.1 seconds at a time, so this must run every frame while the
        /// menu is open. It frees the cursor and blocks movement and aiming.
        /// </summary>
        void Hold()
        {
            if (!menu) return;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            if (GameDirector.instance != null) GameDirector.instance.SetDisableInput(0.1f);
            if (PlayerController.instance != null) PlayerController.instance.InputDisable(0.1f);
            if (InputManager.instance != null) { SemiFunc.InputDisableMovement(); SemiFunc.InputDisableAiming(); }
        }

        /// <summary>
        /// Runs again after the frame's Update calls, so the cursor stays free even if game code
        /// changes it. DefaultExecutionOrder(10000) places this script late in each frame.
        /// </summary>
        void LateUpdate()
        {
            if (menu) Hold();
        }

        void Update()
        {
            if (!ready) return;
            string now = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : "";
            // Joining, leaving or changing room resets the per-room state and starts a new session
            // ID. It also clears blocked and reloads the file, which blocks again only if the file
            // is bad.
            if (now != room || hadRoom != PhotonNetwork.InRoom) { room = now; hadRoom = PhotonNetwork.InRoom; requests.Clear(); lastPublished = ""; lastNotice = ""; originalMaster = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0; session = Guid.NewGuid().ToString("N"); blocked = false; Load(); }
            // If the master client differs from the one seen on joining, crafting is blocked, so
            // a migrated host never writes the shared file while it stays in that room.
            if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber != originalMaster) blocked = true;
            // F7 toggles the menu. Leaving the shop or pressing Escape closes it.
            if (Input.GetKeyDown(KeyCode.F7)) SetMenu(!menu);
            if (menu && (!Shop || Input.GetKeyDown(KeyCode.Escape))) SetMenu(false);
            if (menu) Hold();
            // Publishing and notice polling run at most once per second.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1;
            try
            {
                if (CanHost) Publish();
                if (!Host && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MessageKey, out object raw) && raw is string message && message != lastNotice)
                {
                    lastNotice = message;
                    int bar = message.IndexOf('|');
                    // Shows the text after the first bar and drops the GUID prefix.
                    if (bar >= 0) { notice = message.Substring(bar + 1); noticeUntil = Time.unscaledTime + 7f; }
                }
            }
            catch (Exception e) { Logger.LogWarning(e); }
        }

        /// <summary>
        /// Draws the notice box and the F7 hint. In the shop, with the menu open, it also draws the
        /// crafting window, whose values come from ReadRoom.
        /// </summary>
        void OnGUI()
        {
            if (!ready || !active.Value || RunManager.instance == null) return;
            if (Time.unscaledTime < noticeUntil) GUI.Box(new Rect((Screen.width - 620) / 2, 95, 620, 42), notice);
            if (Stage || Shop || SemiFunc.RunIsLobby() || SemiFunc.RunIsLobbyMenu()) GUI.Box(new Rect(Screen.width - 265, 90, 246, 30), Shop ? "F7: Craft Menu" : "F7: Craft Menu (Shop only)");
            if (!Shop) return;
            if (!menu) return;
            float w = Mathf.Min(740, Screen.width - 24), h = Mathf.Min(510, Screen.height - 24), x = (Screen.width - w) / 2, y = (Screen.height - h) / 2;
            GUI.Box(new Rect(x, y, w, h), "TEAM CRAFTING - Materials only");
            int[] q; int mask, left; int[][] costs;
            // blocked also hides the recipes, so a host that cannot save sees the suspended
            // message.
            if (!ReadRoom(out q, out mask, out left, out costs) || blocked) { GUI.Label(new Rect(x + 20, y + 30, w - 40, 28), "Waiting for host / crafting suspended"); return; }
            GUI.Label(new Rect(x + 18, y + 28, w - 36, 24), string.Join("  |  ", Enumerable.Range(0, 4).Select(i => names[i] + ": " + q[i])));
            GUI.Label(new Rect(x + 18, y + 52, w - 36, 24), string.Join("  |  ", Enumerable.Range(4, 3).Select(i => names[i] + ": " + q[i])));
            GUI.Label(new Rect(x + 18, y + 75, w - 36, 24), "Remaining crafts this shop: " + left + " | delivery next truck");
            // Each recipe row is 56 pixels tall, and the content height grows with the number of
            // recipes.
            scroll = GUI.BeginScrollView(new Rect(x + 12, y + 102, w - 24, h - 146), scroll, new Rect(0, 0, w - 48, recipes.Length * 56));
            for (int i = 0; i < recipes.Length; i++)
            {
                float row = i * 56; bool available = (mask & (1 << i)) != 0;
                GUI.Label(new Rect(4, row, w - 160, 24), recipes[i].Name + (available ? "" : " (Unavailable)"));
                string needs = string.Join("  ", Enumerable.Range(0, Count).Where(j => costs[i][j] > 0).Select(j => names[j] + ":" + costs[i][j]));
                GUI.Label(new Rect(4, row + 22, w - 160, 25), needs);
                // The button is enabled only when the item exists, crafts remain, the shown stock
                // covers the cost and the request throttle has passed. GUI.enabled is restored
                // afterwards so later controls are unaffected.
                bool old = GUI.enabled; GUI.enabled = old && available && left > 0 && Enough(q, costs[i]) && Time.unscaledTime >= nextRequest;
                if (GUI.Button(new Rect(w - 154, row + 9, 96, 32), "Craft")) Request(i);
                GUI.enabled = old;
            }
            GUI.EndScrollView();
            if (GUI.Button(new Rect(x + w - 130, y + h - 36, 112, 27), "Close (F7)")) SetMenu(false);
        }
    }
}
