using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FenneFen.Producers
{
	/// <summary>
	/// A persistent fish trap that turns bait into fish over time.
	///
	/// It holds a <see cref="Container"/> for bait; on a fixed tick it looks up
	/// every Fish item in ObjectDB whose bait list contains a bait held in the
	/// container, keeps only fish listed for the trap's placed biome, and adds a
	/// random one with a rolled quality, consuming one bait.
	///
	/// Small and large traps must sit between 0.5 and 1.5 units below the water
	/// level. Ocean traps must be placed in the Ocean biome over at least 4 units
	/// of water, and can also turn serpent bait into serpent meat.
	///
	/// The "item_crafted" child shows while the trap holds at least one fish
	/// (if the icon is enabled), and the "enabled_bait" child shows while the
	/// trap holds at least one bait its placed biome accepts.
	/// </summary>
	internal sealed class FishTrap : MonoBehaviour {

		private string _name = "$piece_container";

		private Collider[] _colliders = Array.Empty<Collider>();

		// --- Constants ---------------------------------------------------

		internal const string PrefabName = "mm_prirario_fishtrap";
		internal const string LargePrefabName = "mm_prirario_fishtrap_large";
		internal const string OceanPrefabName = "mm_prirario_fishtrap_ocean";
		internal const string SerpentBaitName = "SerpentBait";
		private const string SerpentMeatName = "SerpentMeat";
		private const string EnabledBaitChildName = "enabled_bait";
		private const string ItemCraftedChildName = "item_crafted";
		private const string TokenInvalidWater = "$text_fishtrap_invalid_water";
		private const string TokenInvalidOcean = "$text_fishtrap_invalid_ocean";
		private const string TokenTooClose = "$text_fishtrap_too_close";
		private const string TokenWorking = "$text_fishtrap_working";
		private const string TokenWrongBiome = "$text_fishtrap_wrong_biome";
		private const string TokenNoBait = "$text_fishtrap_no_bait";
		private const string TokenFull = "$text_fishtrap_full";
		private const float MinWaterDepth = 0.5f;
		private const float MaxWaterDepth = 1.5f;
		private const float MinOceanDepth = 4f;
		private const float MinSecPerFish = 0.1f;
		/// <summary>
		/// This marker is written to the start-time key while the trap cannot produce. It is kept
		/// apart from 0, which InitializePersistentTimer reads as "never stamped".
		/// </summary>
		private const long IdleStartTime = -1;
		private static ObjectDB _resolvedDb;

		private enum TrapKind { Small, Large, Ocean }
		private static readonly HashSet<FishTrap> PlacedTraps = new();

		// Per-piece ZDO keys. Cached at class init so the hot paths don't rehash
		// the same literal each tick.
		private static readonly int ZdoPlacedBiomeHash = "mm_fishtrap_biome".GetStableHashCode();
		private static readonly int ZdoStartTimeHash = "mm_fishtrap_starttime".GetStableHashCode();
		private static readonly int ZdoAccTimeHash = "mm_fishtrap_acctime".GetStableHashCode();

		// Biome → set of fish prefab names the trap may catch in that biome.
		private static readonly Dictionary<Heightmap.Biome, HashSet<string>> FishByBiome = new() {
			{ Heightmap.Biome.Meadows,      new HashSet<string>(StringComparer.Ordinal) { "Fish1", "Fish2" } },
			{ Heightmap.Biome.BlackForest,  new HashSet<string>(StringComparer.Ordinal) { "Fish1", "Fish2", "Fish5" } },
			{ Heightmap.Biome.Swamp,        new HashSet<string>(StringComparer.Ordinal) { "Fish2", "Fish6", "Fish4_cave" } },
			{ Heightmap.Biome.Mountain,     new HashSet<string>(StringComparer.Ordinal) { "Fish4_cave" } },
			{ Heightmap.Biome.Plains,       new HashSet<string>(StringComparer.Ordinal) { "Fish7", "Fish8" } },
			{ Heightmap.Biome.Ocean,        new HashSet<string>(StringComparer.Ordinal) { "Fish3", "Fish8", "Fish12" } },
			{ Heightmap.Biome.Mistlands,    new HashSet<string>(StringComparer.Ordinal) { "Fish9", "Fish12" } },
			{ Heightmap.Biome.AshLands,     new HashSet<string>(StringComparer.Ordinal) { "Fish11", "Fish12" } },
			{ Heightmap.Biome.DeepNorth,    new HashSet<string>(StringComparer.Ordinal) { "Fish10", "Fish12" } }
		};
		private static readonly Dictionary<string, List<ItemDrop>> BaitToFish = new(StringComparer.Ordinal);
		private static readonly Dictionary<string, string> DisplayCache = new(StringComparer.Ordinal);

		// --- Per-instance state ------------------------------------------

		private ZNetView _nview;
		private Piece _piece;
		private Container _container;

		// Whether the owner-only production tick is currently scheduled.
		private bool _productionTickRunning;

		// Cached children for per-instance visuals — resolved once in Start.
		private GameObject _enabledBait;
		private GameObject _itemCrafted;

		// Cached inventory subscription for instant visual updates
		private Inventory _subscribedInventory;
		private bool _visualsDirty;

		private TrapKind _kind;

		/// <summary>
		/// The interval is clamped to at least MinSecPerFish (0.1 s), which keeps the division
		/// in UpdateFishTrap from being zero or negative.
		/// </summary>
		private float SecPerFish => Mathf.Max(MinSecPerFish, (_kind switch {
			TrapKind.Large => MainConfig.fishtrapLargeSecPerFish,
			TrapKind.Ocean => MainConfig.fishtrapOceanSecPerFish,
			_ => MainConfig.fishtrapSecPerFish,
		}).Value);

		/// <summary>
		/// At least 1, so a config value of 0 or less still lets a trap hold one fish.
		/// </summary>
		private int MaxFish => Mathf.Max(1, (_kind switch {
			TrapKind.Large => MainConfig.fishtrapLargeMaxFish,
			TrapKind.Ocean => MainConfig.fishtrapOceanMaxFish,
			_ => MainConfig.fishtrapMaxFish,
		}).Value);

		private bool CatchesSerpents => _kind == TrapKind.Ocean && MainConfig.serpentBaitEnabled.Value;

		private bool ShowIcon => (_kind switch {
			TrapKind.Large => MainConfig.fishtrapLargeShowIcon,
			TrapKind.Ocean => MainConfig.fishtrapOceanShowIcon,
			_ => MainConfig.fishtrapShowIcon,
		}).Value;

		private float ChanceToIncreaseQuality => Mathf.Clamp01((_kind switch {
			TrapKind.Large => MainConfig.fishtrapLargeQualityChance,
			TrapKind.Ocean => MainConfig.fishtrapOceanQualityChance,
			_ => MainConfig.fishtrapQualityChance,
		}).Value);

		// --- Patch hooks -------------------------------------------------
		// Only act when the hovered container actually belongs to a FishTrap.

		/// <summary>
		/// Container.<see cref="Container.GetHoverName"/> postfix.
		///
		/// Replaces the container's name with the trap's own name, taken from
		/// its <see cref="Piece.m_name"/>.
		/// </summary>
		internal static void OnContainerHoverName(Container container, ref string result) {
			var trap = container.GetComponentInParent<FishTrap>();
			if (trap != null) {
				result = trap._name;
			}
		}

		/// <summary>
		/// Container.<see cref="Container.GetHoverText"/> postfix.
		///
		/// Replaces the vanilla container text with the trap's hover text: the
		/// name with the current/max fish count, one row per catchable fish with
		/// the baits it accepts, a status line, and the
		/// "[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open" line.
		/// The result is computed live on every refresh.
		/// </summary>
		internal static void OnContainerHoverText(Container container, ref string result) {
			var trap = container.GetComponentInParent<FishTrap>();
			if (trap != null) {
				result = trap.BuildHoverText();
			}
		}

		// Fires whenever ObjectDB rebuilds; drops the bait catalog and the
		// cached hover lines built from it.
		internal static void OnObjectDBAwake() {
			_resolvedDb = null;
			BaitToFish.Clear();
			DisplayCache.Clear();
		}

		// Language changes retain C# statics, so only the localized lines are stale.
		internal static void OnLanguageChanged() => DisplayCache.Clear();

		/// <summary>
		/// WearNTear.<see cref="WearNTear.IsWet"/> postfix.
		///
		/// Fish traps always report as dry to their WearNTear.
		/// </summary>
		internal static void OnWearNTearIsWet(WearNTear wearNTear, ref bool result) {
			// The component lookup only runs when the result is already wet.
			if (result && wearNTear.TryGetComponent(out FishTrap _)) {
				result = false;
			}
		}

		internal static void OnUpdatePlacementGhost(Player player) {
			var ghost = player.m_placementGhost;
			if (ghost == null || !ghost.TryGetComponent(out FishTrap _))
				return;
			var prefabName = Utils.GetPrefabName(ghost);
			// Ocean ghosts are snapped onto the water surface, less their float offset, before
			// validation. The depth is then checked where the piece will actually sit.
			if (prefabName == OceanPrefabName && ghost.activeSelf && ZoneSystem.instance != null) {
				float floatOffset = WaveBobber.GetFloatLineOffset(ghost);
				Vector3 p = ghost.transform.position;
				p.y = ZoneSystem.instance.m_waterLevel - floatOffset;
				ghost.transform.position = p;
			}
			// Marking the ghost invalid here blocks placement visually. OnTryPlacePiece repeats
			// the same checks when the piece is placed.
			if (!IsValidPlacement(prefabName, ghost.transform.position) || OverlapsPlacedTrap(ghost)) {
				player.m_placementStatus = Player.PlacementStatus.Invalid;
				ghost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(true);
			}
		}

		internal static float GetExtraAutoCloseDistance(Container container, Player player) {
			if (container == null || player == null ||
				!container.TryGetComponent(out FishTrap trap) ||
				trap._kind != TrapKind.Ocean) return 0f;
			var playerPosition = player.transform.position;
			float centerDistance = Vector3.Distance(container.transform.position, playerPosition);
			// Extra distance is the gap between the container centre and the nearest collider
			// surface. Large ocean traps then do not auto-close while the player is still next to
			// their edge.
			return Mathf.Max(0f, centerDistance - trap.GetNearestColliderDistance(playerPosition));
		}

		internal static bool OnTryPlacePiece(Player player, Piece piece, ref bool result) {
			if (piece == null || !piece.TryGetComponent(out FishTrap _))
				return true;
			var ghost = player.m_placementGhost;
			// The ghost position is preferred because that is where the piece will be placed. The
			// piece transform is the fallback when there is no ghost.
			var position = ghost != null ? ghost.transform.position : piece.transform.position;
			var prefabName = Utils.GetPrefabName(piece.gameObject);
			bool overlapsTrap = ghost != null && OverlapsPlacedTrap(ghost);
			// Returning true lets the original placement run. Returning false together with result
			// = false cancels it and shows the reason.
			if (IsValidPlacement(prefabName, position) && !overlapsTrap) return true;
			player.Message(MessageHud.MessageType.Center,
				Localization.instance.Localize(overlapsTrap ? TokenTooClose : GetInvalidPlacementToken(prefabName)));
			result = false;
			return false;
		}

		/// <summary>
		/// Rebuilds the bait->fish catalog from every Fish item in the current
		/// ObjectDB, once per ObjectDB instance.
		/// </summary>
		private static void EnsureBaitsResolved() {
			var db = ObjectDB.instance;
			// Resolving happens once per ObjectDB instance. An empty item list is skipped without
			// marking the DB resolved, so a DB that fills up later is still scanned.
			if (db == null || db == _resolvedDb || db.m_items == null || db.m_items.Count == 0) {
				return;
			}
			_resolvedDb = db;
			BaitToFish.Clear();

			foreach (var item in db.GetAllItems(ItemDrop.ItemData.ItemType.Fish, "")) {
				if (!item.TryGetComponent(out Fish fish))
					continue;
				foreach (var setting in fish.m_baits) {
					if (setting.m_bait == null)
						continue;
					string baitName = setting.m_bait.name;
					if (string.IsNullOrEmpty(baitName))
						continue;
					if (!BaitToFish.TryGetValue(baitName, out var list)) {
						list = new List<ItemDrop>();
						BaitToFish[baitName] = list;
					}
					// A fish can name the same bait in several settings. This check keeps each
					// fish once per bait, so duplicates do not skew the random pick.
					if (!list.Contains(item))
						list.Add(item);
				}
			}

		}

		// --- Pickers -----------------------------------------------------

		private static bool IsFishInBiome(ItemDrop fish, Heightmap.Biome biome) {
			return fish != null
				&& FishByBiome.TryGetValue(biome, out var fishNames)
				&& fishNames.Contains(fish.name);
		}

		private static bool BaitWorksInBiome(string baitName, Heightmap.Biome biome) {
			EnsureBaitsResolved();
			return baitName != null
				&& BaitToFish.TryGetValue(baitName, out var list)
				&& list.Exists(f => IsFishInBiome(f, biome));
		}

		private static bool BiomeHasAnyFish(Heightmap.Biome biome) {
			EnsureBaitsResolved();
			foreach (var baitName in BaitToFish.Keys) {
				if (BaitWorksInBiome(baitName, biome))
					return true;
			}
			return false;
		}

		private static ItemDrop.ItemData TakeRandomFish(string baitName, Heightmap.Biome biome, float qualityChance) {
			if (!BaitToFish.TryGetValue(baitName, out var candidates))
				return null;
			var valid = candidates.FindAll(f => IsFishInBiome(f, biome));
			if (valid.Count == 0)
				return null;
			var fishPrefab = valid[Random.Range(0, valid.Count)];
			var fish = fishPrefab.m_itemData.Clone();
			fish.m_dropPrefab = fishPrefab.gameObject;
			fish.m_stack = 1;
			fish.m_quality = RollQuality(fish, qualityChance);
			return fish;
		}

		private static int RollQuality(ItemDrop.ItemData item, float qualityChance) {
			// A max quality of 0 or below is treated as 1, so the loop never runs and quality
			// stays 1.
			int maxQuality = Mathf.Max(1, item.m_shared.m_maxQuality);
			int quality = 1;
			// Each step up needs a fresh roll to pass, and quality stops at the item's max.
			// Example: with a chance of 0.5 and max 3, P(q=2) = 0.25 and P(q=3) = 0.25.
			while (quality < maxQuality && Random.value <= qualityChance)
				quality++;
			return quality;
		}

		/// <summary>
		/// Resolves a bait/fish prefab name to its localized name.
		/// Falls back to the raw prefab name if the prefab is missing or the
		/// localization key is unset.
		/// </summary>
		private static string GetLocalizedItemName(string prefabName) {
			var name = ObjectDB.instance?.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
			return !string.IsNullOrEmpty(name)
				? Localization.instance.Localize(name)
				: prefabName;
		}

		/// <summary>
		/// Builds a per-biome listing of every fish this biome can produce and
		/// the localized baits each fish accepts: "Fish_X: Bait_A, Bait_B\nFish_Y: …".
		/// The output is limited to fish listed for the biome in
		/// <see cref="FishByBiome"/>. Results are cached per biome and per
		/// whether the bait catalog has been resolved.
		/// </summary>
		private static string GetFishBaitLines(Heightmap.Biome biome) {
			EnsureBaitsResolved();
			// The key includes whether a DB has been resolved. Lines cached before the catalog
			// existed are therefore not reused once it does.
			string signature = biome + ":" + (_resolvedDb != null ? "1" : "0");
			if (DisplayCache.TryGetValue(signature, out var cached))
				return cached;

			string result = "-";
			if (FishByBiome.TryGetValue(biome, out var fishNames) && fishNames.Count > 0) {
				var lines = new List<string>();
				foreach (var fishName in fishNames) {
					var compatibleBaits = new List<string>();
					foreach (var b in BaitToFish) {
						if (b.Value.Exists(f => f.name == fishName))
							compatibleBaits.Add(GetLocalizedItemName(b.Key));
					}
					lines.Add($"<color=yellow>{GetLocalizedItemName(fishName)}</color>: {(compatibleBaits.Count > 0 ? string.Join(", ", compatibleBaits) : "-")}");
				}
				result = string.Join("\n", lines);
			}
			DisplayCache[signature] = result;
			return result;
		}

		private static bool IsValidPlacement(string prefabName, Vector3 position) {
			if (prefabName == OceanPrefabName) {
				// Ocean traps also have to be in the Ocean biome. The other kinds can be placed in
				// any biome with the right depth.
				return Heightmap.FindBiome(position) == Heightmap.Biome.Ocean && IsValidOceanPlacement(position);
			}
			return IsValidWaterPlacement(position);
		}

		private static bool OverlapsPlacedTrap(GameObject ghost) {
			if (!TryGetColliderBounds(ghost.GetComponentsInChildren<Collider>(), out Bounds bounds)) return false;
			// The ghost bounds are shrunk by 0.2 on each axis so that traps just touching each
			// other still count as not overlapping.
			bounds.Expand(-0.2f);
			foreach (var trap in PlacedTraps) {
				if (trap != null && TryGetColliderBounds(trap._colliders, out Bounds other) && bounds.Intersects(other))
					return true;
			}
			return false;
		}

		private static bool TryGetColliderBounds(Collider[] colliders, out Bounds bounds) {
			bounds = default;
			bool hasBounds = false;
			foreach (var collider in colliders) {
				// Disabled, inactive and trigger colliders are left out, so only solid geometry is
				// counted for overlap.
				if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger)
					continue;
				if (hasBounds) bounds.Encapsulate(collider.bounds);
				else {
					bounds = collider.bounds;
					hasBounds = true;
				}
			}
			return hasBounds;
		}

		private static string GetInvalidPlacementToken(string prefabName) =>
			prefabName == OceanPrefabName ? TokenInvalidOcean : TokenInvalidWater;

		private static bool IsValidOceanPlacement(Vector3 position) {
			if (ZoneSystem.instance == null) return false;
			float waterLevel = ZoneSystem.instance.m_waterLevel;
			float groundLevel = ZoneSystem.instance.GetGroundHeight(position);
			return (waterLevel - groundLevel) >= MinOceanDepth;
		}

		private float GetNearestColliderDistance(Vector3 point) {
			float result = Vector3.Distance(transform.position, point);
			foreach (var collider in _colliders) {
				if (collider != null && collider.enabled && !collider.isTrigger)
					result = Mathf.Min(result, Vector3.Distance(collider.ClosestPoint(point), point));
			}
			return result;
		}

		/// <summary>True only when the trap sits in a valid water column.</summary>
		private bool IsPlacementValid() {
			Vector3 pos = transform.position;
			// Ocean traps are judged by depth to the ground, and the other kinds by their own
			// height below the water.
			return _kind == TrapKind.Ocean
				? IsValidOceanPlacement(pos)
				: IsValidWaterPlacement(pos);
		}

		private static bool IsValidWaterPlacement(Vector3 position) {
			if (ZoneSystem.instance == null) {
				return false;
			}
			float waterLevel = ZoneSystem.instance.m_waterLevel;
			// Depth is how far the trap's pivot sits below the water level. Example: water at 30
			// and y at 29 gives 1.0, which is valid in [0.5, 1.5].
			float depth = waterLevel - position.y;
			return depth >= MinWaterDepth && depth <= MaxWaterDepth;
		}

		// --- Placed-biome cache ------------------------------------------
		// Snapshot of the biome under the trap when it was placed. Persisted to
		// ZDO so the trap keeps its placement biome.

		private Heightmap.Biome GetPlacedBiome() {
			Heightmap.Biome current = Heightmap.FindBiome(transform.position);
			if (_nview == null || !_nview.IsValid()) {
				return current;
			}
			// When the biome has not been stored yet, the biome currently under the trap is used.
			// Production and visuals then still work before the owner writes the snapshot.
			return (Heightmap.Biome)_nview.GetZDO().GetInt(ZdoPlacedBiomeHash, (int)current);
		}

		// Ocean traps may also take serpent bait, which yields serpent meat
		// instead of a fish.
		private static bool IsSerpentBait(ItemDrop.ItemData item) {
			return item.m_dropPrefab != null
				&& item.m_dropPrefab.name == SerpentBaitName
				&& GetSerpentMeatPrefab() != null;
		}

		private static ItemDrop GetSerpentMeatPrefab()
			=> ObjectDB.instance?.GetItemPrefab(SerpentMeatName)?.GetComponent<ItemDrop>();

		private static bool IsUsableBait(ItemDrop.ItemData item, Heightmap.Biome biome, bool serpents) {
			return item.m_dropPrefab != null &&
				(BaitWorksInBiome(item.m_dropPrefab.name, biome) || serpents && IsSerpentBait(item));
		}

		private static ItemDrop.ItemData FindBait(Inventory inventory, Heightmap.Biome biome, bool serpents) {
			foreach (var item in inventory.GetAllItems()) if (IsUsableBait(item, biome, serpents)) return item;
			return null;
		}

		private static int GetBaitCount(Inventory inventory, Heightmap.Biome biome, bool serpents) {
			long total = 0;
			foreach (var item in inventory.GetAllItems()) {
				if (!IsUsableBait(item, biome, serpents)) continue;
				total += item.m_stack;
				// The sum is kept in a long and capped at int.MaxValue, so stacks that add up past
				// int range do not overflow.
				if (total >= int.MaxValue) return int.MaxValue;
			}
			return (int)total;
		}

		private int GetFishCount() {
			Inventory inventory = _container != null ? _container.GetInventory() : null;
			if (inventory == null) return 0;
			int total = 0;
			foreach (var item in inventory.GetAllItems())
				if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish
					|| CatchesSerpents && item.m_dropPrefab != null
						&& item.m_dropPrefab.name == SerpentMeatName)
					total += item.m_stack;
			return total;
		}

		private static ItemDrop.ItemData MakeSerpentMeat() {
			var prefab = GetSerpentMeatPrefab();
			if (prefab == null) return null;
			var item = prefab.m_itemData.Clone();
			item.m_dropPrefab = prefab.gameObject;
			item.m_stack = 1;
			return item;
		}

		private bool TryProduceOneFish(Inventory inventory) {
			var biome = GetPlacedBiome();
			var bait = FindBait(inventory, biome, CatchesSerpents);
			if (bait == null)
				return false;

			// Serpent bait makes serpent meat only on ocean traps with the option enabled.
			// Everything else rolls a fish from the bait's biome list.
			var fish = CatchesSerpents && IsSerpentBait(bait)
				? MakeSerpentMeat()
				: TakeRandomFish(bait.m_dropPrefab.name, biome, ChanceToIncreaseQuality);
			if (fish == null)
				return false;
			// The bait is removed only after the fish was actually added. A full inventory
			// therefore never uses up bait.
			if (!inventory.AddItem(fish))
				return false;

			inventory.RemoveOneItem(bait);
			return true;
		}

		// --- Awake / Start / OnDestroy -----------------------------------

		private void Awake() {
			// The trap kind comes from the prefab name. Any name that is not large or ocean falls
			// back to Small.
			var prefabName = Utils.GetPrefabName(gameObject);
			_kind = prefabName == LargePrefabName ? TrapKind.Large :
				prefabName == OceanPrefabName ? TrapKind.Ocean : TrapKind.Small;
			_colliders = GetComponentsInChildren<Collider>(true);
			_nview = GetComponent<ZNetView>();
			_piece = GetComponent<Piece>();
			_container = GetComponent<Container>();
			if (_container == null) {
				_container = GetComponentInChildren<Container>(true);
			}
			if (_piece != null && !string.IsNullOrEmpty(_piece.m_name)) {
				_name = _piece.m_name;
			}
			// Only traps with a valid network view join the overlap set, so placement ghosts do
			// not block other placements.
			if (_nview != null && _nview.IsValid()) PlacedTraps.Add(this);

			if (_nview != null && _nview.IsValid() && _container != null && _container.GetInventory() != null) {
				InitializePlacedBiome();
				InitializePersistentTimer();
				// Poll ownership; the production tick must also stop when
				// ownership moves to another client.
				InvokeRepeating(nameof(UpdateOwnershipTick), 1f, 1f);
			}
		}

		private void Start() {
			// Children may be missing, which is why all callers below null-check.
			_enabledBait = ProducerVisuals.FindChildRecursive(transform, EnabledBaitChildName);
			_itemCrafted = ProducerVisuals.FindChildRecursive(transform, ItemCraftedChildName);
			// The inventory instance that was subscribed is kept so that OnDestroy unsubscribes
			// from that same instance.
			_subscribedInventory = _container != null ? _container.GetInventory() : null;
			if (_subscribedInventory != null) {
				_subscribedInventory.m_onChanged += MarkVisualsDirty;
			}
			UpdateEnabledBaitVisual();
		}

		private void MarkVisualsDirty() => _visualsDirty = true;

		// Deferred to LateUpdate so the bait catalogue isn't scanned inside
		// each inventory change callback.
		private void LateUpdate() {
			if (!_visualsDirty) return;
			_visualsDirty = false;
			UpdateEnabledBaitVisual();
		}

		private void OnDestroy() {
			PlacedTraps.Remove(this);
			if (_subscribedInventory != null) {
				_subscribedInventory.m_onChanged -= MarkVisualsDirty;
				_subscribedInventory = null;
			}
		}

		// Re-evaluates the fish-icon floater on every loaded trap.
		internal static void RefreshAllItemCrafted() {
			foreach (var trap in FindObjectsByType<FishTrap>(FindObjectsSortMode.None)) {
				trap.UpdateItemCraftedVisual();
			}
		}

		// Shows the fish-icon floater when the icon is enabled and at least one
		// fish is in the container.
		private void UpdateItemCraftedVisual() {
			if (_itemCrafted == null) return;
			bool shouldShow = ShowIcon && GetFishCount() > 0;
			if (_itemCrafted.activeSelf != shouldShow) _itemCrafted.SetActive(shouldShow);
		}

		private void UpdateEnabledBaitVisual() {
			UpdateItemCraftedVisual();
			if (_enabledBait == null) return;
			Inventory inventory = _container != null ? _container.GetInventory() : null;
			bool hasUsableBait = inventory != null
				&& FindBait(inventory, GetPlacedBiome(), CatchesSerpents) != null;
			if (_enabledBait.activeSelf != hasUsableBait) _enabledBait.SetActive(hasUsableBait);
		}

		/// <summary>
		/// First-run only: snapshot whatever biome is currently under the piece
		/// and persist it in the owner ZDO. Subsequent runs read the cached value
		/// via <see cref="GetPlacedBiome"/>.
		/// </summary>
		private void InitializePlacedBiome() {
			// Biome value 0 is read as "not yet stored". Only the owner writes it, so the first
			// owner's snapshot becomes permanent for this piece.
			if (_nview.IsOwner() && _nview.GetZDO().GetInt(ZdoPlacedBiomeHash, 0) == 0) {
				_nview.GetZDO().Set(ZdoPlacedBiomeHash, (int)Heightmap.FindBiome(transform.position));
			}
		}

		/// <summary>
		/// Starts, or stops, local production according to the current ZNetView
		/// owner. Production is repeated by Unity, but owner state lives in
		/// ZNetView and is not callback-driven.
		/// </summary>
		private void UpdateOwnershipTick() {
			bool owner = _nview != null && _nview.IsValid() && _nview.IsOwner();
			if (owner && !_productionTickRunning) {
				InvokeRepeating(nameof(UpdateFishTrap), 1f, 1f);
				_productionTickRunning = true;
			} else if (!owner && _productionTickRunning) {
				CancelInvoke(nameof(UpdateFishTrap));
				_productionTickRunning = false;
			}
		}

		private void UpdateFishTrap() {
			if (!_nview.IsValid() || !_nview.IsOwner()) return;
			var inventory = _container.GetInventory();
			if (inventory == null) return;
			// Any blocking condition (bad water, full, no bait, no ObjectDB) sends the clock to
			// idle, so waiting time is never banked as production.
			if (!CanProduceOneFishNow(inventory)) {
				ResetProductionClock();
				return;
			}

			StartClockIfIdle();
			// On the first tick after idle, StartClockIfIdle has just stamped the start, so
			// elapsed is about 0 and only the banked accumulator counts.
			float acc = GetAccumulator() + (float)GetElapsedSinceStart();
			// Elapsed time is measured from the persisted start tick plus the banked remainder.
			// The float division is checked before flooring so that a huge accumulated time
			// saturates at int.MaxValue. Example: with 10 s per fish and acc = 35 s, intervals =
			// 3.
			int intervals = acc / SecPerFish >= int.MaxValue ? int.MaxValue : Mathf.FloorToInt(acc / SecPerFish);
			int availableBait = GetBaitCount(inventory, GetPlacedBiome(), CatchesSerpents);
			int capacity = Mathf.Max(0, MaxFish - GetFishCount());
			// Output is limited by elapsed intervals, by bait that works in the placed biome, and
			// by free room under MaxFish. Example: 3 intervals, 5 bait and 2 free slots gives 2
			// fish.
			int toProduce = Mathf.Min(intervals, Mathf.Min(availableBait, capacity));
			if (toProduce <= 0) return;

			int made = 0;
			// Conditions are checked again before each fish, because adding one can fill the last
			// empty slot or use up the last bait before the count is reached.
			for (int i = 0; i < toProduce && CanProduceOneFishNow(inventory); i++) {
				if (!TryProduceOneFish(inventory)) break;
				made++;
			}
			if (made <= 0) {
				ResetProductionClock();
				return;
			}

			// Only the intervals actually turned into fish are subtracted, so any overshoot
			// carries into the next cycle. Example: acc = 35 s, 2 made at 10 s each, leaves 15 s.
			acc = Mathf.Max(0f, acc - made * SecPerFish);
			// If this batch used the last bait or filled the trap, the clock goes back to idle.
			// Otherwise the remainder would keep growing with no work being done.
			if (!CanProduceOneFishNow(inventory)) {
				ResetProductionClock();
				return;
			}
			RestartClock(acc);
		}

		private bool CanProduceOneFishNow(Inventory inventory) {
			return ObjectDB.instance != null &&
				IsPlacementValid() &&
				!IsFullForProduction(inventory) &&
				FindBait(inventory, GetPlacedBiome(), CatchesSerpents) != null;
		}

		/// <summary>
		/// A missing empty slot also counts as full, even when the fish count is under MaxFish.
		/// </summary>
		private bool IsFullForProduction(Inventory inventory) {
			return GetFishCount() >= MaxFish || !inventory.HaveEmptySlot();
		}

		private string BuildHoverText() {
			var biome = GetPlacedBiome();
			string baitLines = GetFishBaitLines(biome);
			if (CatchesSerpents && GetSerpentMeatPrefab() != null) {
				baitLines += $"\n<color=yellow>{GetLocalizedItemName(SerpentMeatName)}</color>: " +
					$"{GetLocalizedItemName(SerpentBaitName)}";
			}
			string displayName = Localization.instance.Localize(_name);

			// Without access the status and open lines are left out, and only the catch list and a
			// no-access note are shown.
			if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) {
				return Localization.instance.Localize(
					$"{displayName}\n{baitLines}\n$piece_noaccess");
			}

			// Build the [E]-Open line directly: vanilla Container.GetHoverText on a
			// locked or in-use container surfaces "Locked" / "In use" here too, which
			// would be misleading on a fish trap. Those rows are subsumed by the
			// live status line.
			string openLine = Localization.instance.Localize(
				"[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

			var inventory = _container != null ? _container.GetInventory() : null;

			// Single status line. Order: no water → no biome match → full/no bait
			// → working.
			string statusToken;
			string statusColor = "red";
			// Status checks run in priority order, so only the first blocking cause is shown.
			if (!IsPlacementValid()) {
				statusToken = _kind == TrapKind.Ocean ? TokenInvalidOcean : TokenInvalidWater;
			} else if (!BiomeHasAnyFish(biome)) {
				statusToken = TokenWrongBiome;
			} else if (inventory != null && IsFullForProduction(inventory)) {
				statusToken = TokenFull;
			} else if (inventory == null || FindBait(inventory, biome, CatchesSerpents) == null) {
				statusToken = TokenNoBait;
			} else {
				statusToken = TokenWorking;
				statusColor = "orange";
			}
			string statusLine = Localization.instance.Localize(statusToken);
			if (statusToken == TokenWorking) statusLine += " " + FormatCountdown(GetSecondsUntilNextFish());

			return $"{displayName} - ({GetFishCount()}/{MaxFish})\n{baitLines}\n" +
				$"<color={statusColor}>{statusLine}</color>\n{openLine}";
		}

		private float GetSecondsUntilNextFish() {
			if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return SecPerFish;
			var currentTime = ZNet.instance.GetTime();
			long start = _nview.GetZDO().GetLong(ZdoStartTimeHash, currentTime.Ticks);
			// The stored tick is range-checked before a DateTime is built. The -1 idle marker is
			// below DateTime.MinValue.Ticks, so it counts as 0 elapsed and the countdown shows the
			// full interval.
			double elapsed = start >= DateTime.MinValue.Ticks && start <= DateTime.MaxValue.Ticks
				? Math.Max(0, (currentTime - new DateTime(start)).TotalSeconds) : 0;
			double completed = GetAccumulator() + elapsed;
			// The countdown reaches 0 and does not go negative while the next tick is pending.
			return Mathf.Max(0f, SecPerFish - (float)completed);
		}

		private static string FormatCountdown(float seconds) {
			// Seconds are rounded up, so 0.2 s shows as (00:01). Times over an hour use an h:mm:ss
			// layout.
			var span = TimeSpan.FromSeconds(Mathf.CeilToInt(seconds));
			return span.TotalHours >= 1
				? $"({(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00})"
				: $"({span.Minutes:00}:{span.Seconds:00})";
		}

		/// <summary>
		/// Owner-only: stamps the production start tick on first run and resets
		/// an invalid persisted accumulator, so banked production time survives
		/// a restart.
		/// </summary>
		private void InitializePersistentTimer() {
			if (!_nview.IsOwner()) return;
			var zdo = _nview.GetZDO();
			// First-time creations stamp the current tick; subsequent runs leave
			// the prior values alone.
			if (ZNet.instance != null && zdo.GetLong(ZdoStartTimeHash, 0L) == 0L) {
				zdo.Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
			}
			float prevAcc = zdo.GetFloat(ZdoAccTimeHash, 0f);
			if (float.IsNaN(prevAcc) || float.IsInfinity(prevAcc) || prevAcc < 0f) {
				zdo.Set(ZdoAccTimeHash, 0f);
			}
		}

		/// <summary>
		/// Seconds elapsed since the persisted start tick.
		/// </summary>
		private double GetElapsedSinceStart() {
			if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return 0;
			var currentTime = ZNet.instance.GetTime();
			long start = _nview.GetZDO().GetLong(ZdoStartTimeHash, currentTime.Ticks);
			// A start tick outside the DateTime range, including the -1 idle marker, is treated as
			// "now", so elapsed is 0 and no exception is thrown.
			DateTime startTime = start >= DateTime.MinValue.Ticks && start <= DateTime.MaxValue.Ticks
				? new DateTime(start) : currentTime;
			return Math.Max(0, (currentTime - startTime).TotalSeconds);
		}

		/// <summary>
		/// Begin production at the canonical idle marker. Only the owning client
		/// calls this, so callback races cannot fork one container's clock.
		/// </summary>
		private void StartClockIfIdle() {
			// Only a start tick equal to the idle marker is replaced. A running clock keeps its
			// original start, so repeated ticks do not reset progress.
			if (_nview != null && _nview.IsValid() && _nview.IsOwner() && ZNet.instance != null &&
				_nview.GetZDO().GetLong(ZdoStartTimeHash, 0L) == IdleStartTime) {
				_nview.GetZDO().Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
			}
		}

		/// <summary>
		/// Restart at the current tick with the supplied remainder. Bulk
		/// production subtracts one interval per item created, preserving any
		/// overshoot.
		/// </summary>
		private void RestartClock(float acc) {
			if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null) return;
			SetAccumulator(acc);
			_nview.GetZDO().Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
		}

		private float GetAccumulator() {
			if (_nview == null || !_nview.IsValid()) return 0f;
			float acc = _nview.GetZDO().GetFloat(ZdoAccTimeHash, 0f);
			return float.IsNaN(acc) || float.IsInfinity(acc) || acc < 0f ? 0f : acc;
		}

		private void SetAccumulator(float value) {
			if (_nview != null && _nview.IsValid() && _nview.IsOwner()) {
				_nview.GetZDO().Set(ZdoAccTimeHash,
					float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value);
			}
		}

		/// <summary>
		/// Return to the canonical idle state whenever the trap cannot make
		/// progress, so a missing condition cannot accumulate production time.
		/// </summary>
		private void ResetProductionClock() {
			if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
			SetAccumulator(0f);
			_nview.GetZDO().Set(ZdoStartTimeHash, IdleStartTime);
		}
	}
}
