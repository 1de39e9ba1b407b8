// Stand-in for the game's core (PerfectRandom.Sulfur.Core): singletons, the player's spawn, asset
// loading and the language switch, the save, the asset registry and the stash stations.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using TMPro;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    public abstract class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }
    }

    public sealed class EnvironmentDefinition : ScriptableObject
    {
        public string id;
    }

    public sealed class PlayerScript : MonoBehaviour
    {
        public Camera playerCamera;
    }

    public sealed class GameManager : StaticInstance<GameManager>
    {
        public delegate void OnPlayerSpawned();

        public OnPlayerSpawned onPlayerSpawned;
        public EnvironmentDefinition currentEnvironment;

        public GameObject PlayerObject { get; private set; }

        public PlayerScript PlayerScript { get; private set; }

        public bool IsPlayerAtChurch { get; set; }

        // A new player object with its eye camera replaces the old one, then listeners are told.
        public void SpawnPlayer(Vector3 position)
        {
            Object.Destroy(PlayerObject);
            PlayerObject = new GameObject("Player");
            PlayerObject.transform.position = position;
            PlayerScript = PlayerObject.AddComponent<PlayerScript>();
            GameObject eyes = new GameObject("PlayerCamera", typeof(Camera));
            eyes.transform.SetParent(PlayerObject.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            PlayerScript.playerCamera = eyes.GetComponent<Camera>();
            onPlayerSpawned?.Invoke();
        }
    }

    public sealed class AsyncAssetLoading : StaticInstance<AsyncAssetLoading>
    {
        public delegate void OnLanguageChange();

        public ItemDatabase itemDatabase = new ItemDatabase();
        public TMP_FontAsset[] fontCache = new TMP_FontAsset[1];

        public event OnLanguageChange onLanguageChange;

        public void SetLanguage(string code)
        {
            LocalizationManager.CurrentLanguageCode = code;
            fontCache[0] = null;
            FontLocalizer.LoadFontCache();
            onLanguageChange?.Invoke();
        }
    }

    // Loads the body font of the current language into the font cache.
    public static class FontLocalizer
    {
        public static void LoadFontCache()
        {
            AsyncAssetLoading loading = AsyncAssetLoading.Instance;
            string code = LocalizationManager.CurrentLanguageCode;
            if (loading != null && code != null)
            {
                loading.fontCache[0] = new TMP_FontAsset
                {
                    name = "Body " + code,
                    faceInfo = new UnityEngine.TextCore.FaceInfo { pointSize = 90f, lineHeight = 108f }
                };
            }
        }
    }

    public sealed class SerializableList<T>
    {
        public List<T> list = new List<T>();
    }

    public sealed class SulfurSaveState
    {
        public static SulfurSaveState active;

        public Dictionary<string, SerializableList<InventoryData>> STASH = new Dictionary<string, SerializableList<InventoryData>>();
    }

    // Every asset the host registered, by id or attribute.
    public static class AssetAccess
    {
        private static readonly Dictionary<object, ScriptableObject> Assets = new Dictionary<object, ScriptableObject>();

        public static void Register(object key, ScriptableObject asset) => Assets[key] = asset;

        public static ItemDefinition GetAsset(ItemId id) => Find<ItemDefinition>(id);

        public static EnchantmentDefinition GetAsset(EnchantmentId id) => Find<EnchantmentDefinition>(id);

        public static Stats.ItemAttribute GetAsset(Stats.ItemAttributes attribute) => Find<Stats.ItemAttribute>(attribute);

        public static Stats.EntityAttribute GetAsset(Stats.EntityAttributes attribute) => Find<Stats.EntityAttribute>(attribute);

        private static T Find<T>(object key) where T : ScriptableObject
        {
            return Assets.TryGetValue(key, out ScriptableObject asset) ? asset as T : null;
        }
    }

    public class ServiceStation : MonoBehaviour
    {
        public ItemGrid Grid { get; protected set; }
    }

    // A stash keeps its contents in the save; its grid holds them only while it is set up.
    public sealed class PlayerStash : ServiceStation
    {
        public string StashIdentifier;

        private static InventoryUI Inventory => StaticInstance<UIManager>.Instance.InventoryUI;

        private string SaveKey => string.IsNullOrEmpty(StashIdentifier) ? "Stash" : "Stash_" + StashIdentifier;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSetup()
        {
            Inventory.Stashes[StashIdentifier ?? string.Empty] = this;
            if (Grid == null)
            {
                GameObject gridObject = new GameObject("StashGrid", typeof(RectTransform));
                gridObject.transform.SetParent(transform, false);
                Grid = gridObject.AddComponent<ItemGrid>();
                Grid.gridSize = new Vector2Int(8, 6);
            }
            Grid.Unload();
            Grid.Build();
            if (SulfurSaveState.active.STASH.TryGetValue(SaveKey, out SerializableList<InventoryData> saved))
            {
                foreach (InventoryData data in saved.list)
                {
                    Grid.Add(data);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enter()
        {
            DoSetup();
            Inventory.CurrentServiceStation = this;
            Inventory.SetState(UIState.shown);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit()
        {
            SerializableList<InventoryData> saved = new SerializableList<InventoryData>();
            saved.list.AddRange(Grid.Items().Select(item => item.ToData()));
            SulfurSaveState.active.STASH[SaveKey] = saved;
            Grid.Unload();
            Inventory.SetState(UIState.hidden);
        }
    }
}
