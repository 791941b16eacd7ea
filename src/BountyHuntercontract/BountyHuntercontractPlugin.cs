/*
 * Bootstraps the bounty contract mod under BepInEx: it binds the configuration and registers each
 * entry with ServerSync, registers the board piece, applies this assembly's Harmony patches, and
 * attaches the runtime, UI and compatibility monitor components to the plugin's GameObject.
 * Configuration has to be bound first, because the static ConfigEntry fields stay unassigned until
 * BindConfiguration runs and the boot log already reads several of them. Entries are
 * server-synchronized by default, while diagnostics and Discord webhook settings are marked local.
 * A file watcher reloads the config file when it changes on disk, and OnDestroy releases the
 * watcher, shuts down the webhook and server parts and removes this plugin's patches.
 */
using System;
using System.IO;
using System.Threading;
using Debug = UnityEngine.Debug;
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using ServerSync;

namespace BountyHuntercontract;

/// <summary>
/// The GUID given here also names the BepInEx config file, which is why SetupWatcher watches
/// ModGUID + ".cfg".
/// </summary>
[BepInPlugin(ModGUID, ModName, ModVersion)]
public sealed class BountyHuntercontractPlugin : BaseUnityPlugin
{
    internal const string ModName = "BountyHunterContract";
    internal const string ModVersion = "1.0.2";
    internal const string Author = "Norvalio";
    /// <summary>
    /// One identifier, built as Author + "." + ModName, serves as the plugin id, the ConfigSync id,
    /// the Harmony id and the config file name, so changing it moves all four together.
    /// </summary>
    internal const string ModGUID = Author + "." + ModName;

