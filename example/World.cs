/*
 * Builds a small scripted scene around the inventory UI, drives it with text actions and reads it
 * back as plain text. The constructor's order matters: it resets the engine, sets the config path,
 * terms, language and save state, creates the singleton components and the canvas with the
 * inventory, defines items, seeds the saved stashes, builds two storage objects and fills the
 * backpack, and only then adds the plugin, runs a frame and spawns the player. Do maps one action
 * onto UI calls or simulated input, runs frames and returns Screen. Screen finds objects by name
 * anywhere in the scene, inactive ones included, and reports what is active and how it looks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Input;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.World;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Branedor.Sulfur.Rummage.Example
{
    // A small world with the inventory, items, two stashes and the player, and the mod loaded into
    // it as BepInEx's loader does. Actions are the player's; Screen reads back what is shown.
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Do also returns this text for any unknown verb, for a verb whose guard fails such as a
        /// bare "type", and for an unknown key or config setting.
        /// </summary>
        public const string Usage = "Actions: open [MainStash|WeaponRack0], close, click NAME, hover NAME|none, type TEXT, "
            + "key ctrl+f|escape|backspace|r|t|e|q|enter|tab, pad select, language CODE, spawn, config Section.Key VALUE, quit";

        /// <summary>
        /// Filled by Item and read by Data, so Data throws KeyNotFoundException for any name
        /// DefineItems did not define.
        /// </summary>
        private readonly Dictionary<string, ItemDefinition> items = new Dictionary<string, ItemDefinition>();
        private readonly InventoryUI inventory;
        /// <summary>
        /// Kept so that the next hover can first send a pointer exit to the object that received
        /// the last pointer enter.
        /// </summary>
        private GameObject hovered;

        public World(string folder)
        {
            // Dispose calls the same Reset, so a World starts and ends with it.
            Engine.Reset();
            // Must be set before the plugin is added further down, since BaseUnityPlugin's
            // constructor builds the config file path from Paths.ConfigPath and the plugin's GUID.
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            LocalizationManager.Sources.Clear();
            LocalizationManager.Sources.Add(Terms());
            // Must exist before Save writes into STASH, and PlayerStash.DoSetup and Exit read and
            // write the same dictionary.
            SulfurSaveState.active = new SulfurSaveState();

            // These components are the singletons later reached through
            // StaticInstance<T>.Instance, such as GameManager for spawning and AsyncAssetLoading
            // for the language.
            GameObject game = new GameObject("Game", typeof(GameManager), typeof(AsyncAssetLoading), typeof(UIManager), typeof(InputReader), typeof(EventSystem));
            GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            RectTransform canvasRect = (RectTransform)canvas.transform;
            // A 1920 by 1080 canvas centred on (960, 540) has its corners at (0, 0) and (1920,
            // 1080), so world positions on it read as pixel positions.
            canvasRect.sizeDelta = new Vector2(1920f, 1080f);
            canvasRect.position = new Vector3(960f, 540f, 0f);
            GameObject inventoryObject = new GameObject("Inventory", typeof(RectTransform), typeof(InventoryUI));
            inventoryObject.transform.SetParent(canvas.transform, false);
            inventory = inventoryObject.GetComponent<InventoryUI>();
            // PlayerStash reaches the inventory through this property, so stashes only work after
            // it is set.
            game.GetComponent<UIManager>().InventoryUI = inventory;
            game.GetComponent<AsyncAssetLoading>().SetLanguage("en");

            // Has to run before the Data calls below, which look items up by name.
            DefineItems();
            // Save keys follow PlayerStash.SaveKey: "Stash" for an empty identifier, otherwise
            // "Stash_" plus the identifier. No storage object is built for Stash_Wardrobe, so its
            // contents exist only in the save.
            Save("Stash", Data("Bandage", 3), Data("Coffee", 1));
            Save("Stash_WeaponRack0", Data("Shotgun", 1, "SharpeningOil"));
            Save("Stash_Wardrobe", Data("Meat", 2), Data("GoldBar", 1));
            Storage("MainStash", new Vector3(4f, 0f, 6f), string.Empty);
            // The rack's stash child gets the identifier WeaponRack0, which Do's open can match
            // directly.
            GameObject rack = Storage("WeaponRack", new Vector3(-5f, 0f, 3f), "WeaponRack0");
            rack.AddComponent<WeaponRack>();
            // The Revolver arrives with Sharpening Oil in its enchantment list, so the backpack
            // holds an already oiled weapon next to loose oil.
            foreach (InventoryData data in new[] { Data("Revolver", 1, "SharpeningOil"), Data("SharpeningOil", 2), Data("FireScroll", 1), Data("Scope", 1), Data("Meat", 1), Data("RepairKit", 1) })
            {
                inventory.PlayerBackpackGrid.Add(data);
            }

            // Added after the scene, the save and the items exist; its config is read from the
            // path set above.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<RummagePlugin>();
            // The first frame runs before the spawn, so whatever registers with onPlayerSpawned
            // during it is told by SpawnPlayer; the second frame lets the spawn take effect.
            Engine.RunFrame();
            StaticInstance<GameManager>.Instance.SpawnPlayer(Vector3.zero);
            Engine.RunFrame();
        }

        public RummagePlugin Plugin { get; }

        // Runs one action and a frame or two, then tells what the screen shows.
        public string Do(string line)
        {
            // Splits into at most two parts, verb and the rest: "type fire scroll" gives the verb
            // "type" and the argument "fire scroll". A null line becomes empty and falls to
            // default.
            string[] words = (line ?? string.Empty).Trim().Split(' ', 2);
            string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
            switch (words[0])
            {
                case "open":
                    // Closing first means an open stash writes its grid back to the save before
                    // another is opened.
                    Close();
                    // && binds tighter than ||, so a stash matches by identifier only when the
                    // argument is not empty, or by its own name, or by its parent's name. "open
                    // MainStash" matches the child named Stash through its parent; "open
                    // WeaponRack0" matches by identifier; a bare "open" matches nothing.
                    PlayerStash stash = Object.FindObjectsByType<PlayerStash>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                        .FirstOrDefault(s => argument.Length > 0 && s.StashIdentifier == argument || s.name == argument || s.transform.parent?.name == argument);
                    if (stash != null)
                    {
                        stash.Enter();
                    }
                    else
                    {
                        // With no stash found, the plain inventory opens without a service
                        // station.
                        inventory.SetState(UIState.shown);
                    }
                    break;
                case "close":
                    Close();
                    break;
                case "click":
                    GameObject clicked = Find(argument);
                    // Inactive objects are treated like missing ones, so clicking a hidden button
                    // does nothing.
                    clicked = clicked != null && clicked.activeInHierarchy ? clicked : null;
                    if (clicked != null && clicked.GetComponent<Button>() != null)
                    {
                        // Selection is set before onClick so handlers see the clicked button as
                        // the selected object.
                        EventSystem.current.SetSelectedGameObject(clicked);
                        clicked.GetComponent<Button>().onClick.Invoke();
                    }
                    // Sent as well as the button click, so an object with both gets both.
                    clicked?.GetComponent<IPointerClickHandler>()?.OnPointerClick(new PointerEventData());
                    break;
                case "hover":
                    // Exit goes to the old object before enter goes to the new one; a name with no
                    // object, such as none, leaves nothing hovered after the exit.
                    hovered?.GetComponent<IPointerExitHandler>()?.OnPointerExit(new PointerEventData());
                    hovered = Find(argument);
                    hovered?.GetComponent<IPointerEnterHandler>()?.OnPointerEnter(new PointerEventData());
                    break;
                case "type" when argument.Length > 0:
                    foreach (char character in argument)
                    {
                        Keyboard.current.Type(character);
                        // One frame per character; Frame releases the key again, so each character
                        // is a separate press.
                        Frame();
                    }
                    break;
                case "key" when argument.Length > 0:
                    // "ctrl+f" becomes LeftCtrl and F. One unknown name returns Usage before any
                    // key is pressed.
                    List<ButtonControl> keys = argument.Split('+').Select(KeyControl).ToList();
                    if (keys.Contains(null))
                    {
                        return Usage;
                    }
                    // All keys go down before a single frame, so they count as held together;
                    // Frame then releases them all.
                    keys.ForEach(key => key.Press());
                    Frame();
                    break;
                case "pad" when argument == "select":
                    Gamepad.current.selectButton.Press();
                    Frame();
                    break;
                case "language" when argument.Length > 0:
                    StaticInstance<AsyncAssetLoading>.Instance.SetLanguage(argument);
                    break;
                case "spawn":
                    StaticInstance<GameManager>.Instance.SpawnPlayer(Vector3.zero);
                    break;
                case "config" when argument.Contains(' '):
                    // Splits at the first space and then at the first dot: "config A.B 5" reads
                    // section A, key B, value 5. dot > 0 rejects a leading dot; an entry that is
                    // not bound gives null.
                    string[] setting = argument.Split(' ', 2);
                    int dot = setting[0].IndexOf('.');
                    BepInEx.Configuration.ConfigEntryBase entry = dot > 0 ? Plugin.Config[setting[0].Substring(0, dot), setting[0].Substring(dot + 1)] : null;
                    if (entry == null || !entry.SetSerializedValue(setting[1].Trim()))
                    {
                        return Usage;
                    }
                    break;
                default:
                    return Usage;
            }
            // Two more frames run after every accepted action before the screen is read, on top of
            // those type, key and pad already ran.
            Frame();
            Frame();
            return Screen();
        }

        public string Screen()
        {
            StringBuilder screen = new StringBuilder();
            // Null when no object is named SearchInput or it has no input field; then the whole
            // search section is reported as not shown.
            TMP_InputField field = Find("SearchInput")?.GetComponent<TMP_InputField>();
            if (field == null || !field.gameObject.activeInHierarchy)
            {
                screen.AppendLine("Search bar: not shown");
            }
            else
            {
                TMP_Text placeholder = (TMP_Text)field.placeholder;
                // The Clear button's colour is the reference: a category button counts as
                // selected, and the oils toggle as on, only when its colour differs from it.
                Color plain = Find("Clear").GetComponent<Image>().color;
                screen.AppendLine("Search: [" + field.text + "]" + (field.isFocused ? " (typing)" : string.Empty)
                    + (placeholder.enabled ? " placeholder \"" + placeholder.text + "\"" : string.Empty));
                // Lists every button under the search field's parent except the oils toggle, each
                // with the text of its first text child.
                screen.AppendLine("Buttons: " + string.Join(" | ", field.transform.parent.GetComponentsInChildren<Button>()
                    .Where(b => b.name != "IncludeAppliedOils")
                    .Select(b => b.name + " \"" + b.GetComponentsInChildren<TMP_Text>()[0].text + "\"" + (b.name.StartsWith("Category_") && !Same(b.GetComponent<Image>().color, plain) ? " (selected)" : string.Empty))));
                screen.AppendLine("Applied oils: " + (Same(Find("IncludeAppliedOils").GetComponent<Image>().color, plain) ? "off" : "on"));
                GameObject tooltip = Find("Tooltip");
                screen.AppendLine("Tooltip: " + (tooltip.activeInHierarchy ? tooltip.GetComponentsInChildren<TMP_Text>()[0].text : "-"));
                GameObject results = Find("Rummage_SearchResults");
                screen.AppendLine("Results: " + (results != null && results.activeInHierarchy ? Find("Summary").GetComponentsInChildren<TMP_Text>()[0].text : "-"));
                GameObject details = Find("Details");
                if (details != null && details.activeInHierarchy)
                {
                    // Rich-text tags are stripped and line breaks joined: "<b>Damage</b>\n+10"
                    // reads "Damage / +10".
                    screen.AppendLine("Breakdown: " + Regex.Replace(details.GetComponentsInChildren<TMP_Text>()[0].text, "<[^>]*>", string.Empty).Replace("\n", " / "));
                }
                screen.AppendLine("Layout: grid top " + Bounds(inventory.PlayerBackpackGrid.gameObject) + ", bar " + Bounds(Find("Rummage_SearchBar"))
                    + (results != null && results.activeInHierarchy ? ", results " + Bounds(results) : string.Empty));
            }
            if (inventory.IsOpened)
            {
                screen.AppendLine("Backpack: " + Items(inventory.PlayerBackpackGrid));
                if (inventory.CurrentServiceStation != null)
                {
                    screen.AppendLine("Stash '" + inventory.CurrentStashIdentifier + "': " + Items(inventory.CurrentServiceStation.Grid));
                }
                // activeSelf, not activeInHierarchy, so a hint reads as shown even while a parent
                // hides it.
                screen.AppendLine("Key hints: keyboard " + (Find("LegendKeyboard").activeSelf ? "shown" : "hidden")
                    + ", gamepad " + (Find("LegendGamepad").activeSelf ? "shown" : "hidden"));
            }
            else
            {
                screen.AppendLine("Inventory: closed");
            }
            // Only active world-space canvases are listed, each by its first text and its
            // position.
            foreach (Canvas label in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(c => c.renderMode == RenderMode.WorldSpace))
            {
                screen.AppendLine("World label \"" + label.GetComponentsInChildren<TMP_Text>()[0].text + "\" at " + label.transform.position);
            }
            // Drops the newline after the last line.
            return screen.ToString().TrimEnd();
        }

        public void Dispose()
        {
            Engine.Reset();
        }

        /// <summary>
        /// After the frame every key and the pad's select button are released, so a press lasts
        /// exactly one frame.
        /// </summary>
        private void Frame()
        {
            Engine.RunFrame();
            foreach (Key key in Enum.GetValues<Key>())
            {
                Keyboard.current[key].Release();
            }
            Gamepad.current.selectButton.Release();
        }

        private void Close()
        {
            // A stash is closed through Exit, which saves its grid and hides the inventory;
            // otherwise an open inventory is just hidden.
            if (inventory.CurrentServiceStation is PlayerStash stash)
            {
                stash.Exit();
            }
            else if (inventory.IsOpened)
            {
                inventory.SetState(UIState.hidden);
            }
        }

        private static ButtonControl KeyControl(string name)
        {
            // "ctrl" in any case means LeftCtrl; other names are matched to the Key enum ignoring
            // case, so "escape" gives Key.Escape and an unknown name gives null.
            string key = name.Trim().ToLowerInvariant() == "ctrl" ? "LeftCtrl" : name.Trim();
            return Enum.TryParse(key, true, out Key parsed) ? Keyboard.current[parsed] : null;
        }

        private static GameObject Find(string name)
        {
            // With FindObjectsSortMode.None the order is unspecified, so when two objects share a
            // name either may be returned.
            return Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Select(t => t.gameObject).FirstOrDefault(o => o.name == name);
        }

        private static bool Same(Color a, Color b)
        {
            // Each channel is compared exactly, with no tolerance, so a colour off by any amount
            // counts as different.
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        // The bottom and top of an object's rect, in the backpack grid's parent.
        private string Bounds(GameObject target)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 1 give the bottom and top. They are turned into the grid parent's local space
            // and printed with at most one decimal, as "y 100..340.5".
            Vector3[] corners = new Vector3[4];
            ((RectTransform)target.transform).GetWorldCorners(corners);
            Transform space = inventory.PlayerBackpackGrid.transform.parent;
            return string.Format(CultureInfo.InvariantCulture, "y {0:0.#}..{1:0.#}", space.InverseTransformPoint(corners[0]).y, space.InverseTransformPoint(corners[1]).y);
        }

        private static string Items(ItemGrid grid)
        {
            return string.Join(", ", grid.Items().Select(item =>
            {
                // Only direct children are checked. A visible match frame wins over dimming: an
                // item with an active frame reads "framed" even when its alpha is below 1.
                Transform frame = item.transform.Cast<Transform>().FirstOrDefault(t => t.name == "RummageMatchFrame");
                CanvasGroup group = item.GetComponent<CanvasGroup>();
                string mark = frame != null && frame.gameObject.activeSelf ? "framed" : group != null && group.alpha < 1f ? "dimmed" : "plain";
                return item.itemDefinition.LocalizedDisplayName + " x" + item.quantity + " (" + mark + ")";
            }));
        }

        private GameObject Storage(string name, Vector3 position, string identifier)
        {
            GameObject storage = new GameObject(name);
            storage.transform.position = position;
            GameObject above = new GameObject("AbovePoint");
            above.transform.SetParent(storage.transform, false);
            above.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            storage.AddComponent<Interactable>().abovePoint = above.transform;
            // The stash sits on a child, so open can match it through the parent's name.
            GameObject stashObject = new GameObject(name == "MainStash" ? "Stash" : "RackStash");
            stashObject.transform.SetParent(storage.transform, false);
            stashObject.AddComponent<PlayerStash>().StashIdentifier = identifier;
            return storage;
        }

        private void Save(string key, params InventoryData[] contents)
        {
            // Replaces any earlier contents saved under the same key.
            SulfurSaveState.active.STASH[key] = new SerializableList<InventoryData> { list = contents.ToList() };
        }

        private InventoryData Data(string item, int quantity, params string[] oils)
        {
            return new InventoryData { id = items[item].id, quantity = quantity, enchantmentIds = oils.Select(o => items[o].id).ToList() };
        }

        private ItemDefinition Item(string name, string displayName, ItemType type, UseType use = UseType.None, int width = 1, int id = 0)
        {
            // Without an explicit id, an item gets the count before it is added plus one:
            // SharpeningOil 1, FireScroll 2, Revolver 3 and so on to RepairKit 9; Wardrobe takes
            // its fixed id, and GoldBar, with ten items defined before it, gets 11.
            ItemDefinition item = new ItemDefinition
            {
                name = name,
                displayName = displayName,
                ItemType = type,
                useType = use,
                id = new ItemId(id != 0 ? id : items.Count + 1),
                inventorySize = new Vector2Int(width, 1)
            };
            items[name] = item;
            // Registered both by id in the asset registry and in the item database's list.
            AssetAccess.Register(item.id, item);
            StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList().Add(item);
            return item;
        }

        private void DefineItems()
        {
            // Attributes are registered under their enum value, which is the key
            // AssetAccess.GetAsset looks up.
            AssetAccess.Register(ItemAttributes.Damage, new ItemAttribute { showInItemDescription = true, itemDescriptionName = "Damage" });
            AssetAccess.Register(ItemAttributes.Spread, new ItemAttribute { simplifiedModAmount = true, simplifiedIncreaseString = "More spread", simplifiedDecreaseString = "Less spread" });
            AssetAccess.Register(EntityAttributes.Bleeding, new EntityAttribute { itemDescriptionName = "Bleeding" });

            EnchantmentDefinition sharpened = new EnchantmentDefinition { name = "Sharpened", id = new EnchantmentId(1), enchantmentName = "Sharpened", CostsDurability = true };
            sharpened.modifiersApplied.Add(new ItemModifierContainer { attribute = ItemAttributes.Damage, value = 10f });
            EnchantmentDefinition burning = new EnchantmentDefinition { name = "BurningEdge", id = new EnchantmentId(2), enchantmentName = "Burning Edge", IsElemental = true };
            AssetAccess.Register(sharpened.id, sharpened);
            AssetAccess.Register(burning.id, burning);

            ItemDefinition oil = Item("SharpeningOil", "Sharpening Oil", ItemType.Consumable, UseType.Consume);
            oil.appliesEnchantment = sharpened.id;
            oil.itemTags = ItemTag.OilSharpness;
            // Each enchantment points back to the item that applies it, and the item points to the
            // enchantment by id.
            sharpened.ItemThatAppliedThis = oil;
            ItemDefinition scroll = Item("FireScroll", "Fire Scroll", ItemType.Consumable, UseType.Consume);
            scroll.appliesEnchantment = burning.id;
            burning.ItemThatAppliedThis = scroll;
            Item("Revolver", "Revolver", ItemType.Weapon, UseType.Equip, 2);
            Item("Shotgun", "Shotgun", ItemType.Weapon, UseType.Equip, 3);
            Item("Scope", "Scope", ItemType.Attachment).modifiersOnAttachToItem.Add(new ItemModifierContainer { attribute = ItemAttributes.Spread, value = -0.2f });
            Item("Bandage", "Bandage", ItemType.Consumable, UseType.Consume).removeStatusOnConsume.Add(EntityAttributes.Bleeding);
            Item("Meat", "Meat", ItemType.Consumable, UseType.Consume).buffsOnConsume.Add(new BuffDefinition { attributeId = EntityAttributes.MaxHealth });
            Item("Coffee", "Coffee", ItemType.Consumable, UseType.Consume).buffsOnConsume.Add(new BuffDefinition { attributeId = EntityAttributes.Movespeed });
            Item("RepairKit", "Repair Kit", ItemType.Consumable, UseType.Consume).valueChangeOnItemConsume.Add(new ItemConsumeContainer { attribute = ItemAttributes.RepairSpecificHealth });
            Item("Wardrobe", "Wardrobe", ItemType.Furniture, id: ItemIds.Item_Wardrobe.value).itemTags = ItemTag.Furniture;
            // Its display name has no entry in Terms; it appears only in the wardrobe's save.
            Item("GoldBar", "金条", ItemType.None);
        }

        // A few of the game's own terms, in English, German and Chinese.
        private static LanguageSourceData Terms()
        {
            // Each row below holds a term followed by its texts in the order of these codes:
            // English, German, Chinese.
            LanguageSourceData source = new LanguageSourceData { LanguageCodes = { "en", "de", "zh-CN" } };
            string[][] terms =
            {
                new[] { "Items/Wardrobe", "Oak wardrobe", "Eichenschrank", "橡木衣柜" },
                new[] { "Items/Bandage", "Bandage", "Verband", "绷带" },
                new[] { "ItemDescriptions/Label_Attachments", "Attachments", "Aufsätze", "配件" },
                new[] { "ItemDescriptions/UseType_Consumable", "Consumables", "Verbrauchsgüter", "消耗品" },
                new[] { "ItemDescriptions/DynamicString_RemovesStatus", "Removes STATUS_X", "Entfernt STATUS_X", "移除STATUS_X" },
                new[] { "ItemDescriptions/DynamicString_HealthConsumable", "Restores <b>VALUE_X</b> health", "Stellt VALUE_X Gesundheit her", "恢复VALUE_X生命" },
                new[] { "ItemDescriptions/Instruction_Repair", "Use on a weapon to repair it", "Auf eine Waffe anwenden, um sie zu reparieren", "对武器使用以修理" },
                new[] { "EntityAttributes/Bleeding_itemDescription", "Bleeding", "Blutung", "流血" },
            };
            // The first value of a row becomes the term and the remaining three its languages.
            source.mTerms.AddRange(terms.Select(t => new TermData { Term = t[0], Languages = t.Skip(1).ToArray() }));
            return source;
        }
    }
}
