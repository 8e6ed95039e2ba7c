/*
 * Adds three craftable spirit staffs to Valheim through BepInEx, Jotunn and Harmony. Each staff is
 * cloned from the vanilla Spirit Caller, and its projectile summons one recoloured spirit clone; a
 * Nature Magic skill is added alongside. Awake loads skulls and icons, applies every Harmony patch
 * in the assembly, binds config, and leaves staff and spirit creation to Jotunn's vanilla-prefabs
 * event. The patches set cast costs from Nature Magic, force single spawns, cap and dismiss
 * summons, scale spirit stats once per ZDO and carry owned summons through teleports. Update pulls
 * distant followers back every 2 s.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using static Skills;
using Object = UnityEngine.Object;

namespace CyvaVia
{
    /// <summary>
    /// BepInDependency on Jotunn's GUID makes BepInEx load Jotunn before this plugin, so the Jotunn
    /// managers used from Awake onward are already in place.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        #region Plugin Metadata
        /// <summary>
        /// Also used as the Harmony ID in Awake, which lets UnpatchSelf in OnDestroy remove exactly
        /// the patches this plugin applied.
        /// </summary>
        public const string PluginGuid = "com.cyvavia.valheim";
        public const string PluginName = "Velsatix's Companions";
        public const string PluginVersion = "0.6.2";
        #endregion

        #region Constants

        /// <summary>
        /// Names given to the cloned prefabs. The spirit names double as identity checks:
        /// IsBoarSpirit, IsWolfSpirit and IsGreatBear compare instance names, minus the "(Clone)"
        /// suffix, against them, and the recovery and portal scans look ZDOs up by these names.
        /// Renaming a constant therefore changes which creatures caps, dismissal, stat scaling,
        /// damage scaling and recovery act on.
        /// </summary>
        private const string BoarStaffPrefabName = "JC_StaffSpiritBoar";
        private const string BoarSpiritPrefabName = "JC_SpiritBoar";
        private const string BoarProjectilePrefabName = "JC_SpiritBoar_Projectile";

        private const string WolfStaffPrefabName = "JC_StaffSpiritWolf";
        private const string WolfSpiritPrefabName = "JC_SpiritWolf";
        private const string WolfProjectilePrefabName = "JC_SpiritWolf_Projectile";

        private const string BearStaffPrefabName = "JC_StaffSpiritBear";
        private const string BearSpiritPrefabName = "JC_SpiritBear";
        private const string BearProjectilePrefabName = "JC_SpiritBear_Projectile";
        /// <summary>
        /// Names for the three recoloured copies of the vanilla summon-circle effect that
        /// InstallStaffCastingEffect registers with CreateClonedPrefab, one per staff, so they must
        /// differ from each other.
        /// </summary>
        private const string BoarCastingEffectPrefabName = "JC_fx_summon_skeleton_Boar";
        private const string WolfCastingEffectPrefabName = "JC_fx_summon_skeleton_Wolf";
        private const string BearCastingEffectPrefabName = "JC_fx_summon_skeleton_Bear";
        private const string VanillaCastingEffectPrefabName = "fx_summon_skeleton";
        private const string VanillaBearSpiritPrefabName = "Bjorn_spiritcaller"; // Internal basis only; never registered as a public item/summon.
        /// <summary>
        /// Source prefab for all three CustomItem staffs; each clone then has its projectile, skull
        /// visual, start effect and icon replaced.
        /// </summary>
        private const string VanillaStaffPrefabName = "StaffSpiritCaller";
        private const string VanillaBoarSpiritPrefabName = "Boar_spiritcaller";
        private const string VanillaWolfSpiritPrefabName = "Wolf_spiritcaller";
        /// <summary>
        /// No staff is built from the Moose spirit; it appears only in the follower recovery,
        /// portal travel and collision lists.
        /// </summary>
        private const string VanillaMooseSpiritPrefabName = "Moose_spiritcaller";
        /// <summary>
        /// Resolved against the folder holding the plugin DLL by LoadStaffIcons, giving &lt;plugin
        /// folder&gt;/Assets/Icons.
        /// </summary>
        private static readonly string StaffIconDirectoryName = Path.Combine("Assets", "Icons");
        private const string NatureMagicIdentifier = "com.cyvavia.naturemagic";
        /// <summary>
        /// Holds the texture behind natureMagicIcon; LoadNatureMagicIcon destroys it and resets it
        /// to null when decoding fails.
        /// </summary>
        private static Texture2D natureMagicTexture;
        private static Sprite natureMagicIcon;
        /// <summary>
        /// Filled by LoadStaffIcons during Awake and read later by the Register methods through
        /// ApplyStaffIcon; a null sprite makes that staff's registration stop before
        /// ItemManager.AddItem.
        /// </summary>
        private static Sprite spiritBoarStaffIcon;
        private static Sprite spiritWolfStaffIcon;
        private static Sprite spiritBearStaffIcon;
        /// <summary>
        /// Assigned first in Awake; the static patch classes log through it, a few with ?. so a
        /// call made while it is still null does nothing instead of throwing.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Stamina cost applied to the cloned Spirit of the Boar attack data.
        /// </summary>
        private static ConfigEntry<float> boarStaminaCost;
        /// <summary>
        /// Read twice: once by ConfigureWolfStaffProjectile, which writes it into the cloned
        /// attack's m_attackStamina, and again on every Wolf cast by CompanionNatureMagicCostPatch,
        /// which recomputes the cost from it.
        /// </summary>
        private static ConfigEntry<float> wolfStaminaCost;
        /// <summary>
        /// Only gates the per-hit log in GreatBearOutgoingDamagePatch; the damage multiplier there
        /// is applied whatever this holds.
        /// </summary>
        private static ConfigEntry<bool> bearDamageDiagnostics;
        /// <summary>
        /// Bound in Awake after PatchAll, so these can still be null when a patch first runs; the
        /// Is...Passable properties further down supply a fallback for that case.
        /// </summary>
        private static ConfigEntry<bool> cyvaViaSpiritsPassable;
        private static ConfigEntry<bool> vanillaSkelletsPassable;
        private static ConfigEntry<bool> spiritCallerCompanionsPassable;
        /// <summary>
        /// Kept so OnDestroy can call UnpatchSelf; reset to null there.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// AssetBundle holding the custom staff skulls, loaded from the file
        /// beside the plugin DLL.
        /// </summary>
        private AssetBundle companionAssetBundle;
        /// <summary>
        /// Set one by one by LoadCompanionAssetBundle, which stops at the first skull it cannot
        /// find, so a missing Boar skull leaves the Wolf and Bear fields null as well.
        /// ReplaceStaffSkullVisual rejects a null model, and that stops the matching staff's
        /// registration.
        /// </summary>
        private GameObject spiritBoarSkullModel;
        private GameObject spiritWolfSkullModel;
        private GameObject spiritBearSkullModel;
        /// <summary>
        /// File name only, without extension; combined with the folder that holds the plugin DLL.
        /// </summary>
        private const string CompanionAssetBundleFileName = "cyvavia";
        private const string SpiritBoarSkullAssetName = "SpiritBoarSkull";
        private const string SpiritWolfSkullAssetName = "SpiritWolfSkull";
        private const string SpiritBearSkullAssetName = "SpiritBearSkull";

        #endregion

        #region Nature Magic Skill
        /// <summary>
        /// Holds the value returned by Jotunn's AddSkill. Patches compare it with SkillType.None
        /// and skip their Nature Magic work when the two are equal.
        /// </summary>
        public static Skills.SkillType NatureMagicSkillType { get; private set; }
        #endregion

        #region Lifecycle
        /// <summary>
        /// Order matters here: icons and skull models are loaded before the Register handlers that
        /// use them are attached, and the skill is registered before those handlers copy
        /// NatureMagicSkillType into each spirit's Tameable. Patches are applied before the config
        /// is bound, which is why patch code null-checks the config entries.
        /// </summary>
        private void Awake()
		{
			Log = Logger;
			LoadCompanionAssetBundle();
			LoadStaffIcons();
			harmony = new Harmony(PluginGuid);
			// Scans this assembly for [HarmonyPatch] classes, including the private nested ones in
			// this class, and applies all of them in one call.
			harmony.PatchAll(typeof(Plugin).Assembly);
			Log.LogInfo("Installed companion summon, Nature Magic cost, capacity, and dismissal patches.");
            // Config.Bind creates the entry with this default on first run and returns the stored
            // value on later runs; that stored value is what ConfigureBoarStaffProjectile and the
            // cost patch read.
            boarStaminaCost = Config.Bind<float>(
                "Spirit of the Boar",
                "Stamina Cost",
                20f,
                "Base stamina cost before Nature Magic reduces it.");
            wolfStaminaCost = Config.Bind<float>(
                "Spirit of the Wolf",
                "Stamina Cost",
                20f,
                "Base stamina cost before Nature Magic reduces it.");
            bearDamageDiagnostics = Config.Bind<bool>(
                "Spirit of the Great Bear",
                "Log Outgoing Attack Damage",
                true,
                "Logs each hit dealt by the summoned Spirit Bear after Nature Magic scaling, including its damage-type breakdown. This setting controls logging only.");
            cyvaViaSpiritsPassable = Config.Bind<bool>(
                "Collision",
                "Jords Companion Spirits passable",
                true,
                "Allows Velsatix's Boar, Wolf, and Great Bear spirits to pass through players. Does not disable collision with terrain, structures, or enemies.");
            vanillaSkelletsPassable = Config.Bind<bool>(
                "Collision",
                "Vanilla skellets passable",
                false,
                "Allows vanilla skeleton creatures to pass through players when enabled. Default is normal player collision.");
            spiritCallerCompanionsPassable = Config.Bind<bool>(
                "Collision",
                "Spirit Caller companions passable",
                false,
                "Allows the original vanilla SpiritCaller Boar, Wolf, and Bear summons to pass through players when enabled. Default is normal player collision.");

			// Translations are added before any item exists; the $-prefixed tokens used in item
			// configs and in Character.m_name resolve through them.
			AddLocalizations();
            RegisterNatureMagicSkill();

            // Jotunn raises this event once vanilla prefabs can be cloned. Each handler
            // unsubscribes itself on entry, so a later raise of the event does not register a
            // second copy.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterSpiritOfTheBoar;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterSpiritOfTheWolf;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterSpiritOfTheGreatBear;
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

		private void OnDestroy()
		{
			if (companionAssetBundle != null)
			{
				// Unload(false) frees the bundle but leaves assets already loaded from it in
				// place, so the skull copies instantiated under the staffs keep working.
				companionAssetBundle.Unload(false);
				companionAssetBundle = null;
				spiritBoarSkullModel = null;
                spiritWolfSkullModel = null;
                spiritBearSkullModel = null;
			}

			if (harmony != null)
			{
				harmony.UnpatchSelf();
				harmony = null;
			}

            // Removing a delegate that is not subscribed is a no-op in C#, so this is harmless
            // after the handlers have already removed themselves.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSpiritOfTheBoar;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSpiritOfTheWolf;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSpiritOfTheGreatBear;
		}

        /// <summary>
        /// Loads the Boar, Wolf and Great Bear custom skull prefabs from:
        /// BepInEx/plugins/CyvaVia/cyvavia
        /// </summary>
        private void LoadCompanionAssetBundle()
        {
            // Info.Location is the path of the plugin DLL; the bundle is expected in the same
            // folder.
            string pluginDirectory = Path.GetDirectoryName(Info.Location);

            if (string.IsNullOrEmpty(pluginDirectory))
            {
                Log.LogError("Could not determine the Velsatix's Companions plugin directory.");
                return;
            }

            string assetBundlePath = Path.Combine(pluginDirectory, CompanionAssetBundleFileName);

            // A missing file only logs a warning here, but the skull fields stay null, so every
            // staff registration later stops at ReplaceStaffSkullVisual.
            if (!File.Exists(assetBundlePath))
            {
                Log.LogWarning($"AssetBundle not found: {assetBundlePath}. Copy the built '{CompanionAssetBundleFileName}' file beside CyvaVia.dll.");
                return;
            }

            try
            {
                // LoadFromFile can return null without throwing, hence this explicit check in
                // addition to the catch.
                companionAssetBundle = AssetBundle.LoadFromFile(assetBundlePath);

                if (companionAssetBundle == null)
                {
                    Log.LogError($"Unity failed to load the AssetBundle: {assetBundlePath}");
                    return;
                }

                Log.LogInfo($"Loaded Velsatix's Companions AssetBundle: {assetBundlePath}");

                // Assets are looked up by name inside the bundle. Each lookup returns early on a
                // miss, so the skulls after a missing one are never tried.
                spiritBoarSkullModel = companionAssetBundle.LoadAsset<GameObject>(SpiritBoarSkullAssetName);

                if (spiritBoarSkullModel == null)
                {
                    Log.LogError("AssetBundle loaded, but prefab 'SpiritBoarSkull' was not found. Confirm SpiritBoarSkull is assigned to the cyvavia bundle and rebuild it.");
                    return;
                }

                Log.LogInfo($"Loaded custom skull prefab: {spiritBoarSkullModel.name}");

                // Wolf shares this bundle instance.
                spiritWolfSkullModel = companionAssetBundle.LoadAsset<GameObject>(SpiritWolfSkullAssetName);

                if (spiritWolfSkullModel == null)
                {
                    Log.LogError("AssetBundle loaded, but prefab 'SpiritWolfSkull' was not found. Confirm SpiritWolfSkull is assigned to the cyvavia bundle and rebuild it.");
                    return;
                }

                Log.LogInfo($"Loaded custom skull prefab: {spiritWolfSkullModel.name}");

                // Great Bear shares this bundle instance.
                spiritBearSkullModel = companionAssetBundle.LoadAsset<GameObject>(SpiritBearSkullAssetName);

                if (spiritBearSkullModel == null)
                {
                    Log.LogError("AssetBundle loaded, but prefab 'SpiritBearSkull' was not found. Confirm SpiritBearSkull is assigned to the cyvavia bundle and rebuild it.");
                    return;
                }

                Log.LogInfo($"Loaded custom skull prefab: {spiritBearSkullModel.name}");
            }
            catch (Exception exception)
            {
                Log.LogError($"Failed to load Velsatix's Companions AssetBundle: {exception}");

                // On an exception the bundle is unloaded and the field cleared, so OnDestroy does
                // not unload it a second time.
                if (companionAssetBundle != null)
                {
                    companionAssetBundle.Unload(false);
                    companionAssetBundle = null;
                }
            }
        }

        /// <summary>
        /// Loads the inventory PNGs stored beside CyvaVia.dll as:
        ///
        /// Assets/Icons/SpiritBoarSkull.png
        /// Assets/Icons/SpiritWolfSkull.png
        /// Assets/Icons/SpiritBearSkull.png
        ///
        /// The images are used as they are, without resizing.
        /// </summary>
        private void LoadStaffIcons()
        {
            // Each icon loads independently, so one bad file costs only that staff its icon; that
            // staff then fails ApplyStaffIcon and is never registered.
            string pluginDirectory = Path.GetDirectoryName(Info.Location);

            if (string.IsNullOrEmpty(pluginDirectory))
            {
                Log.LogError("Could not determine the plugin directory; custom staff icons cannot be loaded.");
                return;
            }

            string iconDirectory = Path.Combine(pluginDirectory, StaffIconDirectoryName);
            spiritBoarStaffIcon = LoadStaffIcon(iconDirectory, "SpiritBoarSkull.png", "Spirit of the Boar");
            spiritWolfStaffIcon = LoadStaffIcon(iconDirectory, "SpiritWolfSkull.png", "Spirit of the Wolf");
            spiritBearStaffIcon = LoadStaffIcon(iconDirectory, "SpiritBearSkull.png", "Spirit of the Great Bear");
        }

        /// <summary>
        /// Returns a sprite covering the whole image, or null on a missing file, a decode failure
        /// or an exception. The texture is destroyed on every failure path, so no orphan texture is
        /// left behind.
        /// </summary>
        private Sprite LoadStaffIcon(string iconDirectory, string fileName, string displayName)
        {
            string iconPath = Path.Combine(iconDirectory, fileName);

            if (!File.Exists(iconPath))
            {
                Log.LogError($"Missing {displayName} inventory icon: {iconPath}");
                return null;
            }

            // The 2x2 size is a placeholder. LoadImage replaces it with the decoded image's
            // dimensions, so a 128x128 PNG yields a 128x128 texture and a 128x128 sprite rect.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

            try
            {
                byte[] bytes = File.ReadAllBytes(iconPath);

                // The third argument, false, keeps the texture readable after upload.
                if (!ImageConversion.LoadImage(texture, bytes, false))
                {
                    Log.LogError($"Unity could not decode {displayName} inventory icon: {iconPath}");
                    Destroy(texture);
                    return null;
                }

                texture.name = fileName;
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;

                // Pivot at the centre, 100 pixels per unit, and a rect spanning the whole texture.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);

                if (sprite == null)
                {
                    Log.LogError($"Unity could not create the {displayName} inventory sprite.");
                    Destroy(texture);
                    return null;
                }

                // The sprite takes the file name without its extension, for example
                // SpiritBoarSkull.
                sprite.name = Path.GetFileNameWithoutExtension(fileName);
                Log.LogInfo($"Loaded {displayName} inventory icon: {texture.width}x{texture.height} from {iconPath}");
                return sprite;
            }
            catch (Exception exception)
            {
                Log.LogError($"Failed loading {displayName} inventory icon: {exception}");
                Destroy(texture);
                return null;
            }
        }

        /// <summary>
        /// Replaces the whole m_icons array with a one-element array, so any icon variants copied
        /// from the vanilla staff are dropped. A false return tells the Register method to stop
        /// before ItemManager.AddItem.
        /// </summary>
        private static bool ApplyStaffIcon(ItemDrop itemDrop, Sprite icon, string displayName)
        {
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                Log.LogError($"Cannot assign {displayName} icon: staff ItemDrop/shared data is missing.");
                return false;
            }

            if (icon == null)
            {
                Log.LogError($"Cannot assign {displayName} icon: sprite failed to load.");
                return false;
            }

            itemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            Log.LogInfo($"Assigned custom inventory icon to {displayName}.");
            return true;
        }

        /// <summary>
        /// Runs the recovery pass and the portal timeout check at most once per
        /// CompanionRecoveryInterval (2 s) of game time. Because the timeout is only checked here,
        /// a portal journey can outlive its 60 s deadline by up to about one interval.
        /// </summary>
        private void Update()
        {
            if (Time.time < nextCompanionRecoveryTime)
                return;

            // The next run is scheduled before the work, so a pass that throws still waits the
            // full interval before it is tried again.
            nextCompanionRecoveryTime = Time.time + CompanionRecoveryInterval;

            // One-time log the first time a local player exists; the flag is never reset while the
            // plugin lives.
            if (!companionRecoveryManagerStarted && Player.m_localPlayer != null)
            {
                companionRecoveryManagerStarted = true;
                Log.LogInfo($"Player-driven companion recovery manager started for local player '" +
                    $"{Player.m_localPlayer.GetPlayerName()}'. Check interval={CompanionRecoveryInterval}s; distance threshold={CompanionRecoveryDistance}m.");
            }

            RecoverLocalPlayerCompanions();

            // PortalTravel.CheckTimeout clears the travel markers of a journey whose teleport was
            // never seen to finish.
            PortalTravel.CheckTimeout();
        }

        /// <summary>
        /// Moves companions that follow the local player back beside the player when their ZDO
        /// is more than 50 m away. Loaded companions are moved only when this peer owns them and
        /// they are not alerted; unloaded companions are relocated through their ZDO alone.
        /// </summary>
        private static void RecoverLocalPlayerCompanions()
        {
            // Each call scans every ZDO of each listed prefab, so its cost grows with the number
            // of such creatures stored in the world.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Log.LogDebug("Companion recovery: waiting for local player.");
                return;
            }

            // While the player is teleporting, followers are left to PortalTravel, which moves
            // them once UpdateTeleport reports the teleport done.
            if (player.IsTeleporting())
                return;

            if (ZDOMan.instance == null || ZNet.instance == null || ZNetScene.instance == null)
            {
                Log.LogDebug("Companion recovery: waiting for ZDOMan, ZNet, or ZNetScene.");
                return;
            }

            // Followers are matched by name: the s_follow string in each ZDO must equal this name
            // exactly (ordinal comparison).
            string playerName = player.GetPlayerName();
            if (string.IsNullOrEmpty(playerName))
            {
                Log.LogWarning("Companion recovery: local player name is empty; cannot match followers.");
                return;
            }

            // The custom Boar and Wolf spirits and the four vanilla SpiritCaller spirits are
            // scanned first, then 16 vanilla skeleton prefab names.
            RecoverCompanionPrefab(player, playerName, BoarSpiritPrefabName);
            RecoverCompanionPrefab(player, playerName, WolfSpiritPrefabName);
            RecoverCompanionPrefab(player, playerName, VanillaBoarSpiritPrefabName);
            RecoverCompanionPrefab(player, playerName, VanillaWolfSpiritPrefabName);
            RecoverCompanionPrefab(player, playerName, VanillaBearSpiritPrefabName);
            RecoverCompanionPrefab(player, playerName, VanillaMooseSpiritPrefabName);

            string[] vanillaSkeletonPrefabs = new string[]
            {
                "Skeleton", "Skeleton_NoArcher", "Skeleton_Poison", "Skeleton_Rancid",
                "Skeleton_Elite", "Skeleton_Friendly", "Skeleton_aspect", "Skeleton_Hildir",
                "Skeleton_Hildir_nochest", "Skeleton_Meadows", "Skeleton_Meadows_noarcher",
                "Skeleton_Mountains", "Skeleton_Mountains_noarcher", "Skeleton_Swamps",
                "Skeleton_Swamps_noarcher", "Skeleton_DeepNorth"
            };
            foreach (string prefabName in vanillaSkeletonPrefabs)
                RecoverCompanionPrefab(player, playerName, prefabName);

            // Diagnostic logs inside RecoverCompanionPrefab fire only once this time has passed.
            // It is pushed 10 s ahead after all prefabs are scanned, so at the 2 s interval
            // roughly one scan in five writes the summaries.
            if (Time.time >= nextCompanionRecoveryDiagnosticTime)
                nextCompanionRecoveryDiagnosticTime = Time.time + 10f;
        }

        /// <summary>
        /// Scans all ZDOs of one prefab, counts them by follow target, distance and load state, and
        /// moves those following ownerName from more than 50 m away. The counters feed only the
        /// summary log at the end.
        /// </summary>
        private static void RecoverCompanionPrefab(Player player, string ownerName, string prefabName)
        {
            List<ZDO> zdos = new List<ZDO>();
            int skip = 0;
            int following = 0;
            int beyondDistance = 0;
            int loaded = 0;
            int unloaded = 0;
            int recovered = 0;
            int otherFollow = 0;
            int emptyFollow = 0;
            int diagnosticsLogged = 0;

            try
            {
                // Each call appends a batch to zdos and advances skip. The empty loop repeats
                // until the call returns true, so the whole prefab is gathered within this frame.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, zdos, ref skip))
                {
                }
            }
            catch (Exception exception)
            {
                Log.LogError($"Companion recovery: ZDO scan failed for {prefabName}: {exception}");
                return;
            }

            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || !zdo.IsValid())
                    continue;

                // s_follow holds the name of the player the creature follows; an empty string
                // means it follows no one.
                string follow = zdo.GetString(ZDOVars.s_follow, "");
                if (!string.Equals(follow, ownerName, StringComparison.Ordinal))
                {
                    if (string.IsNullOrEmpty(follow))
                        emptyFollow++;
                    else
                        otherFollow++;

                    // At most three mismatches per prefab are logged, and only during a diagnostic
                    // window.
                    if (diagnosticsLogged < 3 && Time.time >= nextCompanionRecoveryDiagnosticTime)
                    {
                        Log.LogInfo($"Companion recovery diagnostic: found {prefabName} ZDO {zdo.m_uid} but s_follow='" +
                            $"{(string.IsNullOrEmpty(follow) ? "<empty>" : follow)}', local player='{ownerName}', position={zdo.GetPosition().ToString("F1")}.");
                        diagnosticsLogged++;
                    }
                    continue;
                }

                following++;
                // Distance is taken from the ZDO position, which exists whether or not the
                // creature is loaded; FindInstance returns null for ZDOs with no live object.
                float distance = Vector3.Distance(zdo.GetPosition(), player.transform.position);
                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);

                // Followers within 50 m are only counted. The test is inclusive, so one exactly 50
                // m away stays where it is.
                if (distance <= CompanionRecoveryDistance)
                {
                    if (instance != null)
                        loaded++;
                    else
                        unloaded++;
                    continue;
                }

                beyondDistance++;

                if (instance != null)
                {
                    loaded++;
                    // Character and a valid ZNetView are required for a loaded move; MonsterAI is
                    // optional and only used for the alert check.
                    Character character = instance.GetComponent<Character>();
                    ZNetView view = instance.GetComponent<ZNetView>();
                    MonsterAI monsterAI = instance.GetComponent<MonsterAI>();

                    if (character == null || view == null || !view.IsValid())
                    {
                        Log.LogWarning($"Companion recovery: {prefabName} ZDO {zdo.m_uid} is loaded but Character/ZNetView is missing or invalid.");
                        continue;
                    }

                    // Only the owning peer writes a loaded creature's ZDO, so when another peer
                    // owns it the move is left to a later scan.
                    if (!view.IsOwner())
                    {
                        Log.LogDebug($"Companion recovery: loaded {prefabName} {zdo.m_uid} is owned by another peer; waiting. ZDO owner={zdo.GetOwner()}");
                        continue;
                    }

                    // An alerted companion is left in its fight; it is reconsidered every 2 s
                    // until it is no longer alerted or comes within 50 m.
                    if (monsterAI != null && monsterAI.IsAlerted())
                    {
                        Log.LogInfo($"Companion recovery: deferred loaded {prefabName} {zdo.m_uid} because it is alerted ({distance.ToString("0.0")}m away).");
                        continue;
                    }

                    // The landing point is searched per companion; with no valid ground found, the
                    // companion stays where it is and is retried next scan.
                    if (!TryGetCompanionRecoveryPosition(player, out Vector3 loadedDestination))
                    {
                        Log.LogWarning($"Companion recovery: no safe landing point found for loaded {prefabName}.");
                        continue;
                    }

                    // Kept only for the warning log below.
                    Vector3 oldPosition = character.transform.position;
                    try
                    {
                        // The transform, every child Rigidbody and the ZDO are all updated, so
                        // that physics, the next scan and other peers see the same new position.
                        character.transform.position = loadedDestination;
                        character.transform.rotation = player.transform.rotation;

                        foreach (Rigidbody body in character.GetComponentsInChildren<Rigidbody>())
                        {
                            if (body == null)
                                continue;
                            // Each body's pose is copied from its already moved transform and its
                            // velocities are zeroed, so it does not carry its old motion into the
                            // new spot.
                            body.position = body.transform.position;
                            body.rotation = body.transform.rotation;
                            body.linearVelocity = Vector3.zero;
                            body.angularVelocity = Vector3.zero;
                        }

                        // Pushes the changed transforms into the physics scene now instead of at
                        // the next simulation step.
                        Physics.SyncTransforms();
                        zdo.SetPosition(loadedDestination);
                        zdo.SetRotation(player.transform.rotation);
                        ZDOMan.instance.ForceSendZDO(zdo.m_uid);

                        // Re-reads the ZDO to confirm the move took; a ZDO still beyond 50 m is
                        // logged and not counted as recovered.
                        float newDistance = Vector3.Distance(zdo.GetPosition(), player.transform.position);
                        if (newDistance > CompanionRecoveryDistance)
                        {
                            Log.LogWarning($"Companion recovery: moved loaded {prefabName} {zdo.m_uid} but its ZDO is still {newDistance.ToString("0.0")}m from {ownerName}. " +
                                $"Old position={oldPosition.ToString("F1")}, destination={loadedDestination.ToString("F1")}, ZDO position={zdo.GetPosition().ToString("F1")}.");
                            continue;
                        }

                        recovered++;
                        Log.LogInfo($"Companion recovery: moved loaded {prefabName} {zdo.m_uid} from {distance.ToString("0.0")}m to {newDistance.ToString("0.0")}m from {ownerName}. " +
                            $"New position={zdo.GetPosition().ToString("F1")}.");
                    }
                    catch (Exception exception)
                    {
                        Log.LogError($"Companion recovery: failed to move loaded {prefabName} ZDO {zdo.m_uid}: {exception}");
                    }
                }
                else
                {
                    // An unloaded companion has no transform or physics to move, so only its ZDO
                    // is rewritten.
                    unloaded++;

                    if (!TryGetCompanionRecoveryPosition(player, out Vector3 unloadedDestination))
                    {
                        Log.LogWarning($"Companion recovery: no safe landing point found for unloaded {prefabName}.");
                        continue;
                    }

                    try
                    {
                        // This peer takes ownership first so it is the one writing the ZDO;
                        // position and rotation follow, then a forced send.
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        zdo.SetPosition(unloadedDestination);
                        zdo.SetRotation(player.transform.rotation);
                        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                        recovered++;
                        Log.LogInfo($"Companion recovery: repositioned unloaded {prefabName} ZDO {zdo.m_uid} for {ownerName} from {distance.ToString("0.0")}m away. " +
                            $"New position={unloadedDestination.ToString("F1")}.");
                    }
                    catch (Exception exception)
                    {
                        Log.LogError($"Companion recovery: failed to reposition unloaded {prefabName} ZDO {zdo.m_uid}: {exception}");
                    }
                }
            }

            // The summary is logged for every prefab during a diagnostic window, even when no ZDO
            // matched.
            if (Time.time >= nextCompanionRecoveryDiagnosticTime)
            {
                Log.LogInfo($"Companion recovery scan: {prefabName} ZDOs={zdos.Count}, following local player={following}, empty follow target={emptyFollow}, " +
                    $"other follow target={otherFollow}, beyond 50m={beyondDistance}, loaded={loaded}, unloaded={unloaded}, recovered this scan={recovered}.");
            }
        }

        /// <summary>
        /// Finds ground near the player for a companion. Six candidate points 2.75 m out are tried
        /// in order: behind, behind-right, behind-left, right, left, ahead, each probed by a
        /// downward ray. Returns false, with destination left at zero, when none hits a gentle
        /// enough surface.
        /// </summary>
        private static bool TryGetCompanionRecoveryPosition(Player player, out Vector3 destination)
        {
            destination = Vector3.zero;

            // Forward and right are flattened onto the horizontal plane and normalised. An axis
            // that is nearly vertical (squared length under 0.001 after flattening) falls back to
            // a world axis, so the offsets never collapse to zero.
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
                forward = Vector3.forward;
            forward.Normalize();

            Vector3 right = player.transform.right;
            right.y = 0f;
            if (right.sqrMagnitude < 0.001f)
                right = Vector3.right;
            right.Normalize();

            // The behind-right and behind-left points sit 1.25 m to either side of the point
            // behind. For a player at (0, 30, 0) facing +z, the first ray starts at (0, 38,
            // -2.75).
            Vector3[] offsets = new Vector3[]
            {
                -forward * CompanionRecoveryPlacementRadius,
                -forward * CompanionRecoveryPlacementRadius + right * 1.25f,
                -forward * CompanionRecoveryPlacementRadius - right * 1.25f,
                right * CompanionRecoveryPlacementRadius,
                -right * CompanionRecoveryPlacementRadius,
                forward * CompanionRecoveryPlacementRadius
            };

            foreach (Vector3 offset in offsets)
            {
                Vector3 origin = player.transform.position + offset + Vector3.up * 8f;
                // The ray starts 8 m above the candidate and travels 24 m, so it finds ground from
                // 8 m above to 16 m below the player's height. The mask ~(1 << 2) excludes Unity's
                // Ignore Raycast layer, and triggers are ignored. A hit counts only if its
                // normal's y is at least 0.55, which rules out slopes steeper than about 57
                // degrees.
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 24f, ~(1 << 2), QueryTriggerInteraction.Ignore) &&
                    hit.normal.y >= 0.55f)
                {
                    // Lifted 0.2 m above the hit point so the creature is not placed inside the
                    // surface.
                    destination = hit.point + Vector3.up * 0.2f;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Allowlist for ExtractTrophySprites; names are matched case-insensitively against
        /// ObjectDB item names.
        /// </summary>
        private static readonly string[] TrophyPrefabs = new[]
        {
            "TrophyBoar",
            "TrophyWolf",
            "TrophyBjorn",
            "TrophySGolem",
            "TrophySurtling",
            "TrophyLox",
            "TrophyAsksvin"
        };
		#endregion

		#region State and Configuration

        /// <summary>
        /// Set once trophy icon extraction has begun.
        /// Output: BepInEx/plugins/CyvaVia/ExtractedSprites
        /// </summary>
        private bool extractionStarted;
        /// <summary>
        /// Starts at zero, so the first Update after load runs recovery straight away.
        /// </summary>
        private float nextCompanionRecoveryTime;
        /// <summary>
        /// Static because the static recovery methods read it; it gates their diagnostic logging
        /// and advances 10 s at a time.
        /// </summary>
        private static float nextCompanionRecoveryDiagnosticTime;
        private bool companionRecoveryManagerStarted;
        private const float CompanionRecoveryInterval = 2f;
        /// <summary>
        /// Shared with PortalTravel's gather radius, so recovery and portal travel use the same 50
        /// m reach.
        /// </summary>
        private const float CompanionRecoveryDistance = 50f;
        /// <summary>
        /// Horizontal distance from the player used for the recovery landing candidates.
        /// </summary>
        private const float CompanionRecoveryPlacementRadius = 2.75f;

		/// <summary>
		/// Compares by object identity and uses the runtime identity hash, so the attack-graph
		/// scan's visited set keeps two distinct objects apart even when their types override
		/// Equals.
		/// </summary>
		private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
		{
			public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
			public bool Equals(object x, object y) => ReferenceEquals(x, y);
			public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
		}
		#endregion

		#region Object Database Readiness/Extraction
		/// <summary>
		/// Waits for Valheim to finish constructing ObjectDB.m_items before inspecting
		/// trophy prefabs.
		/// </summary>
		private IEnumerator WaitForObjectDatabase()
		{
			// Polls once per frame until ObjectDB exists and holds a non-empty item list.
			while (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
				yield return null;

			// The flag makes repeated starts of this coroutine extract only once; the extra yield
			// after setting it delays extraction by one more frame.
			if (extractionStarted)
				yield break;

			extractionStarted = true;
			yield return null;
			ExtractTrophySprites();
		}

		/// <summary>
		/// Enumerates a small explicit allowlist of known trophy prefabs instead
		/// of scanning all items. Output PNGs:
		/// BepInEx/plugins/CyvaVia/ExtractedSprites/*.png
		/// </summary>
		private void ExtractTrophySprites()
		{
			// The output path is built from BepInEx's plugin root plus a fixed folder name, not
			// from this DLL's own folder; CreateDirectory does nothing if the folder already
			// exists.
			string outputDirectory = Path.Combine(Paths.PluginPath, "CyvaVia", "ExtractedSprites");
			Directory.CreateDirectory(outputDirectory);

			int exported = 0;
			int missing = 0;

			foreach (string prefabName in TrophyPrefabs)
			{
				GameObject prefab = FindItemPrefab(prefabName);
				if (prefab == null)
				{
					Log.LogWarning("Trophy prefab not found: " + prefabName);
					missing++;
					continue;
				}

				ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
				// Any break in the ItemDrop → item data → shared data → icons chain, or an empty
				// icon array, counts as missing.
				if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null || itemDrop.m_itemData.m_shared.m_icons == null || itemDrop.m_itemData.m_shared.m_icons.Length == 0)
				{
					Log.LogWarning("No inventory icon found for: " + prefabName);
					missing++;
					continue;
				}

				// Only the first icon of an item is exported.
				Sprite sprite = itemDrop.m_itemData.m_shared.m_icons[0];
				if (sprite == null || sprite.texture == null)
				{
					Log.LogWarning("Icon or icon texture is null for: " + prefabName);
					missing++;
					continue;
				}

				// Every iteration adds to exactly one of the two counters, and a thrown export
				// counts as failed, so exported plus missing always equals TrophyPrefabs.Length,
				// seven here.
				string outputPath = Path.Combine(outputDirectory, prefabName + ".png");
				try
				{
					SaveSpriteAsPng(sprite, outputPath);
					Log.LogInfo("Exported " + prefabName + " -> " + outputPath);
					exported++;
				}
				catch (Exception exception)
				{
					Log.LogError("Failed to export " + prefabName + ": " + exception);
					missing++;
				}
			}

			Log.LogInfo("Trophy icon extraction complete. Exported: " + exported + ", Missing/failed: " + missing + ". Output: " + outputDirectory);
		}

		/// <summary>
		/// Linear, case-insensitive scan of the ObjectDB items; returns the first match or null.
		/// </summary>
		private static GameObject FindItemPrefab(string prefabName)
		{
			if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
				return null;

			foreach (GameObject item in ObjectDB.instance.m_items)
			{
				if (item != null && string.Equals(item.name, prefabName, StringComparison.OrdinalIgnoreCase))
					return item;
			}
			return null;
		}

		/// <summary>
		/// Samples the sprite's texture rectangle. It calls Sprite.textureRect
		/// inside a try/catch and falls back to Sprite.rect.
		/// </summary>
		private static void SaveSpriteAsPng(Sprite sprite, string outputPath)
		{
			// Blits the whole source texture into a temporary RenderTexture of the same size and
			// reads the sprite's rectangle back with ReadPixels, so the pixels can be read whether
			// or not the source texture is CPU-readable. A rect at x=64, y=128 of size 64x64 gives
			// a 64x64 PNG read from (64, 128).
			Texture sourceTexture = sprite.texture;
			Rect rect;
			try
			{
				rect = sprite.textureRect;
			}
			catch
			{
				rect = sprite.rect;
			}

			int left = Mathf.RoundToInt(rect.x);
			int top = Mathf.RoundToInt(rect.y);
			int width = Mathf.RoundToInt(rect.width);
			int height = Mathf.RoundToInt(rect.height);

			// A zero or negative size after rounding throws; ExtractTrophySprites catches that and
			// counts it as a failure.
			if (width <= 0 || height <= 0)
				throw new InvalidOperationException("Sprite has an invalid texture rectangle.");

			RenderTexture temporary = RenderTexture.GetTemporary(sourceTexture.width, sourceTexture.height, 0, RenderTextureFormat.ARGB32);
			// The active RenderTexture is saved so the finally block can restore it whatever
			// happens in between.
			RenderTexture previous = RenderTexture.active;
			Texture2D output = null;

			try
			{
				Graphics.Blit(sourceTexture, temporary);
				// ReadPixels copies from RenderTexture.active, which is why the temporary texture
				// is made active before the read.
				RenderTexture.active = temporary;

				output = new Texture2D(width, height, TextureFormat.RGBA32, false);
				output.ReadPixels(new Rect(left, top, width, height), 0, 0);
				output.Apply();

				// The PNG is encoded from the CPU-side pixels that ReadPixels filled.
				byte[] png = ImageConversion.EncodeToPNG(output);
				File.WriteAllBytes(outputPath, png);
			}
			finally
			{
				// Restoring the previous target and releasing the temporary texture run even when
				// encoding or writing throws.
				RenderTexture.active = previous;
				RenderTexture.ReleaseTemporary(temporary);
				if (output != null)
					Destroy(output);
			}
		}
		#endregion

        #region Registration and Diagnostics
        private void AddLocalizations()
        {
            // Only English entries are added. The keys are used elsewhere with a leading $, for
            // example Name = "$item_jc_spiritboar", and the staff checks match on those same
            // tokens.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "item_jc_spiritboar", "Spirit of the Boar" },
                { "item_jc_spiritboar_desc", "Calls forth a spectral boar to fight at your side." },
                { "jc_spiritboar_name", "Spirit of the Boar" },
                { "item_jc_spiritwolf", "Spirit of the Wolf" },
                { "item_jc_spiritwolf_desc", "Calls forth a spectral wolf to fight at your side." },
                { "jc_spiritwolf_name", "Spirit of the Wolf" },
                { "item_jc_spiritbear", "Spirit of the Great Bear" },
                { "item_jc_spiritbear_desc", "Calls forth a powerful spectral bear for a limited time." },
                { "jc_spiritbear_name", "Spirit of the Great Bear" },
                { "skill_jc_naturemagic", "Nature Magic" },
                { "skill_jc_naturemagic_desc", "Harness the living forces of nature to empower spirit callers and command companions." }
            });
        }

        /// <summary>
        /// Any failure, including a missing icon, returns before NatureMagicSkillType is assigned,
        /// because the property is only ever set from the AddSkill result.
        /// </summary>
        private void RegisterNatureMagicSkill()
        {
            try
            {
                if (SkillManager.Instance == null)
                {
                    Log.LogError("Jotunn SkillManager is unavailable. Nature Magic was not registered.");
                    return;
                }

                // The icon is required; without it no SkillConfig is built.
                natureMagicIcon = LoadNatureMagicIcon();
                if (natureMagicIcon == null)
                {
                    Log.LogError("Could not load the embedded Nature Magic icon. Nature Magic was not registered.");
                    return;
                }

                SkillConfig skillConfig = new SkillConfig
                {
                    Identifier = NatureMagicIdentifier,
                    Name = "$skill_jc_naturemagic",
                    Description = "$skill_jc_naturemagic_desc",
                    Icon = natureMagicIcon,
                    IncreaseStep = 1f
                };

                // The returned SkillType is what the spirit Tameables and the cost and stats
                // patches use from here on.
                NatureMagicSkillType = SkillManager.Instance.AddSkill(skillConfig);
                Log.LogInfo($"Registered Nature Magic skill. Identifier: {NatureMagicIdentifier}, SkillType: {NatureMagicSkillType}");
            }
            catch (Exception exception)
            {
                Log.LogError($"Failed to register Nature Magic: {exception}");
            }
        }

        /// <summary>
        /// Embedded resource names carry the project's default namespace and folder as a prefix, so
        /// the icon is found by suffix match. On failure all resource names are logged to show what
        /// the assembly actually contains.
        /// </summary>
        private Sprite LoadNatureMagicIcon()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = null;

            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name.EndsWith("Assets.SkillNatureMagic.png", StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name;
                    break;
                }
            }

            if (resourceName == null)
            {
                Log.LogError("Embedded resource ending in 'Assets.SkillNatureMagic.png' was not found. Available resources: " +
                    string.Join(", ", assembly.GetManifestResourceNames()));
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;

                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    byte[] bytes = memory.ToArray();

                    // The texture is kept in a static field because the returned sprite refers to
                    // it. A failed decode destroys it and returns null, which aborts skill
                    // registration.
                    natureMagicTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    natureMagicTexture.name = "JC_SkillNatureMagic";
                    natureMagicTexture.filterMode = FilterMode.Bilinear;
                    natureMagicTexture.wrapMode = TextureWrapMode.Clamp;

                    if (!ImageConversion.LoadImage(natureMagicTexture, bytes))
                    {
                        Destroy(natureMagicTexture);
                        natureMagicTexture = null;
                        return null;
                    }

                    return Sprite.Create(
                        natureMagicTexture,
                        new Rect(0f, 0f, natureMagicTexture.width, natureMagicTexture.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
                }
            }
        }

        /// <summary>
        /// Read-only scan that logs what the Bjorn_spiritcaller and TrophyBjorn prefabs contain:
        /// first through Jotunn's registered-prefab lookup, then among every loaded GameObject with
        /// one of those exact names. Each name is logged once, however many copies are loaded.
        /// </summary>
        private void DiagnoseGreaterBearAssets()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= DiagnoseGreaterBearAssets;
            Log.LogInfo("[Greater Bear] Beginning read-only prefab discovery scan.");

            foreach (string prefabName in new[] { VanillaBearSpiritPrefabName, "TrophyBjorn" })
                LogGreaterBearPrefab(prefabName);

            // FindObjectsOfTypeAll also returns inactive objects and loaded assets that are not in
            // a scene, so prefabs are found as well as live instances.
            GameObject[] loadedObjects = Resources.FindObjectsOfTypeAll<GameObject>();
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int matches = 0;

            foreach (GameObject loadedObject in loadedObjects)
            {
                if (loadedObject == null)
                    continue;

                string objectName = loadedObject.name ?? string.Empty;
                if (!string.Equals(objectName, VanillaBearSpiritPrefabName, StringComparison.Ordinal) &&
                    !string.Equals(objectName, "TrophyBjorn", StringComparison.Ordinal))
                    continue;

                // HashSet.Add returns false for a name already seen, which limits the log to the
                // first object of each name.
                if (seenNames.Add(objectName))
                {
                    matches++;
                    LogGreaterBearObject(loadedObject, "Loaded object");
                }
            }

            Log.LogInfo($"[Greater Bear] Final targeted scan complete. Matching loaded object names={matches}. No prefabs were modified or registered.");
        }

        private static void LogGreaterBearPrefab(string prefabName)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Log.LogInfo("[Greater Bear] Registered prefab lookup did not find: " + prefabName);
                return;
            }

            LogGreaterBearObject(prefab, "Registered prefab lookup");
        }

        /// <summary>
        /// Logs one object's top-level flags, Character stats, resistances, the attack graphs of
        /// its Humanoid and MonsterAI, every root component, the full transform hierarchy and each
        /// renderer's materials; nothing is changed.
        /// </summary>
        private static void LogGreaterBearObject(GameObject prefab, string source)
        {
            if (prefab == null)
                return;

            Log.LogInfo($"[Greater Bear] {source}: name='{prefab.name}', active={prefab.activeSelf}, hideFlags={prefab.hideFlags}.");

            Character character = prefab.GetComponent<Character>();
            if (character != null)
            {
                Log.LogInfo($"[Greater Bear]   Character.m_name='{character.m_name}', m_health={character.m_health}.");
                LogGreaterBearFieldValues(character, "Character");
                LogGreaterBearDamageModifiers(character);
            }

            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
                LogGreaterBearAttackGraph(humanoid, "Humanoid");

            MonsterAI monsterAI = prefab.GetComponent<MonsterAI>();
            if (monsterAI != null)
                LogGreaterBearAttackGraph(monsterAI, "MonsterAI");

            Log.LogInfo($"[Greater Bear]   Tameable={prefab.GetComponent<Tameable>() != null}, MonsterAI={prefab.GetComponent<MonsterAI>() != null}, " +
                $"Humanoid={prefab.GetComponent<Humanoid>() != null}, ZNetView={prefab.GetComponent<ZNetView>() != null}.");

            foreach (Component component in prefab.GetComponents<Component>())
            {
                if (component == null)
                {
                    Log.LogInfo("[Greater Bear]   Root component: <missing script>");
                    continue;
                }

                Type componentType = component.GetType();
                Log.LogInfo("[Greater Bear]   Root component: " + componentType.FullName);
                // Field dumps are limited to Humanoid, MonsterAI, Character and components whose
                // type name contains "Attack"; other components are only named.
                if (component is Humanoid || component is MonsterAI || component is Character ||
                    componentType.Name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0)
                    LogGreaterBearFieldValues(component, componentType.Name);
            }

            Transform[] transforms = prefab.GetComponentsInChildren<Transform>(true);
            Log.LogInfo($"[Greater Bear]   Hierarchy transform count={transforms.Length}.");
            foreach (Transform node in transforms)
                Log.LogInfo($"[Greater Bear]     Node='{GetTransformPath(node, prefab.transform)}', active={node.gameObject.activeSelf}.");

            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            Log.LogInfo($"[Greater Bear]   Renderer count={renderers.Length}.");
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;

                Material[] materials = renderer.sharedMaterials;
                string materialNames = string.Empty;
                for (int index = 0; index < materials.Length; index++)
                {
                    if (index > 0)
                        materialNames += ", ";
                    materialNames += materials[index] == null ? "<null>" : materials[index].name;
                }

                Log.LogInfo($"[Greater Bear]     Renderer='{renderer.name}', type={renderer.GetType().Name}, materials=[{materialNames}].");
            }
        }

        /// <summary>
        /// Entry point for the recursive walk. One identity-based visited set and one counter are
        /// handed down by reference, so the whole walk stops after 180 inspected objects across all
        /// branches.
        /// </summary>
        private static void LogGreaterBearAttackGraph(object root, string rootLabel)
        {
            if (root == null)
                return;

            Log.LogInfo($"[Greater Bear]   Beginning targeted attack graph scan: {rootLabel}.");
            HashSet<object> visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
            int inspected = 0;
            LogGreaterBearAttackGraphRecursive(root, rootLabel, 0, visited, ref inspected);
            Log.LogInfo($"[Greater Bear]   Completed {rootLabel} attack graph scan; inspected {inspected} object(s).");
        }

        /// <summary>
        /// Limits: depth above 5, 180 inspected objects or 40 elements per collection end the walk.
        /// Unity objects, primitives, enums, strings and decimals are not entered. Reference
        /// objects are entered once; value types skip the visited set, since each boxed copy would
        /// be a new identity anyway.
        /// </summary>
        private static void LogGreaterBearAttackGraphRecursive(object instance, string path, int depth, HashSet<object> visited, ref int inspected)
        {
            if (instance == null || depth > 5 || inspected >= 180)
                return;

            Type type = instance.GetType();
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal))
                return;
            if (instance is Object)
                return;
            if (!type.IsValueType && !visited.Add(instance))
                return;

            inspected++;

            // Collections recurse only into elements whose type name contains Attack or HitData;
            // other elements are skipped but still count toward the 40-element cap.
            if (instance is IEnumerable sequence)
            {
                int index = 0;
                foreach (object element in sequence)
                {
                    if (element != null)
                    {
                        string elementPath = path + "[" + index + "]";
                        Type elementType = element.GetType();
                        if (elementType.Name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            elementType.Name.IndexOf("HitData", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Log.LogInfo($"[Greater Bear]   Attack graph node {elementPath} type={elementType.FullName}.");
                            LogGreaterBearAttackGraphRecursive(element, elementPath, depth + 1, visited, ref inspected);
                        }
                    }

                    index++;
                    if (index >= 40 || inspected >= 180)
                        break;
                }
                return;
            }

            FieldInfo[] fields;
            try
            {
                fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch
            {
                return;
            }

            // First pass: follow fields whose own name or type name mentions Attack, or whose type
            // name mentions HitData. Collections and Attack or HitData types recurse; any other
            // value has its simple fields logged instead.
            for (int index = 0; index < fields.Length && inspected < 180; index++)
            {
                FieldInfo field = fields[index];
                if (field.IsStatic)
                    continue;

                Type fieldType = field.FieldType;
                if (field.Name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) < 0 &&
                    fieldType.Name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) < 0 &&
                    fieldType.Name.IndexOf("HitData", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                object value;
                try
                {
                    value = field.GetValue(instance);
                }
                catch (Exception exception)
                {
                    Log.LogDebug($"[Greater Bear]   Could not read {path}.{field.Name}: {exception.Message}");
                    continue;
                }

                string fieldPath = path + "." + field.Name;
                if (value == null)
                {
                    Log.LogInfo($"[Greater Bear]   Attack graph reference {fieldPath} = <null> (declared type {fieldType.FullName}).");
                    continue;
                }

                Type valueType = value.GetType();
                Log.LogInfo($"[Greater Bear]   Attack graph reference {fieldPath} type={valueType.FullName}.");
                if (value is IEnumerable ||
                    valueType.Name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    valueType.Name.IndexOf("HitData", StringComparison.OrdinalIgnoreCase) >= 0)
                    LogGreaterBearAttackGraphRecursive(value, fieldPath, depth + 1, visited, ref inspected);
                else
                    LogGreaterBearFieldValues(value, fieldPath);
            }

            // Second pass, only for types whose name mentions Attack, HitData or Damage. It logs
            // simple, Damage and HitData fields and recurses into the non-simple ones, so the
            // damage numbers inside an attack are printed.
            if (type.Name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) < 0 &&
                type.Name.IndexOf("HitData", StringComparison.OrdinalIgnoreCase) < 0 &&
                type.Name.IndexOf("Damage", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            for (int index = 0; index < fields.Length && inspected < 180; index++)
            {
                FieldInfo field = fields[index];
                if (field.IsStatic)
                    continue;

                Type fieldType = field.FieldType;
                if (!(fieldType.IsPrimitive || fieldType.IsEnum || fieldType == typeof(string) || fieldType == typeof(float) || fieldType == typeof(double) ||
                    fieldType.Name.IndexOf("Damage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fieldType.Name.IndexOf("HitData", StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;

                try
                {
                    object value = field.GetValue(instance);
                    Log.LogInfo($"[Greater Bear]     {path}.{field.Name} = {(value == null ? "<null>" : value.ToString())}.");
                    if (value != null && !fieldType.IsPrimitive && !fieldType.IsEnum && fieldType != typeof(string) && !(value is Object))
                        LogGreaterBearAttackGraphRecursive(value, path + "." + field.Name, depth + 1, visited, ref inspected);
                }
                catch (Exception exception)
                {
                    Log.LogDebug($"[Greater Bear]   Could not read attack value {path}.{field.Name}: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Reads Character.m_damageModifiers by reflection and logs every field of the value it
        /// holds, one line per resistance; any failure becomes a warning instead of an exception.
        /// </summary>
        private static void LogGreaterBearDamageModifiers(Character character)
        {
            if (character == null)
                return;

            try
            {
                FieldInfo modifiersField = typeof(Character).GetField("m_damageModifiers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (modifiersField == null)
                {
                    Log.LogInfo("[Greater Bear]   Damage modifiers field not found on Character.");
                    return;
                }

                object modifiers = modifiersField.GetValue(character);
                if (modifiers == null)
                {
                    Log.LogInfo("[Greater Bear]   Damage modifiers value is null.");
                    return;
                }

                Type modifiersType = modifiers.GetType();
                Log.LogInfo($"[Greater Bear]   Damage modifier structure={modifiersType.FullName}.");
                foreach (FieldInfo field in modifiersType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    try
                    {
                        object value = field.GetValue(modifiers);
                        Log.LogInfo($"[Greater Bear]     Resistance {field.Name}={(value == null ? "<null>" : value.ToString())}.");
                    }
                    catch (Exception exception)
                    {
                        Log.LogDebug($"[Greater Bear]     Could not read resistance {field.Name}: {exception.Message}");
                    }
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning($"[Greater Bear] Could not inspect damage modifiers: {exception.Message}");
            }
        }

        /// <summary>
        /// Walks the type and then its base types one level at a time with DeclaredOnly, so private
        /// fields declared on base classes are included, and stops before System.Object. Only
        /// simple values, Unity object references and fields whose type name mentions HitData,
        /// Damage or Attack are logged.
        /// </summary>
        private static void LogGreaterBearFieldValues(object instance, string section)
        {
            if (instance == null)
                return;

            for (Type type = instance.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.IsStatic)
                        continue;

                    Type fieldType = field.FieldType;
                    if (!(fieldType.IsPrimitive || fieldType.IsEnum || fieldType == typeof(string) || fieldType == typeof(float) || fieldType == typeof(double) ||
                        typeof(Object).IsAssignableFrom(fieldType) ||
                        fieldType.Name.IndexOf("HitData", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        fieldType.Name.IndexOf("Damage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        fieldType.Name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0))
                        continue;

                    try
                    {
                        object value = field.GetValue(instance);
                        Log.LogInfo($"[Greater Bear]       {section}.{field.Name} = {(value == null ? "<null>" : value.ToString())}");
                    }
                    catch (Exception exception)
                    {
                        Log.LogDebug($"[Greater Bear]       Could not read {section}.{field.Name}: {exception.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a slash-separated path from the node up to, but not including, root. A node at
        /// root/attach/skull yields "attach/skull", and a root with no parent yields its own name.
        /// </summary>
        private static string GetTransformPath(Transform transform, Transform root)
        {
            if (transform == null)
                return "<null>";

            string path = transform.name;
            for (Transform parent = transform.parent; parent != null && parent != root; parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }

        /// <summary>
        /// Logs the local pose of every transform and the enabled state of every renderer in a
        /// staff prefab; nothing is modified.
        /// </summary>
        private static void LogStaffVisualHierarchy(GameObject staffPrefab)
        {
            if (staffPrefab == null)
                return;

            Log.LogInfo($"[Boar Staff Visual Diagnostic] Beginning read-only hierarchy inspection for '{staffPrefab.name}'. No transforms, renderers, or animations will be changed.");

            Transform[] transforms = staffPrefab.GetComponentsInChildren<Transform>(true);
            Log.LogInfo($"[Boar Staff Visual Diagnostic] Transform count={transforms.Length}.");
            foreach (Transform node in transforms)
            {
                Log.LogInfo($"[Boar Staff Visual Diagnostic] Node='{GetTransformPath(node, staffPrefab.transform)}', active={node.gameObject.activeSelf}, " +
                    $"localPosition={node.localPosition.ToString("F4")}, localRotation={node.localEulerAngles.ToString("F2")}, localScale={node.localScale.ToString("F4")}.");
            }

            Renderer[] renderers = staffPrefab.GetComponentsInChildren<Renderer>(true);
            Log.LogInfo($"[Boar Staff Visual Diagnostic] Renderer count={renderers.Length}.");
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;
                Log.LogInfo($"[Boar Staff Visual Diagnostic] Renderer='{GetTransformPath(renderer.transform, staffPrefab.transform)}', type={renderer.GetType().Name}, enabled={renderer.enabled}.");
            }

            Log.LogInfo("[Boar Staff Visual Diagnostic] Inspection complete.");
        }

        /// <summary>
        /// Dumps effect-related references reachable from the staff's primary and secondary
        /// attacks. Each attack gets its own visited set, so objects shared between the two are
        /// logged under both.
        /// </summary>
        private static void LogStaffAttackEffectDiagnostics(GameObject staffPrefab, string displayName)
        {
            if (staffPrefab == null)
                return;

            ItemDrop itemDrop = staffPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                Log.LogWarning($"[Attack Effect Diagnostic] {displayName}: ItemDrop/shared data unavailable.");
                return;
            }

            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            Log.LogInfo($"[Attack Effect Diagnostic] ===== {displayName} =====");
            LogAttackEffectField(shared, "SharedData", "m_attack", 0, new HashSet<object>());
            LogAttackEffectField(shared, "SharedData", "m_secondaryAttack", 0, new HashSet<object>());
            Log.LogInfo($"[Attack Effect Diagnostic] ===== End {displayName} =====");
        }

        private static void LogAttackEffectField(object owner, string path, string fieldName, int depth, HashSet<object> visited)
        {
            if (owner == null || depth > 4)
                return;

            FieldInfo field = FindField(owner.GetType(), fieldName);
            if (field == null)
                return;

            object value;
            try
            {
                value = field.GetValue(owner);
            }
            catch (Exception exception)
            {
                Log.LogWarning($"[Attack Effect Diagnostic] Could not read {path}.{fieldName}: {exception.Message}");
                return;
            }

            LogAttackEffectValue(value, path + "." + fieldName, depth, visited);
        }

        /// <summary>
        /// Unity objects are logged by name and, for GameObjects, summarised by their particles,
        /// lights and renderer material colours, but never walked into. Other objects are walked
        /// field by field up to depth 4, and collections up to 64 elements. Inside an object whose
        /// type is named exactly Attack, only fields with "effect" in their name are followed.
        /// </summary>
        private static void LogAttackEffectValue(object value, string path, int depth, HashSet<object> visited)
        {
            if (value == null || depth > 4)
                return;

            if (value is Object unityObject)
            {
                Log.LogInfo($"[Attack Effect Diagnostic] Reference {path} = '{unityObject.name}' ({unityObject.GetType().Name}).");

                GameObject prefab = unityObject as GameObject;
                if (prefab != null)
                {
                    ParticleSystem[] particles = prefab.GetComponentsInChildren<ParticleSystem>(true);
                    Light[] lights = prefab.GetComponentsInChildren<Light>(true);
                    Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                    Log.LogInfo($"[Attack Effect Diagnostic] PrefabSummary '{prefab.name}': transforms={prefab.GetComponentsInChildren<Transform>(true).Length}, " +
                        $"particles={particles.Length}, lights={lights.Length}, renderers={renderers.Length}.");

                    foreach (ParticleSystem particle in particles)
                    {
                        ParticleSystem.MinMaxGradient startColor = particle.main.startColor;
                        Log.LogInfo($"[Attack Effect Diagnostic]   Particle '{GetTransformPath(particle.transform, prefab.transform)}' colorMode={startColor.mode}, color={startColor.color.ToString("F3")}.");
                    }

                    foreach (Light light in lights)
                        Log.LogInfo($"[Attack Effect Diagnostic]   Light '{GetTransformPath(light.transform, prefab.transform)}' color={light.color.ToString("F3")}.");

                    foreach (Renderer renderer in renderers)
                    {
                        foreach (Material material in renderer.sharedMaterials)
                        {
                            if (material == null)
                                continue;

                            string line = $"[Attack Effect Diagnostic]   Renderer '{GetTransformPath(renderer.transform, prefab.transform)}' material='{material.name}' " +
                                $"shader='{(material.shader == null ? "<null>" : material.shader.name)}'";
                            if (material.HasProperty("_Color"))
                                line += " _Color=" + material.GetColor("_Color").ToString("F3");
                            if (material.HasProperty("_BaseColor"))
                                line += " _BaseColor=" + material.GetColor("_BaseColor").ToString("F3");
                            Log.LogInfo(line + ".");
                        }
                    }
                }
                return;
            }

            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal)
                return;
            // Reference objects are visited once. Here the HashSet uses the objects' own equality,
            // unlike the identity comparer in the attack-graph scan.
            if (!type.IsValueType && !visited.Add(value))
                return;

            if (value is IEnumerable sequence)
            {
                int index = 0;
                foreach (object element in sequence)
                {
                    LogAttackEffectValue(element, path + "[" + index + "]", depth + 1, visited);
                    index++;
                    if (index >= 64)
                        break;
                }
                return;
            }

            Log.LogInfo($"[Attack Effect Diagnostic] Object {path} type='{type.FullName}'.");
            for (Type current = type; current != null; current = current.BaseType)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.IsStatic)
                        continue;
                    if (type.Name == "Attack" && field.Name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    object fieldValue;
                    try
                    {
                        fieldValue = field.GetValue(value);
                    }
                    catch
                    {
                        continue;
                    }

                    if (fieldValue != null)
                        LogAttackEffectValue(fieldValue, path + "." + field.Name, depth + 1, visited);
                }
            }
        }

        /// <summary>
        /// Read-only log of the particles, lights and trail, line and particle renderers under the
        /// staff's skull attachment, the same node that TintStaffAttachedCastingEffects recolours.
        /// </summary>
        private static void LogStaffCastingEffectDiagnostics(GameObject staffPrefab, string displayName)
        {
            if (staffPrefab == null)
                return;

            Transform skull = staffPrefab.transform.Find("attach/fi_vil_combs_props_bone_skull");
            if (skull == null)
            {
                Log.LogWarning($"[Casting Effect Diagnostic] {displayName}: could not find attach/fi_vil_combs_props_bone_skull; no effect inspection performed.");
                return;
            }

            Log.LogInfo($"[Casting Effect Diagnostic] ===== {displayName} =====");
            Log.LogInfo($"[Casting Effect Diagnostic] Root='{GetTransformPath(skull, staffPrefab.transform)}'. Read-only inspection; no settings changed.");

            ParticleSystem[] particles = skull.GetComponentsInChildren<ParticleSystem>(true);
            Log.LogInfo($"[Casting Effect Diagnostic] ParticleSystem count={particles.Length}.");
            foreach (ParticleSystem particle in particles)
            {
                if (particle == null)
                    continue;

                ParticleSystem.MainModule main = particle.main;
                ParticleSystem.MinMaxGradient startColor = main.startColor;
                Log.LogInfo($"[Casting Effect Diagnostic] ParticleSystem='{GetTransformPath(particle.transform, staffPrefab.transform)}', active={particle.gameObject.activeSelf}, " +
                    $"startColorMode={startColor.mode}, startColor={startColor.color.ToString("F3")}, startSizeMode={main.startSize.mode}, startSpeedMode={main.startSpeed.mode}.");
            }

            Light[] lights = skull.GetComponentsInChildren<Light>(true);
            Log.LogInfo($"[Casting Effect Diagnostic] Light count={lights.Length}.");
            foreach (Light light in lights)
            {
                if (light == null)
                    continue;
                Log.LogInfo($"[Casting Effect Diagnostic] Light='{GetTransformPath(light.transform, staffPrefab.transform)}', type={light.type}, enabled={light.enabled}, " +
                    $"color={light.color.ToString("F3")}, intensity={light.intensity.ToString("F3")}, range={light.range.ToString("F3")}.");
            }

            Renderer[] renderers = skull.GetComponentsInChildren<Renderer>(true);
            string[] colorProperties = new[] { "_Color", "_BaseColor", "_TintColor", "_EmissionColor", "_EmissiveColor" };
            int effectRenderers = 0;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;
                // Only effect renderers are listed here; the skull's own mesh renderer is skipped.
                if (!(renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer))
                    continue;

                effectRenderers++;
                Material[] materials = renderer.sharedMaterials;
                Log.LogInfo($"[Casting Effect Diagnostic] EffectRenderer='{GetTransformPath(renderer.transform, staffPrefab.transform)}', type={renderer.GetType().Name}, materialCount={materials.Length}.");

                for (int index = 0; index < materials.Length; index++)
                {
                    Material material = materials[index];
                    if (material == null)
                    {
                        Log.LogInfo($"[Casting Effect Diagnostic]   Material[{index}]=<null>.");
                        continue;
                    }

                    string line = $"[Casting Effect Diagnostic]   Material[{index}]='{material.name}', shader='{(material.shader == null ? "<null>" : material.shader.name)}'";
                    foreach (string property in colorProperties)
                    {
                        if (material.HasProperty(property))
                            line += ", " + property + "=" + material.GetColor(property).ToString("F3");
                    }
                    Log.LogInfo(line + ".");
                }

                if (renderer is TrailRenderer trail)
                    Log.LogInfo($"[Casting Effect Diagnostic]   Trail startColor={trail.startColor.ToString("F3")}, endColor={trail.endColor.ToString("F3")}.");
                else if (renderer is LineRenderer lineRenderer)
                    Log.LogInfo($"[Casting Effect Diagnostic]   Line startColor={lineRenderer.startColor.ToString("F3")}, endColor={lineRenderer.endColor.ToString("F3")}.");
            }

            Log.LogInfo($"[Casting Effect Diagnostic] Trail/line/particle renderer count={effectRenderers}.");
            Log.LogInfo($"[Casting Effect Diagnostic] ===== End {displayName} =====");
        }

        /// <summary>
        /// Read-only log of a projectile clone's hierarchy, components, particle colours, lights
        /// and renderer material colours. Each Configure...Projectile method calls it right after
        /// cloning, before SpawnAbility is changed.
        /// </summary>
        private static void LogProjectileEffectDiagnostics(GameObject projectilePrefab, string displayName)
        {
            if (projectilePrefab == null)
                return;

            Log.LogInfo($"[Projectile Effect Diagnostic] ===== {displayName} =====");
            Log.LogInfo($"[Projectile Effect Diagnostic] Prefab='{projectilePrefab.name}'. Read-only inspection; no settings changed.");

            Transform[] transforms = projectilePrefab.GetComponentsInChildren<Transform>(true);
            Log.LogInfo($"[Projectile Effect Diagnostic] Transform count={transforms.Length}.");
            foreach (Transform node in transforms)
            {
                Log.LogInfo($"[Projectile Effect Diagnostic] Node='{GetTransformPath(node, projectilePrefab.transform)}', active={node.gameObject.activeSelf}, " +
                    $"localPosition={node.localPosition.ToString("F3")}.");
            }

            Component[] components = projectilePrefab.GetComponentsInChildren<Component>(true);
            Log.LogInfo($"[Projectile Effect Diagnostic] Component count={components.Length}.");
            foreach (Component component in components)
            {
                if (component == null)
                    continue;
                Log.LogInfo($"[Projectile Effect Diagnostic] Component='{GetTransformPath(component.transform, projectilePrefab.transform)}', type={component.GetType().FullName}.");
            }

            ParticleSystem[] particles = projectilePrefab.GetComponentsInChildren<ParticleSystem>(true);
            Log.LogInfo($"[Projectile Effect Diagnostic] ParticleSystem count={particles.Length}.");
            foreach (ParticleSystem particle in particles)
            {
                if (particle == null)
                    continue;

                ParticleSystem.MainModule main = particle.main;
                ParticleSystem.MinMaxGradient startColor = main.startColor;
                Log.LogInfo($"[Projectile Effect Diagnostic] ParticleSystem='{GetTransformPath(particle.transform, projectilePrefab.transform)}', active={particle.gameObject.activeSelf}, " +
                    $"isPlaying={particle.isPlaying}, isEmitting={particle.isEmitting}, playOnAwake={main.playOnAwake}, startColorMode={startColor.mode}, " +
                    $"color={startColor.color.ToString("F3")}, colorMin={startColor.colorMin.ToString("F3")}, colorMax={startColor.colorMax.ToString("F3")}, " +
                    $"startSizeMode={main.startSize.mode}, startSpeedMode={main.startSpeed.mode}.");
            }

            Light[] lights = projectilePrefab.GetComponentsInChildren<Light>(true);
            Log.LogInfo($"[Projectile Effect Diagnostic] Light count={lights.Length}.");
            foreach (Light light in lights)
            {
                if (light == null)
                    continue;
                Log.LogInfo($"[Projectile Effect Diagnostic] Light='{GetTransformPath(light.transform, projectilePrefab.transform)}', enabled={light.enabled}, " +
                    $"color={light.color.ToString("F3")}, intensity={light.intensity.ToString("F3")}, range={light.range.ToString("F3")}.");
            }

            Renderer[] renderers = projectilePrefab.GetComponentsInChildren<Renderer>(true);
            string[] colorProperties = new[] { "_Color", "_BaseColor", "_TintColor", "_EmissionColor", "_EmissiveColor" };
            Log.LogInfo($"[Projectile Effect Diagnostic] Renderer count={renderers.Length}.");
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;

                Material[] materials = renderer.sharedMaterials;
                Log.LogInfo($"[Projectile Effect Diagnostic] Renderer='{GetTransformPath(renderer.transform, projectilePrefab.transform)}', type={renderer.GetType().Name}, " +
                    $"enabled={renderer.enabled}, materialCount={materials.Length}.");

                for (int index = 0; index < materials.Length; index++)
                {
                    Material material = materials[index];
                    if (material == null)
                        continue;

                    string line = $"[Projectile Effect Diagnostic]   Material[{index}]='{material.name}', shader='{(material.shader == null ? "<null>" : material.shader.name)}'";
                    foreach (string property in colorProperties)
                    {
                        if (material.HasProperty(property))
                            line += ", " + property + "=" + material.GetColor(property).ToString("F3");
                    }
                    Log.LogInfo(line + ".");
                }

                if (renderer is TrailRenderer trail)
                    Log.LogInfo($"[Projectile Effect Diagnostic]   Trail startColor={trail.startColor.ToString("F3")}, endColor={trail.endColor.ToString("F3")}.");
                else if (renderer is LineRenderer lineRenderer)
                    Log.LogInfo($"[Projectile Effect Diagnostic]   Line startColor={lineRenderer.startColor.ToString("F3")}, endColor={lineRenderer.endColor.ToString("F3")}.");
            }

            Log.LogInfo($"[Projectile Effect Diagnostic] ===== End {displayName} =====");
        }

        /// <summary>
        /// Clones the vanilla summon-circle effect under a unique name and recolours every particle
        /// system, its material colours and every light. The clone is registered only if at least
        /// three particle systems and one light were found. The staff's start effect is then
        /// pointed at the clone; a false return makes the Register method stop before the staff is
        /// added.
        /// </summary>
        private static bool InstallStaffCastingEffect(GameObject staffPrefab, string displayName, string uniqueEffectPrefabName, Color shadowColor, Color highlightColor)
        {
            if (staffPrefab == null)
                return false;

            GameObject vanillaEffect = PrefabManager.Instance.GetPrefab(VanillaCastingEffectPrefabName);
            if (vanillaEffect == null)
            {
                Log.LogError($"[Casting Effect Tint] {displayName}: could not find fx_summon_skeleton.");
                return false;
            }

            GameObject effect = PrefabManager.Instance.CreateClonedPrefab(uniqueEffectPrefabName, vanillaEffect);
            if (effect == null)
            {
                Log.LogError($"[Casting Effect Tint] {displayName}: failed to clone the summon-circle effect.");
                return false;
            }

            int tintedParticles = 0;
            foreach (ParticleSystem particle in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particle == null)
                    continue;

                ParticleSystem.MainModule main = particle.main;
                // Two-colour start colours become a random range from shadowColor to
                // highlightColor; any other mode becomes the single highlight colour.
                if (main.startColor.mode == ParticleSystemGradientMode.TwoColors)
                    main.startColor = new ParticleSystem.MinMaxGradient(shadowColor, highlightColor);
                else
                    main.startColor = new ParticleSystem.MinMaxGradient(highlightColor);

                // Colour-over-lifetime and colour-by-speed are replaced only where already
                // enabled, so no module is switched on here.
                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particle.colorOverLifetime;
                if (colorOverLifetime.enabled)
                    colorOverLifetime.color = new ParticleSystem.MinMaxGradient(shadowColor, highlightColor);

                ParticleSystem.ColorBySpeedModule colorBySpeed = particle.colorBySpeed;
                if (colorBySpeed.enabled)
                    colorBySpeed.color = new ParticleSystem.MinMaxGradient(shadowColor, highlightColor);

                ParticleSystemRenderer particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                if (particleRenderer != null)
                {
                    // Material colour properties are set outright to the highlight colour wherever
                    // the shader has them; properties a shader lacks are skipped.
                    foreach (Material material in particleRenderer.materials)
                    {
                        if (material == null)
                            continue;

                        if (material.HasProperty("_Color"))
                            material.SetColor("_Color", highlightColor);
                        if (material.HasProperty("_BaseColor"))
                            material.SetColor("_BaseColor", highlightColor);
                        if (material.HasProperty("_TintColor"))
                            material.SetColor("_TintColor", highlightColor);
                        if (material.HasProperty("_EmissionColor"))
                            material.SetColor("_EmissionColor", highlightColor);
                        if (material.HasProperty("_EmissiveColor"))
                            material.SetColor("_EmissiveColor", highlightColor);
                    }
                }

                tintedParticles++;
            }

            Light[] lights = effect.GetComponentsInChildren<Light>(true);
            int tintedLights = 0;
            foreach (Light light in lights)
            {
                if (light == null)
                    continue;
                light.color = highlightColor;
                tintedLights++;
            }

            // A clone that fails this check is destroyed and never registered, and the staff keeps
            // its vanilla start effect reference.
            if (tintedParticles < 3 || tintedLights == 0)
            {
                Log.LogError($"[Casting Effect Tint] {displayName}: expected all three particle systems and a light; found {tintedParticles} particle systems and {tintedLights} light(s). Effect clone was not installed.");
                Destroy(effect);
                return false;
            }

            // The clone is registered before the staff's reference is swapped to it.
            PrefabManager.Instance.AddPrefab(effect);

            if (!ReplaceStartEffectPrefab(staffPrefab, vanillaEffect, effect))
            {
                Log.LogError($"[Casting Effect Tint] {displayName}: could not isolate and replace the start-effect reference.");
                return false;
            }

            Log.LogInfo($"[Casting Effect Tint] {displayName}: installed isolated prefab '{uniqueEffectPrefabName}'; tinted all {tintedParticles} particle systems, " +
                $"enabled particle color modules, renderer material colors, and {tintedLights} light(s). Cast sound was preserved.");
            return true;
        }

        /// <summary>
        /// Recolours the smoke and embers already attached under the staff's skull node. Unlike
        /// InstallStaffCastingEffect, it copies every material before changing it, so the shared
        /// vanilla materials stay as they were, and it sets emission to shadowColor instead of
        /// highlightColor.
        /// </summary>
        private static void TintStaffAttachedCastingEffects(GameObject staffPrefab, string displayName, Color shadowColor, Color highlightColor)
        {
            if (staffPrefab == null)
                return;

            Transform skull = staffPrefab.transform.Find("attach/fi_vil_combs_props_bone_skull");
            if (skull == null)
            {
                Log.LogWarning($"[Staff Smoke Tint] {displayName}: skull attachment was not found.");
                return;
            }

            ParticleSystem[] particles = skull.GetComponentsInChildren<ParticleSystem>(true);
            int tinted = 0;
            foreach (ParticleSystem particle in particles)
            {
                if (particle == null)
                    continue;

                ParticleSystem.MainModule main = particle.main;
                if (main.startColor.mode == ParticleSystemGradientMode.TwoColors)
                    main.startColor = new ParticleSystem.MinMaxGradient(shadowColor, highlightColor);
                else
                    main.startColor = new ParticleSystem.MinMaxGradient(highlightColor);

                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particle.colorOverLifetime;
                if (colorOverLifetime.enabled)
                    colorOverLifetime.color = new ParticleSystem.MinMaxGradient(shadowColor, highlightColor);

                ParticleSystem.ColorBySpeedModule colorBySpeed = particle.colorBySpeed;
                if (colorBySpeed.enabled)
                    colorBySpeed.color = new ParticleSystem.MinMaxGradient(shadowColor, highlightColor);

                ParticleSystemRenderer particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                if (particleRenderer != null)
                {
                    Material[] sourceMaterials = particleRenderer.sharedMaterials;
                    List<Material> tintedMaterials = new List<Material>();
                    foreach (Material source in sourceMaterials)
                    {
                        // Null materials, materials without a shader and those on Unity's error
                        // shader are left out of the new array, so a renderer can end up with
                        // fewer materials than before.
                        if (source == null || source.shader == null ||
                            string.Equals(source.shader.name, "Hidden/InternalErrorShader", StringComparison.Ordinal))
                            continue;

                        Material copy = new Material(source);
                        copy.name = source.name + " (" + displayName + " smoke)";
                        tintedMaterials.Add(copy);

                        if (copy.HasProperty("_Color"))
                            copy.SetColor("_Color", highlightColor);
                        if (copy.HasProperty("_BaseColor"))
                            copy.SetColor("_BaseColor", highlightColor);
                        if (copy.HasProperty("_TintColor"))
                            copy.SetColor("_TintColor", highlightColor);
                        if (copy.HasProperty("_EmissionColor"))
                            copy.SetColor("_EmissionColor", shadowColor);
                        if (copy.HasProperty("_EmissiveColor"))
                            copy.SetColor("_EmissiveColor", shadowColor);
                    }
                    // sharedMaterials receives a new array holding only the copies; the original
                    // shared materials are not touched.
                    particleRenderer.sharedMaterials = tintedMaterials.ToArray();
                }

                tinted++;
            }

            // Lights under the skull node take the highlight colour; the logged count includes
            // null entries.
            Light[] lights = skull.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                if (light != null)
                    light.color = highlightColor;
            }

            Log.LogInfo($"[Staff Smoke Tint] {displayName}: restored staff-colored smoke/embers on {tinted} particle system(s) and {lights.Length} light(s).");
        }

        /// <summary>
        /// Swaps the start effect of the staff's primary attack for the given
        /// replacement, copying the attack, effect list and entries first so the
        /// vanilla staff keeps its own effect.
        /// </summary>
        private static bool ReplaceStartEffectPrefab(GameObject staffPrefab, GameObject originalPrefab, GameObject replacementPrefab)
        {
            // Every level on the path shared → m_attack → m_startEffect → m_effectPrefabs → entry
            // is copied before any write. The copies are attached back innermost first, so the
            // staff's shared data only sees the new chain once the whole chain is built.
            ItemDrop itemDrop = staffPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                return false;

            object shared = itemDrop.m_itemData.m_shared;
            FieldInfo attackField = FindField(shared.GetType(), "m_attack");
            if (attackField == null)
                return false;

            object attack = attackField.GetValue(shared);
            if (attack == null)
                return false;

            object attackCopy = ShallowCloneObject(attack);
            FieldInfo startEffectField = FindField(attackCopy.GetType(), "m_startEffect");
            if (startEffectField == null)
                return false;

            object startEffect = startEffectField.GetValue(attackCopy);
            if (startEffect == null)
                return false;

            object startEffectCopy = ShallowCloneObject(startEffect);
            FieldInfo effectPrefabsField = FindField(startEffectCopy.GetType(), "m_effectPrefabs");
            if (effectPrefabsField == null)
                return false;

            Array effectPrefabs = effectPrefabsField.GetValue(startEffectCopy) as Array;
            if (effectPrefabs == null)
                return false;

            // The new array keeps the original element type so it can be assigned back to the
            // field. Null entries stay null. Other entries are copied whether or not they match,
            // and only an entry whose m_prefab is the original summon effect has it replaced.
            Array effectPrefabsCopy = Array.CreateInstance(effectPrefabs.GetType().GetElementType(), effectPrefabs.Length);
            bool replaced = false;
            for (int index = 0; index < effectPrefabs.Length; index++)
            {
                object entry = effectPrefabs.GetValue(index);
                if (entry == null)
                    continue;

                object entryCopy = ShallowCloneObject(entry);
                FieldInfo prefabField = FindField(entryCopy.GetType(), "m_prefab");
                if (prefabField != null && (prefabField.GetValue(entryCopy) as Object) == originalPrefab)
                {
                    prefabField.SetValue(entryCopy, replacementPrefab);
                    replaced = true;
                }
                effectPrefabsCopy.SetValue(entryCopy, index);
            }

            // If no entry referred to the vanilla effect, nothing is written back and the caller
            // logs a failure.
            if (!replaced)
                return false;

            effectPrefabsField.SetValue(startEffectCopy, effectPrefabsCopy);
            startEffectField.SetValue(attackCopy, startEffectCopy);
            attackField.SetValue(shared, attackCopy);
            return true;
        }

        /// <summary>
        /// MemberwiseClone is protected, so it is invoked through reflection; it copies fields one
        /// level deep. Value types already arrive as a boxed copy from FieldInfo.GetValue and are
        /// returned as they are.
        /// </summary>
        private static object ShallowCloneObject(object source)
        {
            if (source == null)
                return null;
            if (source.GetType().IsValueType)
                return source;
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, null);
        }

        /// <summary>
        /// Hides the vanilla skull's MeshRenderer and parents a copy of the custom model under the
        /// same node, so the staff's attach transform, animation and particle children stay as they
        /// were. With worldPositionStays false the copy keeps the model's own local pose relative
        /// to the skull node, and the given offsets are applied on top of it.
        /// </summary>
        private bool ReplaceStaffSkullVisual(GameObject staffPrefab, GameObject skullModel, string visualName, string displayName, Vector3 localPositionOffset, Vector3 localRotationOffset)
        {
            if (staffPrefab == null || skullModel == null)
            {
                Log.LogError($"{displayName} skull visual replacement skipped: staff prefab or custom skull model is missing.");
                return false;
            }

            Transform skull = staffPrefab.transform.Find("attach/fi_vil_combs_props_bone_skull");
            if (skull == null)
            {
                Log.LogError($"Could not find the expected SpiritCaller skull attachment path for {displayName}: attach/fi_vil_combs_props_bone_skull");
                return false;
            }

            MeshRenderer originalRenderer = skull.GetComponent<MeshRenderer>();
            if (originalRenderer == null)
            {
                Log.LogError($"The SpiritCaller skull attachment for {displayName} has no MeshRenderer to replace.");
                return false;
            }

            originalRenderer.enabled = false;
            GameObject visual = Instantiate(skullModel, skull, false);
            if (visual == null)
            {
                // The vanilla renderer is shown again if instantiation fails, so a failed attempt
                // leaves the staff looking as before.
                originalRenderer.enabled = true;
                Log.LogError($"Unity failed to instantiate the custom {displayName} skull model.");
                return false;
            }

            visual.name = visualName;
            visual.transform.localPosition += localPositionOffset;
            // The offset rotation is multiplied on the right, so it turns the model about its own
            // local axes; for the Boar, (0, 180, -10) is half a turn about local y plus -10
            // degrees about local z.
            visual.transform.localRotation = visual.transform.localRotation * Quaternion.Euler(localRotationOffset);
            Log.LogInfo($"Installed custom {displayName} skull visual under the original SpiritCaller skull attachment. Vanilla attach transform, animation, and existing casting effects were preserved.");
            return true;
        }

        /// <summary>
        /// Builds the Boar summon and its staff. The spirit is cloned from Boar_spiritcaller,
        /// renamed, tied to Nature Magic, tinted and registered. A staff cloned from
        /// StaffSpiritCaller then gets a projectile that spawns only that spirit, four quality
        /// levels, tinted smoke, a custom skull, its own start effect and an icon. Any failed step
        /// returns before ItemManager.AddItem, which leaves the spirit prefab registered but no
        /// staff.
        /// </summary>
        private void RegisterSpiritOfTheBoar()
        {
            // Unsubscribing first makes this run once, even if Jotunn raises the event again or
            // the body below throws.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSpiritOfTheBoar;

            try
            {
                GameObject vanillaSpirit = PrefabManager.Instance.GetPrefab(VanillaBoarSpiritPrefabName);
                if (vanillaSpirit == null)
                {
                    Log.LogError("Could not find vanilla spirit prefab: " + VanillaBoarSpiritPrefabName);
                    return;
                }

                GameObject spirit = PrefabManager.Instance.CreateClonedPrefab(BoarSpiritPrefabName, vanillaSpirit);
                if (spirit == null)
                {
                    Log.LogError("Failed to clone the vanilla boar spirit.");
                    return;
                }

                Character character = spirit.GetComponent<Character>();
                if (character != null)
                    character.m_name = "$jc_spiritboar_name";

                Tameable tameable = spirit.GetComponent<Tameable>();
                if (tameable == null)
                {
                    Log.LogWarning("The cloned Boar spirit has no Tameable component. Owner-based summon limits and dismissal may not work.");
                }
                else
                {
                    // The log line below describes this as the owner skill that receives XP from
                    // this spirit.
                    tameable.m_levelUpOwnerSkill = NatureMagicSkillType;
                    Log.LogInfo("Configured Spirit of the Boar to award owner skill XP to: " + NatureMagicSkillType);
                }

                // The spirit is tinted at strength 1, so its base colours take the target colour
                // fully; the staff further down uses strength 0.82.
                TintPrefab(spirit, new Color(0.1f, 1f, 0.22f, 1f), new Color(0.08f, 0.72f, 0.16f, 1f), 1f);
                // The handler is added on the prefab, so every spawned copy carries it from the
                // start; vanilla skeletons and SpiritCaller spirits get theirs at Awake through
                // PassThroughCollisionCharacterAwakePatch.
                if (spirit.GetComponent<CompanionCollisionHandler>() == null)
                    spirit.AddComponent<CompanionCollisionHandler>();
                // The spirit is registered before the staff is built because the projectile's
                // SpawnAbility will point at it.
                PrefabManager.Instance.AddPrefab(spirit);

                ItemConfig itemConfig = new ItemConfig
                {
                    Name = "$item_jc_spiritboar",
                    Description = "$item_jc_spiritboar_desc",
                    CraftingStation = "piece_workbench",
                    RepairStation = "piece_workbench",
                    MinStationLevel = 1
                };
                // Arguments are item, amount to craft and amount per upgrade level; the trophy (0
                // per level) is needed only to craft, while the other materials are also needed
                // for upgrades.
                itemConfig.AddRequirement("TrophyBoar", 1, 0);
                itemConfig.AddRequirement("Wood", 10, 2);
                itemConfig.AddRequirement("Resin", 5, 1);
                itemConfig.AddRequirement("LeatherScraps", 5, 1);

                // CustomItem clones StaffSpiritCaller under the new prefab name; ItemPrefab and
                // ItemDrop are checked because every later step edits them.
                CustomItem staff = new CustomItem(BoarStaffPrefabName, VanillaStaffPrefabName, itemConfig);
                if (staff.ItemPrefab == null || staff.ItemDrop == null)
                {
                    Log.LogError("Jotunn did not create the Spirit of the Boar staff item.");
                    return;
                }

                // The projectile comes first: if it cannot be set to spawn only this spirit,
                // nothing visual is changed and the staff is never registered.
                if (!ConfigureBoarStaffProjectile(staff.ItemPrefab, spirit))
                {
                    Log.LogError("Could not configure the Boar staff's summon projectile. Staff was not registered.");
                    return;
                }

                // Four quality levels line up with the 1..4 clamps in
                // GetCompanionCapacityForQuality and in the Great Bear lifetime call.
                staff.ItemDrop.m_itemData.m_shared.m_maxQuality = 4;
                TintPrefab(staff.ItemPrefab, new Color(0.28f, 0.96f, 0.2f, 1f), new Color(0.12f, 0.58f, 0.06f, 1f), 0.82f);
                // The darker colour is passed as shadow and the lighter one as highlight, the same
                // order InstallStaffCastingEffect takes below.
                TintStaffAttachedCastingEffects(staff.ItemPrefab, "Spirit of the Boar", new Color(0.12f, 0.58f, 0.06f, 1f), new Color(0.28f, 0.96f, 0.2f, 1f));

                // Both offsets are local to the skull node: the model drops 0.1 m on y, turns 180
                // degrees about y and, for the Boar only, tilts -10 degrees about z.
                if (!ReplaceStaffSkullVisual(staff.ItemPrefab, spiritBoarSkullModel, "JC_SpiritBoarSkullVisual", "Spirit of the Boar", new Vector3(0f, -0.1f, 0f), new Vector3(0f, 180f, -10f)))
                {
                    Log.LogError("Could not install the custom Boar skull visual. Staff was not registered.");
                    return;
                }

                if (!InstallStaffCastingEffect(staff.ItemPrefab, "Spirit of the Boar", BoarCastingEffectPrefabName, new Color(0.08f, 0.55f, 0.12f, 1f), new Color(0.35f, 1f, 0.35f, 1f)))
                    return;

                // Diagnostics run on the fully configured staff, after the start effect has been
                // swapped.
                LogStaffAttackEffectDiagnostics(staff.ItemPrefab, "Spirit of the Boar");
                LogStaffCastingEffectDiagnostics(staff.ItemPrefab, "Spirit of the Boar");

                if (!ApplyStaffIcon(staff.ItemDrop, spiritBoarStaffIcon, "Spirit of the Boar"))
                    return;

                // A false return means Jotunn refused the item; only then is the rejection logged.
                if (ItemManager.Instance.AddItem(staff))
                {
                    Log.LogInfo("Registered Spirit of the Boar. Prefab: " + BoarStaffPrefabName);
                    Log.LogInfo("Spirit prefab: " + BoarSpiritPrefabName);
                    Log.LogInfo("Workbench recipe and per-quality upgrade requirements registered.");
                }
                else
                {
                    Log.LogError("Jotunn ItemManager rejected " + BoarStaffPrefabName);
                }
            }
            catch (Exception exception)
            {
                Log.LogError($"Failed to register Spirit of the Boar: {exception}");
            }
        }

        /// <summary>
        /// Same sequence as the Boar registration, with the Wolf spirit, recipe and colours; the
        /// projectile's stamina cost comes from wolfStaminaCost.
        /// </summary>
        private void RegisterSpiritOfTheWolf()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSpiritOfTheWolf;

            try
            {
                GameObject vanillaSpirit = PrefabManager.Instance.GetPrefab(VanillaWolfSpiritPrefabName);
                if (vanillaSpirit == null)
                {
                    Log.LogError("Could not find vanilla spirit prefab: " + VanillaWolfSpiritPrefabName);
                    return;
                }

                GameObject spirit = PrefabManager.Instance.CreateClonedPrefab(WolfSpiritPrefabName, vanillaSpirit);
                if (spirit == null)
                {
                    Log.LogError("Failed to clone the vanilla wolf spirit.");
                    return;
                }

                Character character = spirit.GetComponent<Character>();
                if (character != null)
                    character.m_name = "$jc_spiritwolf_name";

                Tameable tameable = spirit.GetComponent<Tameable>();
                if (tameable == null)
                {
                    Log.LogWarning("The cloned Wolf spirit has no Tameable component. Owner-based summon limits and dismissal may not work.");
                }
                else
                {
                    tameable.m_levelUpOwnerSkill = NatureMagicSkillType;
                    Log.LogInfo("Configured Spirit of the Wolf to award owner skill XP to: " + NatureMagicSkillType);
                }

                TintPrefab(spirit, new Color(0.12f, 0.48f, 1f, 1f), new Color(0.08f, 0.32f, 1f, 1f), 1f);
                if (spirit.GetComponent<CompanionCollisionHandler>() == null)
                    spirit.AddComponent<CompanionCollisionHandler>();
                PrefabManager.Instance.AddPrefab(spirit);

                ItemConfig itemConfig = new ItemConfig
                {
                    Name = "$item_jc_spiritwolf",
                    Description = "$item_jc_spiritwolf_desc",
                    CraftingStation = "piece_workbench",
                    RepairStation = "piece_workbench",
                    MinStationLevel = 1
                };
                // Wolf recipe: the trophy to craft only, Obsidian at 2 per upgrade level, fangs
                // and pelts at 1.
                itemConfig.AddRequirement("TrophyWolf", 1, 0);
                itemConfig.AddRequirement("Obsidian", 10, 2);
                itemConfig.AddRequirement("WolfFang", 5, 1);
                itemConfig.AddRequirement("WolfPelt", 5, 1);

                CustomItem staff = new CustomItem(WolfStaffPrefabName, VanillaStaffPrefabName, itemConfig);
                if (staff.ItemPrefab == null || staff.ItemDrop == null)
                {
                    Log.LogError("Jotunn did not create the Spirit of the Wolf staff item.");
                    return;
                }

                if (!ConfigureWolfStaffProjectile(staff.ItemPrefab, spirit))
                {
                    Log.LogError("Could not configure the Wolf staff's summon projectile. Staff was not registered.");
                    return;
                }

                staff.ItemDrop.m_itemData.m_shared.m_maxQuality = 4;
                TintPrefab(staff.ItemPrefab, new Color(0.18f, 0.55f, 1f, 1f), new Color(0.08f, 0.3f, 0.95f, 1f), 0.82f);
                TintStaffAttachedCastingEffects(staff.ItemPrefab, "Spirit of the Wolf", new Color(0.08f, 0.3f, 0.95f, 1f), new Color(0.18f, 0.55f, 1f, 1f));

                // The Wolf skull gets the 180 degree turn and the 0.1 m drop, without the Boar's
                // extra z tilt.
                if (!ReplaceStaffSkullVisual(staff.ItemPrefab, spiritWolfSkullModel, "JC_SpiritWolfSkullVisual", "Spirit of the Wolf", new Vector3(0f, -0.1f, 0f), new Vector3(0f, 180f, 0f)))
                {
                    Log.LogError("Could not install the custom Wolf skull visual. Staff was not registered.");
                    return;
                }

                if (!InstallStaffCastingEffect(staff.ItemPrefab, "Spirit of the Wolf", WolfCastingEffectPrefabName, new Color(0.08f, 0.25f, 0.8f, 1f), new Color(0.3f, 0.7f, 1f, 1f)))
                    return;

                LogStaffAttackEffectDiagnostics(staff.ItemPrefab, "Spirit of the Wolf");
                LogStaffCastingEffectDiagnostics(staff.ItemPrefab, "Spirit of the Wolf");

                if (!ApplyStaffIcon(staff.ItemDrop, spiritWolfStaffIcon, "Spirit of the Wolf"))
                    return;

                if (ItemManager.Instance.AddItem(staff))
                {
                    Log.LogInfo("Registered Spirit of the Wolf. Prefab: " + WolfStaffPrefabName);
                    Log.LogInfo("Spirit prefab: " + WolfSpiritPrefabName);
                    Log.LogInfo("Workbench recipe and per-quality upgrade requirements registered.");
                }
                else
                {
                    Log.LogError("Jotunn ItemManager rejected " + WolfStaffPrefabName);
                }
            }
            catch (Exception exception)
            {
                Log.LogError($"Failed to register Spirit of the Wolf: {exception}");
            }
        }

        /// <summary>
        /// Like the Boar and Wolf registrations, but cloned from Bjorn_spiritcaller, with the
        /// spirit's faction forced to Players and a GreatBearSummonLifetime component added; its
        /// projectile's stamina cost is a fixed 20 instead of a config value.
        /// </summary>
        private void RegisterSpiritOfTheGreatBear()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSpiritOfTheGreatBear;

            try
            {
                GameObject basisSpirit = PrefabManager.Instance.GetPrefab(VanillaBearSpiritPrefabName);
                if (basisSpirit == null)
                {
                    Log.LogError("Could not find the custom Spirit Bear basis prefab: " + VanillaBearSpiritPrefabName);
                    return;
                }

                GameObject spirit = PrefabManager.Instance.CreateClonedPrefab(BearSpiritPrefabName, basisSpirit);
                if (spirit == null)
                {
                    Log.LogError("Failed to clone Bjorn_spiritcaller for the Great Bear summon.");
                    return;
                }

                Character character = spirit.GetComponent<Character>();
                if (character != null)
                {
                    character.m_name = "$jc_spiritbear_name";
                    // The faction is set only on the Bear clone; the Boar and Wolf clones keep
                    // whatever faction their vanilla source has.
                    character.m_faction = Character.Faction.Players;
                }

                Tameable tameable = spirit.GetComponent<Tameable>();
                if (tameable == null)
                {
                    Log.LogWarning("Spirit Bear clone has no Tameable component; owner binding may fail.");
                }
                else
                {
                    tameable.m_levelUpOwnerSkill = NatureMagicSkillType;
                    Log.LogInfo("Configured Spirit of the Great Bear to award owner skill XP to: " + NatureMagicSkillType);
                }

                TintPrefab(spirit, new Color(1f, 0.55f, 0.1f, 1f), new Color(1f, 0.32f, 0.04f, 1f), 0.9f);
                if (spirit.GetComponent<CompanionCollisionHandler>() == null)
                    spirit.AddComponent<CompanionCollisionHandler>();
                // Added on the prefab so each spawned bear has one; CompanionNatureMagicStatsPatch
                // calls its Begin with the staff quality when the bear is commanded.
                if (spirit.GetComponent<GreatBearSummonLifetime>() == null)
                    spirit.AddComponent<GreatBearSummonLifetime>();
                PrefabManager.Instance.AddPrefab(spirit);

                ItemConfig itemConfig = new ItemConfig
                {
                    Name = "$item_jc_spiritbear",
                    Description = "$item_jc_spiritbear_desc",
                    CraftingStation = "piece_workbench",
                    RepairStation = "piece_workbench",
                    MinStationLevel = 1
                };
                // Bear recipe: the trophy to craft only; Iron, Bloodbag and SurtlingCore take 5
                // each to craft and 2 per upgrade level.
                itemConfig.AddRequirement("TrophyBjorn", 1, 0);
                itemConfig.AddRequirement("Iron", 5, 2);
                itemConfig.AddRequirement("Bloodbag", 5, 2);
                itemConfig.AddRequirement("SurtlingCore", 5, 2);

                CustomItem staff = new CustomItem(BearStaffPrefabName, VanillaStaffPrefabName, itemConfig);
                if (staff.ItemPrefab == null || staff.ItemDrop == null)
                {
                    Log.LogError("Jotunn did not create the Spirit of the Great Bear staff item.");
                    return;
                }

                if (!ConfigureGreatBearStaffProjectile(staff.ItemPrefab, spirit))
                {
                    Log.LogError("Could not configure the Great Bear summon projectile; staff was not registered.");
                    return;
                }

                staff.ItemDrop.m_itemData.m_shared.m_maxQuality = 4;
                TintPrefab(staff.ItemPrefab, new Color(1f, 0.55f, 0.1f, 1f), new Color(1f, 0.32f, 0.04f, 1f), 0.82f);
                TintStaffAttachedCastingEffects(staff.ItemPrefab, "Spirit of the Bear", new Color(1f, 0.32f, 0.04f, 1f), new Color(1f, 0.55f, 0.1f, 1f));

                if (!ReplaceStaffSkullVisual(staff.ItemPrefab, spiritBearSkullModel, "JC_SpiritBearSkullVisual", "Spirit of the Great Bear", new Vector3(0f, -0.1f, 0f), new Vector3(0f, 180f, 0f)))
                {
                    Log.LogError("Could not install the custom Bear skull visual. Staff was not registered.");
                    return;
                }

                if (!InstallStaffCastingEffect(staff.ItemPrefab, "Spirit of the Great Bear", BearCastingEffectPrefabName, new Color(0.85f, 0.25f, 0.02f, 1f), new Color(1f, 0.7f, 0.18f, 1f)))
                    return;

                LogStaffAttackEffectDiagnostics(staff.ItemPrefab, "Spirit of the Great Bear");
                LogStaffCastingEffectDiagnostics(staff.ItemPrefab, "Spirit of the Great Bear");

                if (!ApplyStaffIcon(staff.ItemDrop, spiritBearStaffIcon, "Spirit of the Great Bear"))
                    return;

                if (ItemManager.Instance.AddItem(staff))
                    Log.LogInfo("Registered Spirit of the Great Bear. Workbench Tier 1; base recipe TrophyBjorn x1, Iron x5, Bloodbag x5, SurtlingCore x5; upgrades use 2/4/8 of each material.");
                else
                    Log.LogError("Jotunn ItemManager rejected " + BearStaffPrefabName);
            }
            catch (Exception exception)
            {
                Log.LogError($"Failed to register Spirit of the Great Bear: {exception}");
            }
        }

        /// <summary>
        /// Swaps the Bear staff's attack projectile for a registered clone whose SpawnAbility
        /// spawns only the bear, then zeroes the eitr cost and sets stamina to 20. Unlike the Boar
        /// and Wolf versions it returns false without logging, and the caller writes the log line.
        /// </summary>
        private bool ConfigureGreatBearStaffProjectile(GameObject staffPrefab, GameObject bearSpirit)
        {
            ItemDrop itemDrop = staffPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                return false;

            object shared = itemDrop.m_itemData.m_shared;
            FieldInfo attackField = FindField(shared.GetType(), "m_attack");
            object attack = attackField != null ? attackField.GetValue(shared) : null;
            if (attack == null)
                return false;

            FieldInfo projectileField = FindField(attack.GetType(), "m_attackProjectile");
            GameObject vanillaProjectile = projectileField != null ? projectileField.GetValue(attack) as GameObject : null;
            if (vanillaProjectile == null)
                return false;

            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(BearProjectilePrefabName, vanillaProjectile);
            if (projectile == null)
                return false;

            LogProjectileEffectDiagnostics(projectile, "Great Bear");

            SpawnAbility spawnAbility = projectile.GetComponentInChildren<SpawnAbility>(true);
            if (spawnAbility == null)
                return false;

            // Replacing the whole array leaves this one prefab as the only spawn choice.
            spawnAbility.m_spawnPrefab = new[] { bearSpirit };
            PrefabManager.Instance.AddPrefab(projectile);
            // The clone is registered first, then the attack's projectile field is pointed at it.
            projectileField.SetValue(attack, projectile);
            // These are only the starting values on the item; CompanionNatureMagicCostPatch sets
            // the cost fields again on every cast.
            SetFloatField(attack, "m_attackEitr", 0f);
            SetFloatField(attack, "m_attackStamina", 20f);
            Log.LogInfo("Configured Great Bear projectile to spawn only " + BearSpiritPrefabName + ".");
            return true;
        }

        /// <summary>
        /// Same steps as the Boar version, with each failure logged. The stamina cost comes from
        /// wolfStaminaCost, and a missing m_attackStamina field only warns, because the projectile
        /// is already in place by then.
        /// </summary>
        private bool ConfigureWolfStaffProjectile(GameObject staffPrefab, GameObject wolfSpirit)
        {
            ItemDrop itemDrop = staffPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                Log.LogError("Wolf Spirit Caller clone is missing its ItemDrop/SharedData.");
                return false;
            }

            object shared = itemDrop.m_itemData.m_shared;
            FieldInfo attackField = FindField(shared.GetType(), "m_attack");
            if (attackField == null)
            {
                Log.LogError("Could not locate ItemDrop.SharedData.m_attack for the Wolf staff.");
                return false;
            }

            object attack = attackField.GetValue(shared);
            if (attack == null)
            {
                Log.LogError("The cloned Wolf Spirit Caller has no primary attack data.");
                return false;
            }

            FieldInfo projectileField = FindField(attack.GetType(), "m_attackProjectile");
            if (projectileField == null)
            {
                Log.LogError("Could not locate the Wolf Spirit Caller attack projectile field.");
                return false;
            }

            GameObject vanillaProjectile = projectileField.GetValue(attack) as GameObject;
            if (vanillaProjectile == null)
            {
                Log.LogError("The vanilla Wolf Spirit Caller projectile is null or is not a GameObject.");
                return false;
            }

            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(WolfProjectilePrefabName, vanillaProjectile);
            if (projectile == null)
            {
                Log.LogError("Failed to clone the vanilla Spirit Caller projectile for the Wolf.");
                return false;
            }

            LogProjectileEffectDiagnostics(projectile, "Spirit of the Wolf");

            SpawnAbility spawnAbility = projectile.GetComponentInChildren<SpawnAbility>(true);
            if (spawnAbility == null)
            {
                Log.LogError("The Wolf Spirit Caller projectile clone does not contain a SpawnAbility component.");
                return false;
            }

            spawnAbility.m_spawnPrefab = new[] { wolfSpirit };
            PrefabManager.Instance.AddPrefab(projectile);
            projectileField.SetValue(attack, projectile);
            SetFloatField(attack, "m_attackEitr", 0f);

            if (!SetFloatField(attack, "m_attackStamina", wolfStaminaCost.Value))
                Log.LogWarning("Could not find m_attackStamina on the Wolf Spirit Caller attack data.");

            Log.LogInfo("Configured the Wolf staff projectile to spawn only " + WolfSpiritPrefabName + ".");
            return true;
        }

        /// <summary>
        /// Reaches m_attack and m_attackProjectile through FindField, clones the projectile under
        /// BoarProjectilePrefabName, makes its SpawnAbility spawn only the Boar spirit, registers
        /// it, points the attack at it, and sets the eitr cost to 0 and stamina to the configured
        /// value. Each failure logs its reason and returns false before the attack is changed.
        /// </summary>
        private bool ConfigureBoarStaffProjectile(GameObject staffPrefab, GameObject boarSpirit)
        {
            ItemDrop itemDrop = staffPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                Log.LogError("Spirit Caller clone is missing its ItemDrop/SharedData.");
                return false;
            }

            object shared = itemDrop.m_itemData.m_shared;
            FieldInfo attackField = FindField(shared.GetType(), "m_attack");
            if (attackField == null)
            {
                Log.LogError("Could not locate ItemDrop.SharedData.m_attack.");
                return false;
            }

            object attack = attackField.GetValue(shared);
            if (attack == null)
            {
                Log.LogError("The cloned Spirit Caller has no primary attack data.");
                return false;
            }

            FieldInfo projectileField = FindField(attack.GetType(), "m_attackProjectile");
            if (projectileField == null)
            {
                Log.LogError("Could not locate the Spirit Caller attack projectile field.");
                return false;
            }

            // Read as object first so the error can name the actual type when it is not a
            // GameObject.
            object projectileValue = projectileField.GetValue(attack);
            GameObject vanillaProjectile = projectileValue as GameObject;
            if (vanillaProjectile == null)
            {
                Log.LogError("The vanilla Spirit Caller attack projectile is null or is not a GameObject. Actual type: " +
                    (projectileValue == null ? "<null>" : projectileValue.GetType().FullName));
                return false;
            }

            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(BoarProjectilePrefabName, vanillaProjectile);
            if (projectile == null)
            {
                Log.LogError("Failed to clone the vanilla Spirit Caller projectile.");
                return false;
            }

            LogProjectileEffectDiagnostics(projectile, "Spirit of the Boar");

            SpawnAbility spawnAbility = projectile.GetComponentInChildren<SpawnAbility>(true);
            if (spawnAbility == null)
            {
                Log.LogError("The Spirit Caller projectile clone does not contain a SpawnAbility component.");
                return false;
            }

            spawnAbility.m_spawnPrefab = new[] { boarSpirit };
            PrefabManager.Instance.AddPrefab(projectile);
            projectileField.SetValue(attack, projectile);
            SetFloatField(attack, "m_attackEitr", 0f);

            if (!SetFloatField(attack, "m_attackStamina", boarStaminaCost.Value))
                Log.LogWarning("Could not find m_attackStamina on the Spirit Caller attack data. The configured stamina cost was not applied; please send the BepInEx log.");

            Log.LogInfo("Configured the Boar staff projectile to spawn only " + BoarSpiritPrefabName + ".");
            return true;
        }
        #endregion

		#region Staff, Summon, Stamina and Visual Configuration
		/// <summary>
		/// Yields true while the config entry is unbound, matching that entry's default; the two
		/// properties below yield false in the same case, matching theirs.
		/// </summary>
		internal static bool IsJordsCompanionPlayerPassable =>
			cyvaViaSpiritsPassable == null || cyvaViaSpiritsPassable.Value;

		internal static bool IsVanillaSkelletPlayerPassable =>
			vanillaSkelletsPassable != null && vanillaSkelletsPassable.Value;

		internal static bool IsSpiritCallerPlayerPassable =>
			spiritCallerCompanionsPassable != null && spiritCallerCompanionsPassable.Value;

		/// <summary>
		/// Strips the "(Clone)" suffix and any spaces before it, so "Skeleton (Clone)" and
		/// "Skeleton(Clone)" both give "Skeleton"; null or empty input gives an empty string.
		/// </summary>
		internal static string NormalizePrefabName(string objectName)
		{
			if (string.IsNullOrEmpty(objectName))
				return string.Empty;
			if (objectName.EndsWith("(Clone)", StringComparison.Ordinal))
				objectName = objectName.Substring(0, objectName.Length - "(Clone)".Length).TrimEnd();
			return objectName;
		}

		/// <summary>
		/// Exact, case-sensitive match against the 16 vanilla skeleton names for which
		/// PassThroughCollisionCharacterAwakePatch adds the collision handler.
		/// </summary>
		internal static bool IsVanillaSkelletPrefabForCollision(string prefabName)
		{
			switch (prefabName)
			{
				case "Skeleton":
				case "Skeleton_NoArcher":
				case "Skeleton_Friendly":
				case "Skeleton_Poison":
				case "Skeleton_Rancid":
				case "Skeleton_aspect":
				case "Skeleton_Hildir":
				case "Skeleton_Swamps":
				case "Skeleton_Elite":
				case "Skeleton_Hildir_nochest":
				case "Skeleton_Meadows":
				case "Skeleton_Meadows_noarcher":
				case "Skeleton_Mountains":
				case "Skeleton_DeepNorth":
				case "Skeleton_Mountains_noarcher":
				case "Skeleton_Swamps_noarcher":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Ordinal match against the four vanilla SpiritCaller spirits; the custom clones are not
		/// listed because their prefabs already carry the handler.
		/// </summary>
		internal static bool IsSpiritCallerPrefabForCollision(string prefabName)
		{
			return string.Equals(prefabName, VanillaBoarSpiritPrefabName, StringComparison.Ordinal) ||
				string.Equals(prefabName, VanillaWolfSpiritPrefabName, StringComparison.Ordinal) ||
				string.Equals(prefabName, VanillaBearSpiritPrefabName, StringComparison.Ordinal) ||
				string.Equals(prefabName, VanillaMooseSpiritPrefabName, StringComparison.Ordinal);
		}

		/// <summary>
		/// Keeps owned summons with the local player across teleports. At departure,
		/// owned companions near the player are claimed and given a temporary travel
		/// expiry in their ZDO; while it is set, summon cleanup and follow-target
		/// restoration are skipped. When the teleport finishes they are moved beside
		/// the player and the marker is cleared.
		/// </summary>
		private static class PortalTravel
		{
			/// <summary>
			/// One trip in progress: the local player, where they stood at departure, a deadline in
			/// unscaled time, and the ZDO ids of the companions gathered for the trip.
			/// </summary>
			private sealed class Journey
			{
				public Player Player;
				public Vector3 Origin;
				public float Deadline;
				public readonly List<ZDOID> Companions = new List<ZDOID>();
			}

			/// <summary>
			/// Per-ZDO marker holding a network-time tick count. While it is greater than the
			/// current network time, the two Tameable prefixes below skip summon cleanup and
			/// saved-follow restoration; zero means no protection.
			/// </summary>
			private const string TravelUntilKey = "JC_PortalTravelUntil";
			private const float GatherRadius = CompanionRecoveryDistance;
			private const float TravelTimeoutSeconds = 60f;
			/// <summary>
			/// Only one journey exists at a time; a new Begin cancels the previous one first.
			/// </summary>
			private static Journey journey;

			/// <summary>
			/// ZNet's time in ticks (100 ns units), or 0 before ZNet exists; markers are compared
			/// against this network time, not local game time.
			/// </summary>
			private static long NetworkTicks()
			{
				return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
			}

			/// <summary>
			/// Called after a successful TeleportTo by the local player. It builds a pending
			/// Journey, gathers owned summons within 50 m and keeps the journey only if at least
			/// one was gathered.
			/// </summary>
			public static void Begin(Player player, bool distantTeleport)
			{
				if (player == null || player != Player.m_localPlayer || ZDOMan.instance == null || ZNetScene.instance == null)
					return;

				// A teleport started while another is still pending clears the earlier journey's
				// markers before anything new is gathered.
				if (journey != null)
					Cancel("a new teleport began before the previous trip completed");

				// The deadline uses unscaled time, so the 60 s runs on real time whatever the time
				// scale.
				Journey pending = new Journey
				{
					Player = player,
					Origin = player.transform.position,
					Deadline = Time.unscaledTime + TravelTimeoutSeconds
				};
				// An empty player name returns here without keeping a journey; the markers of any
				// cancelled earlier journey have already been cleared.
				string playerName = player.GetPlayerName();
				if (string.IsNullOrEmpty(playerName))
					return;

				// Only summons of these prefabs whose follow target is this player are gathered.
				GatherPrefab(pending, player, playerName, BoarSpiritPrefabName);
				GatherPrefab(pending, player, playerName, WolfSpiritPrefabName);
				// 18 skeleton names, including two Skeleton_Friendly variants that the recovery
				// and collision lists do not contain.
				string[] vanillaSkeletonPrefabs = new string[]
				{
					"Skeleton_Friendly", "Skeleton_Friendly_NoArcher", "Skeleton_Friendly_Archer",
					"Skeleton", "Skeleton_NoArcher", "Skeleton_Poison", "Skeleton_Rancid",
					"Skeleton_Elite", "Skeleton_aspect", "Skeleton_Hildir",
					"Skeleton_Hildir_nochest", "Skeleton_Meadows", "Skeleton_Meadows_noarcher",
					"Skeleton_Mountains", "Skeleton_Mountains_noarcher", "Skeleton_Swamps",
					"Skeleton_Swamps_noarcher", "Skeleton_DeepNorth"
				};
				for (int i = 0; i < vanillaSkeletonPrefabs.Length; i++)
					GatherPrefab(pending, player, playerName, vanillaSkeletonPrefabs[i]);
				GatherPrefab(pending, player, playerName, VanillaBoarSpiritPrefabName);
				GatherPrefab(pending, player, playerName, VanillaWolfSpiritPrefabName);
				GatherPrefab(pending, player, playerName, VanillaBearSpiritPrefabName);
				GatherPrefab(pending, player, playerName, VanillaMooseSpiritPrefabName);

				// With nothing gathered no journey is kept, so Finish and CheckTimeout have
				// nothing to do for this teleport.
				if (pending.Companions.Count == 0)
				{
					Log.LogDebug($"Portal travel: no owned summons found within {GatherRadius}m.");
					return;
				}

				journey = pending;
				Log.LogInfo($"Portal travel started ({(distantTeleport ? "portal/distant" : "short/dungeon")}): " +
					$"secured {pending.Companions.Count} existing Velsatix, skeleton, and SpiritCaller summon(s) for {playerName}.");
			}

			/// <summary>
			/// Adds every live follower of ownerName within 50 m to the journey, takes ownership of
			/// its ZDO, writes the travel marker and forces a send so other peers receive the
			/// marker.
			/// </summary>
			private static void GatherPrefab(Journey pending, Player player, string ownerName, string prefabName)
			{
				List<ZDO> zdos = new List<ZDO>();
				int skip = 0;
				try
				{
					while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, zdos, ref skip))
					{
					}
				}
				catch (Exception exception)
				{
					Log.LogError($"Portal travel: failed scanning {prefabName} ZDOs: {exception}");
					return;
				}

				// The marker value is the current network ticks plus 60 s, that is plus
				// 600,000,000 ticks, computed once for all ZDOs of this prefab.
				long until = NetworkTicks() + TimeSpan.FromSeconds(TravelTimeoutSeconds).Ticks;
				foreach (ZDO zdo in zdos)
				{
					// A ZDO with no stored health reads as 1 and counts as alive; only a stored
					// value of 0 or less excludes it.
					if (zdo == null || !zdo.IsValid() || zdo.GetString(ZDOVars.s_follow, "") != ownerName || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
						continue;
					float distance = Vector3.Distance(zdo.GetPosition(), player.transform.position);
					if (distance > GatherRadius)
					{
						Log.LogDebug($"Portal travel: leaving {prefabName} outside gather radius ({distance:0.0}m).");
						continue;
					}
					if (pending.Companions.Contains(zdo.m_uid))
						continue;

					GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
					ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
					// A loaded creature claims ownership through its ZNetView; an unloaded one has
					// its ZDO owner set to this session directly.
					if (view != null && view.IsValid())
						view.ClaimOwnership();
					else
						zdo.SetOwner(ZDOMan.GetSessionID());

					zdo.Set(TravelUntilKey, until);
					ZDOMan.instance.ForceSendZDO(zdo.m_uid);
					pending.Companions.Add(zdo.m_uid);
				}
			}

			/// <summary>
			/// True only for a valid networked Tameable whose marker still lies in the future;
			/// anything else, including a missing ZNet, is unprotected and the vanilla method runs.
			/// </summary>
			public static bool IsProtectedFromSummonCleanup(Tameable tameable)
			{
				if (tameable == null || ZNet.instance == null)
					return false;
				ZNetView view = tameable.GetComponent<ZNetView>();
				if (view == null || !view.IsValid())
					return false;
				ZDO zdo = view.GetZDO();
				return zdo != null && zdo.GetLong(TravelUntilKey, 0L) > NetworkTicks();
			}

			/// <summary>
			/// Runs when UpdateTeleport sees this player's teleport end. The journey is cleared
			/// first, so this runs once per journey. A dead player, or one still within 2 m of the
			/// departure point, means the teleport went nowhere: markers are cleared and companions
			/// stay put.
			/// </summary>
			public static void Finish(Player player)
			{
				if (journey == null || player == null || journey.Player != player)
					return;

				Journey pending = journey;
				journey = null;
				if (player.IsDead() || Vector3.Distance(player.transform.position, pending.Origin) <= 2f)
				{
					ClearTravelMarkers(pending);
					Log.LogWarning("Portal travel: teleport did not move the player; companions remain at their departure location.");
					return;
				}

				// All companions are placed at the same point, 0.15 m above the player, facing the
				// player's direction, and each marker is reset to 0 in the same step.
				Vector3 destination = player.transform.position + Vector3.up * 0.15f;
				int moved = 0;
				int missing = 0;
				for (int i = 0; i < pending.Companions.Count; i++)
				{
					ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(pending.Companions[i]) : null;
					// Companions that vanished or died during travel are counted as missing and
					// left alone.
					if (zdo == null || !zdo.IsValid() || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
					{
						missing++;
						continue;
					}

					zdo.SetOwner(ZDOMan.GetSessionID());
					zdo.Set(TravelUntilKey, 0L);
					zdo.SetPosition(destination);
					zdo.SetRotation(player.transform.rotation);

					GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
					if (instance != null)
					{
						ZNetView view = instance.GetComponent<ZNetView>();
						if (view != null && view.IsValid())
							view.ClaimOwnership();
						// A loaded instance is moved as well, along with the Rigidbody on its
						// root, so the live object matches the ZDO.
						instance.transform.position = destination;
						instance.transform.rotation = player.transform.rotation;
						Rigidbody body = instance.GetComponent<Rigidbody>();
						if (body != null)
						{
							body.linearVelocity = Vector3.zero;
							body.angularVelocity = Vector3.zero;
							body.position = destination;
							body.rotation = player.transform.rotation;
						}
					}
					ZDOMan.instance.ForceSendZDO(zdo.m_uid);
					moved++;
				}

				Log.LogInfo($"Portal travel completed: relocated {moved} existing companion(s) beside {player.GetPlayerName()}; missing/dead during travel={missing}. No summon costs charged.");
			}

			/// <summary>
			/// Takes ownership of each still-valid ZDO so this peer can write its marker back to 0,
			/// then forces a send.
			/// </summary>
			private static void ClearTravelMarkers(Journey pending)
			{
				if (pending == null || ZDOMan.instance == null)
					return;
				foreach (ZDOID id in pending.Companions)
				{
					ZDO zdo = ZDOMan.instance.GetZDO(id);
					if (zdo == null || !zdo.IsValid())
						continue;
					zdo.SetOwner(ZDOMan.GetSessionID());
					zdo.Set(TravelUntilKey, 0L);
					ZDOMan.instance.ForceSendZDO(id);
				}
			}

			/// <summary>
			/// Drops a journey once real time passes its deadline, which covers a teleport whose
			/// end Finish never saw; Update calls this every 2 s.
			/// </summary>
			public static void CheckTimeout()
			{
				if (journey == null || Time.unscaledTime <= journey.Deadline)
					return;
				Journey pending = journey;
				journey = null;
				ClearTravelMarkers(pending);
				Log.LogWarning("Portal travel timed out; cleared temporary companion travel protection.");
			}

			/// <summary>
			/// Clears the journey unconditionally; ClearTravelMarkers accepts a null journey.
			/// </summary>
			private static void Cancel(string reason)
			{
				Journey pending = journey;
				journey = null;
				ClearTravelMarkers(pending);
				Log.LogWarning($"Portal travel cancelled: {reason}.");
			}
		}

		[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo), new Type[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
		private static class CompanionTravelStartPatch
		{
			// Only a true result for the local player starts a journey; distantTeleport changes
			// nothing but the log text.
			private static void Postfix(Player __instance, bool distantTeleport, bool __result)
			{
				if (__result && __instance == Player.m_localPlayer)
					PortalTravel.Begin(__instance, distantTeleport);
			}
		}

		[HarmonyPatch(typeof(Player), "UpdateTeleport")]
		private static class CompanionTravelFinishPatch
		{
			/// <summary>
			/// Records whether the player was teleporting before UpdateTeleport ran; the Postfix
			/// calls Finish on the frame that state goes from true to false.
			/// </summary>
			private static void Prefix(Player __instance, out bool __state)
			{
				__state = __instance != null && __instance.IsTeleporting();
			}
			private static void Postfix(Player __instance, bool __state)
			{
				if (__state && __instance != null && !__instance.IsTeleporting())
					PortalTravel.Finish(__instance);
			}
		}

        [HarmonyPatch(typeof(Tameable), "UpdateSummon")]
        private static class CompanionTravelSummonProtectionPatch
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the original, so UpdateSummon does not run
            /// for a summon while its marker is live.
            /// </summary>
            private static bool Prefix(Tameable __instance)
            {
                return __instance == null || !PortalTravel.IsProtectedFromSummonCleanup(__instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), "UpdateSavedFollowTarget")]
        private static class CompanionTravelFollowProtectionPatch
        {
            /// <summary>
            /// Same guard for UpdateSavedFollowTarget, so the saved follow target is not restored
            /// mid-trip.
            /// </summary>
            private static bool Prefix(Tameable __instance)
            {
                return __instance == null || !PortalTravel.IsProtectedFromSummonCleanup(__instance);
            }
        }

		/// <summary>
		/// Sets the health and stamina cost of companion staff casts from the
		/// caster's Nature Magic level. Ordinary Spirit Callers remain unchanged.
		/// </summary>
		[HarmonyPatch(typeof(Attack), nameof(Attack.Start), new Type[] { typeof(Humanoid), typeof(Rigidbody), typeof(ZSyncAnimation), typeof(CharacterAnimEvent), typeof(VisEquipment), typeof(ItemDrop.ItemData), typeof(Attack), typeof(float), typeof(float) })]
        private static class CompanionNatureMagicCostPatch
        {
            // Runs before Attack.Start for a Player using one of the three staffs, so these are
            // the values this cast uses. With skill level L clamped to 0..100, health cost is (40
            // − 0.2·L)% and stamina is base·(1 − 0.005·L), never below half the base. At L = 50
            // with base 20 that is 30% health and 15 stamina; at L = 100, 20% and 10.
            private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                if (__instance == null || !(character is Player) || (!IsBoarStaff(weapon) && !IsWolfStaff(weapon) && !IsBearStaff(weapon)))
                    return;

                if (NatureMagicSkillType == SkillType.None)
                    return;

                float skillLevel = Mathf.Clamp(character.GetSkillLevel(NatureMagicSkillType), 0f, 100f);
                // Health cost: 40% at level 0 down to 20% at level 100.
                float healthPercentage = 40f - skillLevel * 0.2f;
                // Only the Wolf staff reads wolfStaminaCost; the Boar and Great Bear staffs both
                // read boarStaminaCost, and an unbound entry counts as 20.
                float baseStaminaCost = IsWolfStaff(weapon)
                    ? (wolfStaminaCost != null ? wolfStaminaCost.Value : 20f)
                    : (boarStaminaCost != null ? boarStaminaCost.Value : 20f);
                float staminaCost = baseStaminaCost * (1f - skillLevel * 0.005f);

                // The flat health and eitr costs are zeroed, so the health percentage and the
                // stamina are the only costs left.
                __instance.m_attackHealth = 0f;
                __instance.m_attackHealthPercentage = Mathf.Clamp(healthPercentage, 20f, 40f);
                __instance.m_attackStamina = Mathf.Max(baseStaminaCost * 0.5f, staminaCost);
                __instance.m_attackEitr = 0f;
            }
        }

		[HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup), new Type[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) })]
		private static class CompanionSpawnSetupPatch
		{
			// Runs before SpawnAbility.Setup, only for projectiles fired from the three staffs. It
			// sets exactly one creature per cast, m_maxSpawned 0, commanded on spawn, and max
			// instances taken from the weapon level through a single LevelUpSettings entry.
			private static void Prefix(SpawnAbility __instance, ItemDrop.ItemData item)
			{
				if (__instance == null || !IsAnyCompanionStaff(item))
					return;

				__instance.m_minToSpawn = 1;
				__instance.m_maxToSpawn = 1;
				__instance.m_maxSpawned = 0;
				__instance.m_commandOnSpawn = true;
				__instance.m_setMaxInstancesFromWeaponLevel = true;
				__instance.m_levelUpSettings = new List<SpawnAbility.LevelUpSettings> {
					new SpawnAbility.LevelUpSettings { m_skill = SkillType.None, m_skillLevel = 0, m_setLevel = 1, m_maxSpawns = 1 }
				};
			}
		}

        [HarmonyPatch(typeof(Tameable), "UnsummonMaxInstances", new Type[] { typeof(int) })]
		private static class CompanionSummonCapacityPatch
		{
			// Applies to Boar and Wolf spirits only. The incoming limit is clamped to 1..4 before
			// UnsummonMaxInstances runs: 3 stays 3, 7 becomes 4, 0 becomes 1.
			private static void Prefix(Tameable __instance, ref int maxInstances)
			{
				if (__instance == null || !IsBoarOrWolfSpirit(__instance.gameObject))
					return;

				maxInstances = GetCompanionCapacityForQuality(maxInstances);
			}
		}

		[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new Type[] { typeof(Character), typeof(bool) })]
		private static class CompanionSecondaryAttackPatch
		{
			// When a Player makes a secondary attack with a companion staff, the attack becomes a
			// dismissal of that staff's spirits: the original StartAttack is skipped and __result
			// is set to true. Other users and other items run the vanilla code.
			private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
			{
				if (!secondaryAttack || !(__instance is Player player))
					return true;

				ItemDrop.ItemData currentWeapon = __instance.GetCurrentWeapon();
				if (!IsAnyCompanionStaff(currentWeapon))
					return true;

				bool greatBear = IsBearStaff(currentWeapon);
				bool wolves = IsWolfStaff(currentWeapon);
				int dismissed = greatBear
					? DismissOwnedGreatBear(player)
					: DismissOwnedCompanions(player, wolves);
				string spiritName = greatBear ? "Spirit of the Great Bear" : (wolves ? "Spirit of the Wolf" : "Spirit of the Boar");
				// One dismissal shows "Dismissed 1 Spirit of the Wolf.", three show "Dismissed 3
				// Spirit of the Wolf companions.", and zero shows the nothing-to-dismiss message.
				if (dismissed > 0)
					player.Message(MessageHud.MessageType.Center, "Dismissed " + dismissed + (dismissed == 1 ? " " + spiritName + "." : " " + spiritName + " companions."));
				else
					player.Message(MessageHud.MessageType.Center, "You have no " + spiritName + " companions to dismiss.");

				__result = true;
				return false;
			}
		}

		[HarmonyPatch(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) })]
		private static class GreatBearOutgoingDamagePatch
		{
			// Runs before every Character.Damage call but acts only when the attacker is a Great
			// Bear. The bear's ZDO multiplier, 1 when absent, scales every non-zero float in the
			// hit's damage, and a multiplier of 1 or less changes nothing. With 1.5, a slash of 60
			// becomes 90. The per-hit log follows only when bearDamageDiagnostics is on.
			private static void Prefix(Character __instance, HitData hit)
			{
				if (hit == null || __instance == null)
					return;
				try
				{
					Character attacker = hit.GetAttacker();
					if (attacker == null || !IsGreatBear(attacker.gameObject))
						return;

					ZNetView attackerView = attacker.GetComponent<ZNetView>();
					ZDO attackerZdo = attackerView != null && attackerView.IsValid() ? attackerView.GetZDO() : null;
					float natureMagicMultiplier = attackerZdo != null
						? attackerZdo.GetFloat("JC_GreatBearNatureDamageMultiplier", 1f)
						: 1f;
					// m_damage is a struct, so this boxes a copy; the field edits below change
					// that copy, which is why it is written back into the hit afterwards.
					object damageValue = hit.m_damage;
					if (damageValue != null && natureMagicMultiplier > 1f)
					{
						foreach (FieldInfo field in damageValue.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
						{
							if (field.FieldType != typeof(float))
								continue;
							float value = (float)field.GetValue(damageValue);
							if (value != 0f)
								field.SetValue(damageValue, value * natureMagicMultiplier);
						}
						FieldInfo damageField = FindField(typeof(HitData), "m_damage");
						if (damageField != null)
							damageField.SetValue(hit, damageValue);
					}
					// The log reads the damage after scaling, so the logged components and total
					// already include the multiplier.
					if (bearDamageDiagnostics == null || !bearDamageDiagnostics.Value)
						return;
					var components = new List<string>();
					if (damageValue != null)
					{
						foreach (FieldInfo field in damageValue.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
						{
							if (field.FieldType != typeof(float))
								continue;
							float value = (float)field.GetValue(damageValue);
							if (value != 0f)
								components.Add(field.Name + "=" + value.ToString("0.##"));
						}
					}
					string attackerName = attacker.gameObject.name;
					string attackName = "<attack unavailable>";
					// The attack is described from Humanoid.m_currentAttack read by reflection;
					// with no current attack the placeholder text is logged.
					if (attacker is Humanoid attackerHumanoid)
					{
						FieldInfo currentAttackField = FindField(typeof(Humanoid), "m_currentAttack");
						object currentAttack = currentAttackField != null ? currentAttackField.GetValue(attackerHumanoid) : null;
						if (currentAttack != null)
						{
							FieldInfo animationField = FindField(currentAttack.GetType(), "m_attackAnimation");
							FieldInfo attackTypeField = FindField(currentAttack.GetType(), "m_attackType");
							string animation = animationField != null ? Convert.ToString(animationField.GetValue(currentAttack)) : "";
							string attackType = attackTypeField != null ? Convert.ToString(attackTypeField.GetValue(currentAttack)) : "";
							attackName = "animation='" + animation + "', type='" + attackType + "'";
						}
					}
					Log?.LogInfo("[Great Bear Damage] attacker=" + attackerName + ", attack=" + attackName + ", target=" + __instance.gameObject.name + ", damage=" + string.Join(", ", components) + ", NatureMagicMultiplier=" + natureMagicMultiplier.ToString("0.###") + ", total=" + hit.GetTotalDamage().ToString("0.##"));
				}
				catch (Exception exception)
				{
					Log?.LogWarning("[Great Bear Damage] Could not inspect outgoing hit: " + exception.Message);
				}
			}
		}

		[HarmonyPatch(typeof(Tameable), nameof(Tameable.Command), new Type[] { typeof(Humanoid), typeof(bool) })]
		private static class CompanionNatureMagicStatsPatch
		{
			// Runs after Tameable.Command: first the one-time Nature Magic stats, then, for a
			// Great Bear, the start of its lifetime with the commanding user's staff quality,
			// clamped to 1..4, or 1 when they hold no bear staff.
			private static void Postfix(Tameable __instance, Humanoid user)
			{
				ApplyNatureMagicStats(__instance, user);
				if (__instance == null || !IsGreatBear(__instance.gameObject) || user == null)
					return;
				ItemDrop.ItemData currentWeapon = user.GetCurrentWeapon();
				int bearQuality = IsBearStaff(currentWeapon)
					? Mathf.Clamp(currentWeapon.m_quality, 1, 4)
					: 1;
				GreatBearSummonLifetime lifetime = __instance.GetComponent<GreatBearSummonLifetime>();
				if (lifetime != null)
					lifetime.Begin(bearQuality);
			}
		}

		[HarmonyPatch(typeof(Character), "Awake")]
		private static class CompanionNatureMagicSlashReloadPatch
		{
			private static void Postfix(Character __instance)
			{
				// A spirit loaded again from its ZDO, after a portal trip or a walk away, is built
				// from its prefab, whose attack items carry the vanilla slash. The slash stored when
				// it was commanded goes into copies of its own, on every peer.
				ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
				// 0 means no slash was ever stored, so every creature not scaled as a Boar or Wolf
				// spirit returns here.
				float slash = view != null && view.IsValid() ? view.GetZDO().GetFloat("JC_NatureMagicSlashDamage", 0f) : 0f;
				if (slash <= 0f || !(__instance is Humanoid humanoid) || humanoid.m_defaultItems == null)
					return;
				GiveOwnAttackItems(humanoid);
				foreach (GameObject defaultItem in humanoid.m_defaultItems)
				{
					ItemDrop itemDrop = defaultItem != null ? defaultItem.GetComponent<ItemDrop>() : null;
					// Only items that already deal slash get the stored value; items with zero
					// slash keep their damage.
					if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null && itemDrop.m_itemData.m_shared.m_damages.m_slash != 0f)
						itemDrop.m_itemData.m_shared.m_damages.m_slash = slash;
				}
			}
		}

        /// <summary>
        /// Staffs are recognised by their shared m_name token, so any item with this shared name
        /// counts, whatever its prefab.
        /// </summary>
        private static bool IsBoarStaff(ItemDrop.ItemData item)
		{
			return item != null &&
				item.m_shared != null &&
				string.Equals(item.m_shared.m_name, "$item_jc_spiritboar", StringComparison.Ordinal);
		}

        private static bool IsWolfStaff(ItemDrop.ItemData item)
        {
            return item != null &&
                item.m_shared != null &&
                string.Equals(item.m_shared.m_name, "$item_jc_spiritwolf", StringComparison.Ordinal);
        }

        private static bool IsAnyCompanionStaff(ItemDrop.ItemData item)
        {
            return IsBoarStaff(item) || IsWolfStaff(item) || IsBearStaff(item);
        }

        private static bool IsBearStaff(ItemDrop.ItemData item)
        {
            return item != null &&
                item.m_shared != null &&
                string.Equals(item.m_shared.m_name, "$item_jc_spiritbear", StringComparison.Ordinal);
        }

        /// <summary>
        /// Strips the exact "(Clone)" suffix, without trimming spaces, then compares ordinally with
        /// JC_SpiritBear.
        /// </summary>
        private static bool IsGreatBear(GameObject creature)
        {
            if (creature == null)
                return false;

            string name = creature.name;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - "(Clone)".Length);

            return string.Equals(name, BearSpiritPrefabName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses NormalizePrefabName, which also trims spaces before "(Clone)".
        /// </summary>
        private static bool IsWolfSpirit(GameObject creature)
        {
            if (creature == null)
                return false;

            return string.Equals(
                NormalizePrefabName(creature.name),
                WolfSpiritPrefabName,
                StringComparison.Ordinal);
        }

        private static bool IsBoarOrWolfSpirit(GameObject creature)
        {
            return IsBoarSpirit(creature) || IsWolfSpirit(creature);
        }

		private static bool IsBoarSpirit(GameObject creature)
		{
			if (creature == null)
				return false;

			string name = creature.name;
			if (name.EndsWith("(Clone)", StringComparison.Ordinal))
				name = name.Substring(0, name.Length - "(Clone)".Length);

			return string.Equals(name, BoarSpiritPrefabName, StringComparison.Ordinal);
		}

		/// <summary>
		/// Maps staff quality to the owned companion cap, clamped to one through four.
		/// </summary>
		private static int GetCompanionCapacityForQuality(int quality)
		{
			// Qualities 1 to 4 pass through unchanged; 0 or below gives 1, and 5 or more gives 4.
			return Math.Max(1, Math.Min(quality, 4));
		}

		/// <summary>
		/// Sends RPC_UnSummon to every Boar or Wolf spirit following the local player.
		/// </summary>
        private static int DismissOwnedCompanions(Player player, bool wolves)
        {
            // Scans only characters returned by Character.GetAllCharacters, so spirits outside the
            // loaded area are not dismissed. The count is of RPCs sent, not of confirmed
            // unsummons.
            if (player == null)
                return 0;

            string localPlayerName = player.GetPlayerName();
            if (string.IsNullOrEmpty(localPlayerName))
                return 0;

            int dismissed = 0;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                    continue;
                if (wolves ? !IsWolfSpirit(character.gameObject) : !IsBoarSpirit(character.gameObject))
                    continue;

                Tameable tameable = character.GetComponent<Tameable>();
                ZNetView view = character.GetComponent<ZNetView>();
                if (tameable == null || view == null || !view.IsValid())
                    continue;

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                    continue;

                string owner = zdo.GetString(ZDOVars.s_follow, "");
                if (!string.Equals(owner, localPlayerName, StringComparison.Ordinal))
                    continue;

                // ZNetView.Everybody sends the unsummon RPC to all peers.
                view.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
                dismissed++;
            }

            return dismissed;
        }

        /// <summary>
        /// Same scan as DismissOwnedCompanions, but for Great Bears; no Tameable is required here.
        /// </summary>
        private static int DismissOwnedGreatBear(Player player)
        {
            if (player == null) return 0;
            string localPlayerName = player.GetPlayerName();
            if (string.IsNullOrEmpty(localPlayerName)) return 0;
            int dismissed = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || !IsGreatBear(character.gameObject)) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                if (zdo == null || !string.Equals(zdo.GetString(ZDOVars.s_follow, ""), localPlayerName, StringComparison.Ordinal)) continue;
                view.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
                dismissed++;
            }
            return dismissed;
        }

        /// <summary>
        /// Interpolates between minimum and maximum over Nature Magic levels 0 to 100.
        /// </summary>
        private static float GetNatureMagicScaledValue(float minimum, float maximum, float skillLevel)
        {
            // Example: 400..800 at level 25 gives 400 + 0.25·400 = 500. Levels outside 0..100 are
            // clamped first.
            float percentage = Mathf.Clamp(skillLevel, 0f, 100f) / 100f;
            return Mathf.Lerp(minimum, maximum, percentage);
        }

        /// <summary>
        /// Applies Nature Magic scaled health and damage once, when an owned spirit is commanded.
        /// </summary>
        private static void ApplyNatureMagicStats(Tameable tameable, Humanoid summoner)
        {
            if (tameable == null || summoner == null)
                return;
            if (NatureMagicSkillType == SkillType.None)
                return;

            Character companion = tameable.GetComponent<Character>();
            ZNetView view = tameable.GetComponent<ZNetView>();
            // Only the owner of the spirit's ZNetView applies the stats, so the ZDO writes below
            // come from a single peer.
            if (companion == null || view == null || !view.IsValid() || !view.IsOwner())
                return;

            bool isWolfSpirit = IsWolfSpirit(tameable.gameObject);
            bool isBoarSpirit = IsBoarSpirit(tameable.gameObject);
            bool isGreatBear = IsGreatBear(tameable.gameObject);
            if (!isWolfSpirit && !isBoarSpirit && !isGreatBear)
                return;

            ZDO zdo = view.GetZDO();
            // The applied flag is stored in the ZDO, so the scaling happens once per spirit and
            // survives unloads and repeated commands.
            if (zdo == null || zdo.GetBool("JC_NatureMagicStatsApplied", false))
                return;

            float skillLevel = Mathf.Clamp(summoner.GetSkillLevel(NatureMagicSkillType), 0f, 100f);

            float health;
            // Great Bear damage multiplier: 1 at level 0, 1.5 at level 50, 2 at level 100.
            float natureMagicMultiplier = 1f + (skillLevel / 100f);
            float baseSlashDamage = 0f;
            if (isGreatBear)
            {
                // Health by level 0..100: Great Bear 1500..3000, Wolf 400..800, Boar 250..500.
                // Slash: Wolf 70..140, Boar 20..40. At level 50 a Wolf gets 600 health and 105
                // slash.
                health = GetNatureMagicScaledValue(1500f, 3000f, skillLevel);
            }
            else
            {
                health = isWolfSpirit ? GetNatureMagicScaledValue(400f, 800f, skillLevel) : GetNatureMagicScaledValue(250f, 500f, skillLevel);
                baseSlashDamage = isWolfSpirit ? GetNatureMagicScaledValue(70f, 140f, skillLevel) : GetNatureMagicScaledValue(20f, 40f, skillLevel);
            }

            // Max health is set first and then current health to the same value, so the spirit
            // starts at full health.
            companion.SetMaxHealth(health);
            companion.SetHealth(health);

            Humanoid humanoid = tameable.GetComponent<Humanoid>();
            int updatedItems = 0;
            // Stored before the applied flag is set, so the damage prefix finds it on every later
            // hit by this bear, and a Boar or Wolf loaded again from its ZDO gets its slash back.
            if (isGreatBear)
                zdo.Set("JC_GreatBearNatureDamageMultiplier", natureMagicMultiplier);
            else
                zdo.Set("JC_NatureMagicSlashDamage", baseSlashDamage);

            // Only Boar and Wolf attack items are rewritten; the Great Bear's damage is scaled per
            // hit by GreatBearOutgoingDamagePatch instead.
            if (!isGreatBear && humanoid != null && humanoid.m_defaultItems != null)
            {
                // Items are copied first, so the prefab items shared with other creatures keep
                // their values.
                GiveOwnAttackItems(humanoid);
                foreach (GameObject defaultItem in humanoid.m_defaultItems)
                {
                    if (defaultItem == null)
                        continue;

                    ItemDrop itemDrop = defaultItem.GetComponent<ItemDrop>();
                    if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                        continue;

                    object damages = itemDrop.m_itemData.m_shared.m_damages;
                    if (damages == null)
                        continue;

                    bool changed = false;
                    foreach (FieldInfo field in damages.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (field.FieldType != typeof(float))
                            continue;

                        float originalValue = (float)field.GetValue(damages);
                        if (originalValue == 0f)
                            continue;
                        // Zero fields were skipped just above, so the slash value lands only in
                        // items that already deal slash, and every other damage type keeps its
                        // value.
                        float scaledValue = isGreatBear
                            ? originalValue * natureMagicMultiplier
                            : string.Equals(field.Name, "m_slash", StringComparison.Ordinal)
                                ? baseSlashDamage
                                : originalValue;
                        // Approximately avoids a write, and a changed flag, when the value is
                        // already equal within float precision.
                        if (!Mathf.Approximately(originalValue, scaledValue))
                        {
                            field.SetValue(damages, scaledValue);
                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        // Write-back of the modified damage object into this spirit's own copy of
                        // the item data. It runs only when at least one field changed.
                        FieldInfo damageField = FindField(itemDrop.m_itemData.m_shared.GetType(), "m_damages");
                        if (damageField != null)
                        {
                            damageField.SetValue(itemDrop.m_itemData.m_shared, damages);
                            updatedItems++;
                        }
                    }
                }
            }

            // Set last, after the ZDO values and the item copies are in place.
            zdo.Set("JC_NatureMagicStatsApplied", true);
            if (isGreatBear)
                Log?.LogInfo(
                    "Spirit of the Great Bear Nature Magic scaling applied: skill=" + skillLevel.ToString("0.##") +
                    ", health=" + health.ToString("0.##") +
                    ", damage multiplier=" + natureMagicMultiplier.ToString("0.###") +
                    ", attack profiles updated=" + updatedItems + ".");
            else
                Log?.LogInfo((isWolfSpirit ? "Spirit of the Wolf" : "Spirit of the Boar") + " Nature Magic stats applied at skill " + skillLevel.ToString("0.##") + ": " +
                    health.ToString("0.##") + " health, " + baseSlashDamage.ToString("0.##") + " base Slash damage across " + updatedItems + " attack profile(s).");
        }

        /// <summary>
        /// Gives a Boar or Wolf spirit its own copies of its attack items, kept inactive under it so
        /// they never enter the world and leave with it. The item prefabs are shared with vanilla
        /// summons and every other spirit, so only such copies may carry one spirit's slash.
        /// </summary>
        private static void GiveOwnAttackItems(Humanoid humanoid)
        {
            // Each call makes a new container and replaces the m_defaultItems entries with copies
            // under it, so a later call copies those copies; null entries stay null.
            GameObject ownAttackItems = new GameObject("JC_NatureMagicAttackItems");
            ownAttackItems.SetActive(false);
            ownAttackItems.transform.SetParent(humanoid.transform, false);
            for (int index = 0; index < humanoid.m_defaultItems.Length; index++)
                if (humanoid.m_defaultItems[index] != null)
                    humanoid.m_defaultItems[index] = Object.Instantiate(humanoid.m_defaultItems[index], ownAttackItems.transform);
        }

        /// <summary>
        /// Walks up the inheritance chain because GetField with NonPublic does not return private
        /// fields declared on base types.
        /// </summary>
        private static FieldInfo FindField(Type type, string fieldName)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Writes only when the field exists and is exactly float; otherwise returns false without
        /// throwing, and some callers ignore the result.
        /// </summary>
        private static bool SetFloatField(object target, string fieldName, float value)
        {
            if (target == null)
                return false;

            FieldInfo field = FindField(target.GetType(), fieldName);
            if (field == null || field.FieldType != typeof(float))
                return false;

            field.SetValue(target, value);
            return true;
        }
        /// <summary>
        /// Blends _Color, _BaseColor and _TintColor toward targetColor by strength, keeping each
        /// original alpha, and sets _EmissionColor and _EmissiveColor to emissionColor outright.
        /// Example: original (1, 1, 1, 0.5), target (0, 0, 0, 1) and strength 0.5 give (0.5, 0.5,
        /// 0.5, 0.5). A material with none of these properties is logged by name and shader.
        /// </summary>
        private static void TintPrefab(GameObject prefab, Color targetColor, Color emissionColor, float strength)
        {
            if (prefab == null)
                return;

            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            int count = 0;

            foreach (Renderer renderer in renderers)
            {
                // Renderer.materials gives each renderer its own material instances, so these
                // edits stay with this prefab's renderers.
                foreach (Material material in renderer.materials)
                {
                    if (material == null)
                        continue;

                    bool changed = false;

                    if (material.HasProperty("_Color"))
                    {
                        Color original = material.GetColor("_Color");
                        Color tinted = Color.Lerp(original, targetColor, strength);
                        tinted.a = original.a;

                        material.SetColor("_Color", tinted);
                        changed = true;
                    }

                    if (material.HasProperty("_BaseColor"))
                    {
                        Color original = material.GetColor("_BaseColor");
                        Color tinted = Color.Lerp(original, targetColor, strength);
                        tinted.a = original.a;

                        material.SetColor("_BaseColor", tinted);
                        changed = true;
                    }

                    if (material.HasProperty("_TintColor"))
                    {
                        Color original = material.GetColor("_TintColor");
                        Color tinted = Color.Lerp(original, targetColor, strength);
                        tinted.a = original.a;

                        material.SetColor("_TintColor", tinted);
                        changed = true;
                    }

                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", emissionColor);
                        changed = true;
                    }

                    if (material.HasProperty("_EmissiveColor"))
                    {
                        material.SetColor("_EmissiveColor", emissionColor);
                        changed = true;
                    }

                    if (changed)
                    {
                        count++;
                    }
                    else
                    {
                        Log.LogInfo(
                            "No recognized tint property on material '" +
                            material.name +
                            "' using shader '" +
                            (material.shader != null ? material.shader.name : "<null>") +
                            "' on prefab '" +
                            prefab.name + "'.");
                    }
                }
            }

            // count is the number of changed materials, not renderers; a count of zero also logs a
            // warning.
            Log.LogInfo("Tinted " + count + " material(s) on " + prefab.name + ".");

            if (count == 0)
            {
                Log.LogWarning(
                    "No supported color properties were found on " +
                    prefab.name +
                    ". Its materials may need a shader-specific adjustment.");
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class PassThroughCollisionCharacterAwakePatch
        {
            /// <summary>
            /// Adds CompanionCollisionHandler at Awake to vanilla skeletons and SpiritCaller
            /// spirits, matched by prefab name without the clone suffix; the custom spirits already
            /// carry it from their prefabs. A creature that already has one is left as it is.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (__instance == null || __instance.gameObject == null)
                    return;

                string prefabName = NormalizePrefabName(__instance.gameObject.name);
                if (!IsVanillaSkelletPrefabForCollision(prefabName) && !IsSpiritCallerPrefabForCollision(prefabName))
                    return;

                if (__instance.GetComponent<CompanionCollisionHandler>() == null)
                    __instance.gameObject.AddComponent<CompanionCollisionHandler>();
            }
        }
        #endregion
    }
}