    /// <summary>
    /// Assigned at the start of Awake, so it is only usable once the plugin has woken.
    /// </summary>
    internal static BountyHuntercontractPlugin Instance = null!;
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);
    /// <summary>
    /// Minimum required version equals the current version, so ServerSync expects connecting peers
    /// to report at least this same version.
    /// </summary>
    internal static readonly ConfigSync ConfigSync = new(ModGUID) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

    /// <summary>
    /// Used in place of bool so config values read as Off or On; the numeric values let them be
    /// compared or cast as 0 and 1.
    /// </summary>
    public enum Toggle { Off = 0, On = 1 }
    /// <summary>
    /// Null-forgiving defaults: these fields are unassigned until BindConfiguration runs in Awake,
    /// and reading them earlier would throw.
    /// </summary>
    internal static ConfigEntry<Toggle> LockConfiguration = null!;
    internal static ConfigEntry<int> MaximumReward = null!;
    internal static ConfigEntry<int> MaximumRewardItemAmount = null!;
    internal static ConfigEntry<string> ProhibitedRewardPrefabs = null!;
    internal static ConfigEntry<int> MaximumOpenContractsPerCreator = null!;
    internal static ConfigEntry<int> CancellationBondCoins = null!;
    internal static ConfigEntry<int> DefaultContractDurationMinutes = null!;
    internal static ConfigEntry<int> MinimumContractDurationMinutes = null!;
    internal static ConfigEntry<int> MaximumContractDurationMinutes = null!;
    internal static ConfigEntry<Toggle> AllowPermanentContracts = null!;
    internal static ConfigEntry<Toggle> TargetCanWinReward = null!;
    internal static ConfigEntry<Toggle> TargetWinsOnExpiration = null!;
    internal static ConfigEntry<Toggle> GlobalCompletionAnnouncements = null!;
    internal static ConfigEntry<int> MaximumHistoryEntries = null!;
    internal static ConfigEntry<float> TrackingIntervalSeconds = null!;
    internal static ConfigEntry<float> KillCreditSeconds = null!;
    internal static ConfigEntry<Toggle> DetailedLogging = null!;
    internal static ConfigEntry<Toggle> TrackingLogging = null!;
    internal static ConfigEntry<Toggle> GlobalContractAnnouncements = null!;
    internal static ConfigEntry<Toggle> EnableFiveSecondTestContracts = null!;
    internal static ConfigEntry<int> TestContractDurationSeconds = null!;
    internal static ConfigEntry<Toggle> CompatibilityDiagnostics = null!;
    internal static ConfigEntry<Toggle> CompatibilityCombatLogs = null!;
    internal static ConfigEntry<Toggle> CompatibilityRpcSummary = null!;
    internal static ConfigEntry<Toggle> CompatibilityInventoryLogs = null!;
    internal static ConfigEntry<Toggle> CompatibilityCaptureExternalCaller = null!;
    internal static ConfigEntry<float> CompatibilitySummaryIntervalSeconds = null!;
    internal static ConfigEntry<Toggle> DiscordWebhookEnabled = null!;
    internal static ConfigEntry<string> DiscordWebhookUrl = null!;
    internal static ConfigEntry<string> DiscordWebhookLanguage = null!;
    internal static ConfigEntry<string> DiscordWebhookUsername = null!;
    internal static ConfigEntry<string> DiscordWebhookAvatarUrl = null!;
    internal static ConfigEntry<Toggle> DiscordNotifyPublished = null!;
    internal static ConfigEntry<Toggle> DiscordNotifyResolved = null!;
    internal static ConfigEntry<Toggle> DiscordNotifyCancelled = null!;
    internal static ConfigEntry<Toggle> DiscordNotifyAdminRemoved = null!;

    /// <summary>
    /// Held so OnDestroy can dispose it and stop reload events once the plugin is gone.
    /// </summary>
    private FileSystemWatcher? _watcher;
    private Harmony? _harmony;

    /// <summary>
    /// Order matters: configuration is bound before the first log line reads it, and the watcher
    /// starts last, after every consumer of configuration is in place.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        BindConfiguration();
        BountyDiagnostics.Info("BOOT", $"Starting {ModName} {ModVersion}. Detailed logs={DetailedLogging.Value}, tracking logs={TrackingLogging.Value}, global announcements={GlobalContractAnnouncements.Value}, cancellation bond={CancellationBondCoins.Value} Coins, 5-second test mode={EnableFiveSecondTestContracts.Value}, Discord webhook={DiscordWebhookEnabled.Value}, webhook configured={!string.IsNullOrWhiteSpace(DiscordWebhookUrl.Value)}.");
        BountyBoardRegistrar.RegisterPiece();
        _harmony = new Harmony(ModGUID);
        // PatchAll applies every Harmony patch class in this assembly under the ModGUID owner id,
        // which is what lets OnDestroy remove exactly these patches.
        _harmony.PatchAll(typeof(BountyHuntercontractPlugin).Assembly);
        BountyCompatibilityDiagnostics.Initialize();
        // Components are added to the plugin's own GameObject, so they share its lifetime and are
        // destroyed with it.
        gameObject.AddComponent<BountyRuntime>();
        gameObject.AddComponent<BountyUI>();
        gameObject.AddComponent<BountyCompatibilityMonitor>();
        BountyDiscordWebhook.Initialize();
        SetupWatcher();
        BountyDiagnostics.Info("BOOT", $"{ModName} {ModVersion} loaded. AssetBundle board prefab=BH_BOARDBOUNTY.");
    }

    private void OnDestroy()
    {
        // Disposed first so a config reload cannot fire while the other parts are being shut down.
        _watcher?.Dispose();
        BountyDiscordWebhook.Shutdown();
        BountyServer.Shutdown();
        // Unpatching by ModGUID removes only patches owned by this Harmony id and leaves other
        // mods' patches in place.
        _harmony?.UnpatchAll(ModGUID);
    }

    private void BindConfiguration()
    {
        LockConfiguration = ConfigEntry("1 - General", "Lock Configuration", Toggle.On, "Locks synchronized configuration entries to server administrators.");
        // Registered as the locking entry: while On, ServerSync lets only server administrators
        // change the synchronized entries.
        ConfigSync.AddLockingConfigEntry(LockConfiguration);
        MaximumReward = ConfigEntry("2 - Contracts", "Maximum Coin Reward", 1000000, "Legacy compatibility limit for coin rewards.");
        MaximumRewardItemAmount = ConfigEntry("2 - Contracts", "Maximum Reward Item Amount", 1000000, "Maximum number of units from one exact item/stack signature that may be deposited as a reward.");
        // The description states that names may be separated by commas, semicolons or line breaks;
        // an empty string is the default.
        ProhibitedRewardPrefabs = ConfigEntry("2 - Contracts", "Prohibited Reward Prefabs", string.Empty, "Comma, semicolon or line-break separated list of exact item prefab names that cannot be deposited as contract rewards. Example: DragonEgg, Wishbone, BeltStrength.");
        // The description counts both active contracts and completed-but-unclaimed ones toward
        // this limit.
        MaximumOpenContractsPerCreator = ConfigEntry("2 - Contracts", "Maximum Open Contracts Per Creator", 5, "Maximum number of active or completed-but-unclaimed contracts one player may have published at once.");
        // Per the description, this bond is taken on top of the reward: with the default 100 and a
        // 500-coin reward, a publisher deposits 600, and the 100 goes back after a normal
        // resolution or is shared among accepted hunters on cancellation.
        CancellationBondCoins = ConfigEntry("2 - Contracts", "Cancellation Bond Coins", 100, "Coin deposit required in addition to the selected reward. It is returned after a normal resolution, but distributed among accepted hunters when the creator cancels.");
        // 1440 minutes is one day; the bounds below default to 10 minutes and 10080 minutes, which
        // is seven days.
        DefaultContractDurationMinutes = ConfigEntry("2 - Contracts", "Default Contract Duration Minutes", 1440, "Default duration shown when publishing a contract.");
        MinimumContractDurationMinutes = ConfigEntry("2 - Contracts", "Minimum Contract Duration Minutes", 10, "Shortest duration a publisher may select.");
        MaximumContractDurationMinutes = ConfigEntry("2 - Contracts", "Maximum Contract Duration Minutes", 10080, "Longest duration a publisher may select. One day means 24 real hours accumulated while the target is connected.");
        // When enabled, 0 minutes is accepted as a contract with no expiration, outside the
        // minimum-duration bound.
        AllowPermanentContracts = ConfigEntry("2 - Contracts", "Allow Permanent Contracts", Toggle.Off, "Allows publishers to select 0 minutes for a contract with no expiration.");
        TargetCanWinReward = ConfigEntry("2 - Contracts", "Target Can Win Reward", Toggle.On, "Allows the target to claim the deposited reward after defeating every available hunter.");
        TargetWinsOnExpiration = ConfigEntry("2 - Contracts", "Target Wins On Expiration", Toggle.On, "Awards the target when a contract with at least one accepted hunter expires while the target survives.");
        GlobalCompletionAnnouncements = ConfigEntry("2 - Contracts", "Global Completion Announcements", Toggle.On, "Shows a global center-screen announcement when either the hunter or the target wins a contract.");
        MaximumHistoryEntries = ConfigEntry("3 - Registry", "Maximum History Entries", 100, "Maximum number of completed/cancelled contract records kept per world.");
        TrackingIntervalSeconds = ConfigEntry("2 - Contracts", "Tracking Interval Seconds", 5f, "How often participant positions are refreshed.");
        KillCreditSeconds = ConfigEntry("2 - Contracts", "Kill Credit Seconds", 20f, "Maximum time between the last valid hunter hit and the target's death.");
        GlobalContractAnnouncements = ConfigEntry("2 - Contracts", "Global Contract Announcements", Toggle.On, "Shows a boss-style center-screen announcement to every connected player when a contract is published.");
        // Diagnostics entries pass false, so each server or client keeps its own logging level
        // instead of receiving the server's.
        DetailedLogging = ConfigEntry("4 - Diagnostics", "Detailed Logs", Toggle.Off, "Writes detailed contract, player, RPC, PvP and reward diagnostics to the BepInEx log.", false);
        TrackingLogging = ConfigEntry("4 - Diagnostics", "Position And Tracking Logs", Toggle.Off, "Writes recurring player-position and map-tracking diagnostics. Disable this after testing to reduce log volume.", false);
        // Per the description, this override applies only to non-permanent contracts and is
        // counted in seconds while the target is connected.
        EnableFiveSecondTestContracts = ConfigEntry("4 - Diagnostics", "Enable 5 Second Test Contracts", Toggle.Off, "Testing only. While enabled, every non-permanent contract expires after the configured number of real seconds accumulated while the target is connected.");
        TestContractDurationSeconds = ConfigEntry("4 - Diagnostics", "Test Contract Duration Seconds", 5, "Duration used while 5-second test mode is enabled. Keep this at 5 for rapid expiration testing.");
        CompatibilityDiagnostics = ConfigEntry("4 - Diagnostics", "Compatibility Diagnostics", Toggle.Off, "Logs installed compatibility mods, Harmony patch owners and periodic compatibility summaries. Observation only; it does not alter gameplay.", false);
        CompatibilityCombatLogs = ConfigEntry("4 - Diagnostics", "Compatibility Player PvP Logs", Toggle.Off, "Logs health before/after each player-versus-player ApplyDamage call, including zero-health-loss hits and PvP Biome Dominions spawn protection.", false);
        CompatibilityRpcSummary = ConfigEntry("4 - Diagnostics", "Compatibility RPC Summary", Toggle.Off, "Counts BHC RPC packets and approximate bytes, then writes one compact periodic summary instead of logging every packet.", false);
        CompatibilityInventoryLogs = ConfigEntry("4 - Diagnostics", "Compatibility Inventory Transactions", Toggle.Off, "Logs reward deposit and delivery inventory snapshots to help test ServerCharacters and anti-cheat interactions.", false);
        CompatibilityCaptureExternalCaller = ConfigEntry("4 - Diagnostics", "Compatibility Capture External Caller", Toggle.Off, "Adds stack-trace caller information to selected PvP and damage logs. Enable only during focused tests because stack traces are more expensive.", false);
        // The description states values are clamped to 10 through 600 seconds, so a setting of 5
        // behaves as 10.
        CompatibilitySummaryIntervalSeconds = ConfigEntry("4 - Diagnostics", "Compatibility Summary Interval Seconds", 60f, "Seconds between compact compatibility summaries. Values are clamped between 10 and 600 seconds.", false);
        DiscordWebhookEnabled = ConfigEntry("5 - Discord Webhook", "Enabled", Toggle.Off, "Enables server-only Discord notifications for bounty contract events.", false);
        // Kept unsynchronized so the webhook URL stays in the server's local file and is not sent
        // to clients.
        DiscordWebhookUrl = ConfigEntry("5 - Discord Webhook", "Webhook URL", string.Empty, "Discord webhook URL. This value stays local to the server and is never synchronized to clients.", false);
        DiscordWebhookLanguage = ConfigEntry("5 - Discord Webhook", "Language", "Spanish", "Language used by webhook messages. Supported values: Spanish or English.", false);
        DiscordWebhookUsername = ConfigEntry("5 - Discord Webhook", "Username", "Bounty Hunter", "Display name used by the Discord webhook.", false);
        DiscordWebhookAvatarUrl = ConfigEntry("5 - Discord Webhook", "Avatar URL", string.Empty, "Optional public image URL used as the webhook avatar.", false);
        DiscordNotifyPublished = ConfigEntry("5 - Discord Webhook", "Notify Contract Published", Toggle.On, "Posts one Discord message when a contract is successfully published.", false);
        DiscordNotifyResolved = ConfigEntry("5 - Discord Webhook", "Notify Contract Resolved", Toggle.On, "Posts when a hunter wins, the target defeats all hunters, the target survives the timer, or a contract expires without hunters.", false);
        DiscordNotifyCancelled = ConfigEntry("5 - Discord Webhook", "Notify Contract Cancelled", Toggle.On, "Posts when the creator cancels a contract and reports what happened to the reward and bond.", false);
        DiscordNotifyAdminRemoved = ConfigEntry("5 - Discord Webhook", "Notify Admin Removed", Toggle.Off, "Posts when an administrator removes a contract.", false);
    }

    /// <summary>
    /// Binds one entry and registers it with ConfigSync, then marks whether ServerSync should push
    /// it from the server; every entry is registered, even local ones, and synchronized defaults to
    /// true.
    /// </summary>
    private ConfigEntry<T> ConfigEntry<T>(string section, string key, T value, string description, bool synchronized = true)
    {
        // The suffix is added to the description text so the config file shows whether each entry
        // is server-controlled.
        ConfigDescription configDescription = new(description + (synchronized ? " [Synced with Server]" : " [Not Synced with Server]"));
        ConfigEntry<T> config = Config.Bind(section, key, value, configDescription);
        SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(config);
        // Set after registration; with false the entry stays in ConfigSync but keeps its local
        // value.
        syncedConfigEntry.SynchronizedConfig = synchronized;
        return config;
    }

    /// <summary>
    /// Watches only the plugin's own config file and reloads it when it is changed, created or
    /// renamed on disk.
    /// </summary>
    private void SetupWatcher()
    {
        string filter = ModGUID + ".cfg";
        string path = Path.Combine(Paths.ConfigPath, filter);
        _watcher = new FileSystemWatcher(Paths.ConfigPath, filter);
        FileSystemEventHandler reload = (_, _) =>
        {
            // Each event can fire while the file is being replaced or deleted. Skipping a missing
            // file avoids reloading from nothing.
            if (!File.Exists(path)) return;
            // Reload errors are logged instead of thrown, so a locked or malformed file leaves the
            // current values in place rather than breaking the handler.
            try { Config.Reload(); }
            catch (Exception ex) { BountyDiagnostics.Error("CONFIG", "Failed to reload configuration: " + ex.Message); }
        };
        _watcher.Changed += reload;
        _watcher.Created += reload;
        // Renamed uses a different delegate type; since RenamedEventArgs derives from
        // FileSystemEventArgs, the Invoke method group converts to it and the same handler runs.
        _watcher.Renamed += reload.Invoke;
        // BepInEx's synchronizing object marshals watcher events, which FileSystemWatcher raises
        // on a worker thread, onto Unity's main thread before Config.Reload runs.
        _watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
        // Enabled only after the handlers and the synchronizing object are set, so no event
        // arrives before they are in place.
        _watcher.EnableRaisingEvents = true;
    }
}
