/*
 * Keeps the local character's blood hunt state on the client, persisting a HuntProfile as JSON in
 * the player's custom data and reconciling it with snapshots from the server. Tick drives the flow
 * each frame: it loads the profile when the local Player object changes, syncs every 1.5 seconds,
 * and advances the menu and presentation. Starting a hunt runs Assign first, then PayForAssignment
 * when the server offers the new snapshot; a short assignment window ties the two together.
 * ClaimRewards hands out essence, commits the result and writes a per-world receipt, after which
 * server snapshots for that hunt are ignored. ProfileSaved clears the unsaved markers that hold
 * back the payment confirmation and the receipt in Sync.
 */
namespace Vampirizm.Hunts;

using System;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using Vampirizm.Core;

internal static class BloodHuntClient
{
    /// <summary>
    /// Key in Player.m_customData under which the serialized HuntProfile is kept.
    /// </summary>
    private const string ProfileKey = "vampirizm_blood_hunts_1";
    private static Player _player;
    private static long _character;
    private static HuntProfile _profile;
    /// <summary>
    /// _corrupt is set when the stored JSON fails to parse; it hides the profile so nothing
    /// overwrites that stored text. _inside remembers whether the player was at the site last tick,
    /// so the night hint fires only on entry.
    /// </summary>
    private static bool _corrupt, _inside;
    internal static bool ServerEnabled { get; private set; } = true;
    /// <summary>
    /// _receivedAt is when the current snapshot arrived and drives the local countdown in
    /// Remaining; _assignUntil ends the window in which an assignment offer is accepted.
    /// </summary>
    private static float _nextSync, _receivedAt, _assignUntil;
    /// <summary>
    /// _assignment is the id sent with the pending Assign request; _unsavedReceipt holds a claimed
    /// hunt id whose receipt has not been saved yet, so Sync withholds it.
    /// </summary>
    private static string _assignment, _unsavedReceipt;
    private static bool _unsavedPayment;
    internal static HuntProfile Profile => _corrupt ? null : _profile;
    internal static HuntSnapshot Current => Profile?.Current;
    /// <summary>
    /// Essence still owed for a finished hunt, e.g. a reward of 5 with 2 delivered gives 3; zero in
    /// any other phase.
    /// </summary>
    internal static int EssenceRemaining => Current?.Phase == HuntPhase.Finished
        ? Mathf.Max(0, Current.EssenceReward - _profile.EssenceDelivered)
        : 0;
    internal static bool Here => Current != null && ZNet.instance != null && Current.World == ZNet.instance.GetWorldUID();
    internal static bool Assigning => Time.unscaledTime < _assignUntil;
    internal static bool CanAssign => Profile != null && Current == null && !Assigning && ServerEnabled;
    /// <summary>
    /// Counts down locally from the server's remaining time: 120 seconds received 30 seconds ago
    /// gives 90, never below zero.
    /// </summary>
    internal static float Remaining => Mathf.Max(0, (Current?.Remaining ?? 0) - (Time.unscaledTime - _receivedAt));

    internal static void Tick()
    {
        var player = Player.m_localPlayer;
        // Without a local character or routed RPC there is nothing to sync, so the menu is closed.
        if (player == null || player.GetPlayerID() == 0 || ZRoutedRpc.instance == null)
        {
            BloodHuntMenu.Close();
            return;
        }
        LoadProfile(player);
        // A corrupt profile stops all hunt activity for this character.
        if (Profile == null) return;
        if (Time.unscaledTime >= _nextSync)
        {
            _nextSync = Time.unscaledTime + 1.5f;
            Sync();
        }
        bool atSite = AtAssignedHunt(player);
        // The night hint is shown only on the tick the player crosses into the site, and only in
        // daytime.
        if (atSite && !_inside && EnvMan.IsDay()) Notify("night");
        _inside = atSite;
        BloodHuntPresentation.Tick(player);
        BloodHuntMenu.Tick();
    }

    /// <summary>
    /// True while the player is alive, not teleporting and within the terrain radius of an assigned
    /// but not yet started hunt in this world.
    /// </summary>
    private static bool AtAssignedHunt(Player player) => player != null && Here &&
        Current.Phase == HuntPhase.Assigned && !player.IsDead() && !player.IsTeleporting() &&
        Utils.DistanceXZ(player.transform.position, Current.Center) <= BloodHuntTerrain.Radius;

    private static void Sync()
    {
        // A receipt that exists only in memory is sent as null, so the server does not learn of a
        // claim that would be lost if the game closed before saving.
        _profile.Receipts.TryGetValue(ZNet.instance.GetWorldUID(), out string receipt);
        BloodHuntNetwork.Sync(receipt != _unsavedReceipt ? receipt : null);
        // Trail points are requested only for active land hunts.
        if (Here && Current.Phase == HuntPhase.Active && !Current.Definition.Sea)
            BloodHuntNetwork.RequestTrail(Current.Id, BloodHuntPresentation.TrailOffset(Current.Id));
    }

    private static void LoadProfile(Player player)
    {
        // Runs once per Player object; a new object for the same character keeps the in-memory
        // profile and copies it into that object's custom data.
        if (_player == player) return;
        _player = player;
        if (_character != player.GetPlayerID())
        {
            _character = player.GetPlayerID();
            _profile = new HuntProfile();
            _corrupt = false;
            _receivedAt = Time.unscaledTime;
            // A missing key leaves a fresh empty profile, and a null deserialization result is
            // replaced by an empty one too.
            if (player.m_customData.TryGetValue(ProfileKey, out string raw))
            {
                try { _profile = JsonConvert.DeserializeObject<HuntProfile>(raw) ?? new HuntProfile(); }
                catch (JsonException error)
                {
                    _corrupt = true;
                    Plugin.Warn("Could not read the character's blood hunts: " + error.Message);
                }
            }
        }
        // Writes the profile back at once so the current Player object carries it; StoreProfile
        // skips this when the profile is corrupt.
        StoreProfile();
        // Forces a sync on the next tick.
        _nextSync = 0;
    }

    private static void StoreProfile()
    {
        // No write happens while the profile is corrupt, which leaves the unreadable JSON intact.
        if (Profile != null && _player != null) _player.m_customData[ProfileKey] = JsonConvert.SerializeObject(_profile);
    }

    /// <summary>
    /// Applies a server snapshot and the server's enabled flag. A null snapshot drops a local hunt
    /// in this world unless it is finished, so unclaimed results survive.
    /// </summary>
    internal static void Receive(HuntSnapshot snapshot, bool enabled)
    {
        ServerEnabled = enabled;
        if (Profile == null) return;
        if (snapshot == null)
        {
            if (Here && Current.Phase != HuntPhase.Finished)
            {
                _profile.Current = null;
                StoreProfile();
            }
            return;
        }
        // Ignores snapshots with an unknown type or for another world, and any snapshot while the
        // local hunt belongs to another world.
        if (snapshot.Type < 0 || snapshot.Type >= HuntDefinition.All.Length || snapshot.World != ZNet.instance.GetWorldUID() ||
            (Current != null && !Here)) return;
        // A hunt whose id matches this world's receipt has already been claimed, so repeats are
        // dropped.
        if (_profile.Receipts.TryGetValue(snapshot.World, out string receipt) && receipt == snapshot.Id) return;
        // Stale snapshots of the same hunt may not move it back to an earlier phase; this relies
        // on HuntPhase values rising in order.
        if (Here && Current.Id == snapshot.Id && Current.Phase > snapshot.Phase) return;
        // Results are redrawn when a hunt first arrives finished or when its finished kill count
        // changes.
        bool refreshResults = snapshot.Phase == HuntPhase.Finished &&
            (Current?.Phase != HuntPhase.Finished || Current.Id != snapshot.Id || Current.Kills != snapshot.Kills);
        // Delivered essence is counted per hunt, so a different id restarts it at zero.
        if (Current?.Id != snapshot.Id) _profile.EssenceDelivered = 0;
        _profile.Current = snapshot;
        _receivedAt = Time.unscaledTime;
        // Any accepted snapshot ends the pending assignment window.
        _assignUntil = 0;
        _assignment = null;
        StoreProfile();
        if (refreshResults) BloodHuntMenu.RefreshResults();
    }

    /// <summary>
    /// Asks the server to assign a hunt type at the altar. The type may not exceed Unlocked, so
    /// types open one at a time; blood is only checked here and is spent in PayForAssignment.
    /// </summary>
    internal static void Assign(Building.BloodAltarInteraction altar, int type)
    {
        if (!CanAssign || type < 0 || type >= HuntDefinition.All.Length || type > _profile.Unlocked ||
            altar == null || !altar.CanInteract(_player) || !altar.View.IsValid()) return;
        var controller = VampireController.Local;
        if (controller == null || !controller.CanChange || !controller.State.IsVampire) return;
        // Cost rises by 5 per type from 50, e.g. type 3 costs 65.
        int cost = HuntDefinition.ActivationCost(type);
        if (controller.State.Blood < cost)
        {
            Notify("no_blood", cost.ToString());
            return;
        }
        // The fresh id marks this request; only a snapshot carrying it within the next 5 seconds
        // will be paid for.
        _assignment = Guid.NewGuid().ToString("N");
        _assignUntil = Time.unscaledTime + 5;
        BloodHuntNetwork.Assign(altar.View.GetZDO().m_uid, type, _profile.Unlocked, _assignment);
    }

    /// Pays exactly once for a fresh hunt; the sealed record also covers a crash before save.
    internal static void PayForAssignment(HuntSnapshot snapshot)
    {
        // Only a valid assigned snapshot for this world, offered while the same local player is
        // present, is considered.
        if (Profile == null || _player == null || _player != Player.m_localPlayer ||
            snapshot == null || snapshot.Type < 0 || snapshot.Type >= HuntDefinition.All.Length ||
            snapshot.Phase != HuntPhase.Assigned || snapshot.World != ZNet.instance.GetWorldUID() ||
            string.IsNullOrEmpty(snapshot.Id)) return;
        string id = snapshot.Id;
        // A hunt already paid for skips spending, so repeated offers of the same id never charge
        // twice.
        if (_profile.PaidAttempt != id)
        {
            // Offers outside the window, with a different id, or while another hunt is held are
            // refused.
            if (!Assigning || _assignment != id || Current != null)
            {
                BloodHuntNetwork.ConfirmPayment(id, paid: false);
                return;
            }
            var controller = VampireController.Local;
            int cost = HuntDefinition.ActivationCost(snapshot.Type);
            if (controller == null || !controller.SpendBlood(cost))
            {
                Notify("no_blood", cost.ToString());
                BloodHuntNetwork.ConfirmPayment(id, paid: false);
                return;
            }
            // The hunt and PaidAttempt go into custom data together with the spent blood before
            // the save.
            _profile.Current = snapshot;
            _profile.PaidAttempt = id;
            _unsavedPayment = true;
            StoreProfile();
        }
        // Confirmation is withheld until ProfileSaved clears _unsavedPayment; if the save fails, a
        // later offer of the same id skips spending and retries the save.
        if (_unsavedPayment)
        {
            try { Game.instance.SavePlayerProfile(false, false); }
            catch (Exception error) { Plugin.Warn("Could not save blood hunt payment: " + error.Message); }
        }
        if (!_unsavedPayment) BloodHuntNetwork.ConfirmPayment(id, paid: true);
    }

    /// Delivers feeding rewards through the inventory first and only then records quest progress.
    internal static void ClaimRewards()
    {
        var hunt = Current;
        if (hunt?.Phase != HuntPhase.Finished || _player == null || _player != Player.m_localPlayer ||
            _player.IsDead() || _player.IsTeleporting() || _player.InCutscene()) return;
        // All owed essence must be in the inventory before the result is committed; a partial
        // delivery returns and waits for another claim.
        if (EssenceRemaining > 0 && !DeliverEssence(hunt)) return;
        // Marked unsaved before ConfirmResult writes the receipt, so Sync withholds the receipt
        // until the save is confirmed.
        _unsavedReceipt = hunt.Id;
        _profile.ConfirmResult();
        SaveClaim();
        // When the save has already cleared the marker, the receipt is sent right away; otherwise
        // the next tick's sync sends null in its place.
        if (_unsavedReceipt == null) Sync();
        _nextSync = 0;
        Notify(hunt.EssenceReward > 0 ? "reward_claimed" : "claimed");
    }

    /// <summary>
    /// Adds owed essence one item at a time, each a stack-1 clone tagged with the current world
    /// level, stopping when the inventory refuses. E.g. with 5 owed, 2 already delivered and room
    /// for 2, the count reaches 4, the partial progress is saved and the player is asked to make
    /// room.
    /// </summary>
    private static bool DeliverEssence(HuntSnapshot hunt)
    {
        var essencePrefab = ObjectDB.instance?.GetItemPrefab(hunt.Definition.Essence);
        var essence = essencePrefab?.GetComponent<ItemDrop>();
        if (essence == null)
        {
            Notify("reward_unavailable");
            return false;
        }
        var reward = essence.m_itemData.Clone();
        reward.m_dropPrefab = essencePrefab;
        reward.m_stack = 1;
        reward.m_worldLevel = (byte)Game.m_worldLevel;
        var inventory = _player.GetInventory();
        int deliveredBefore = _profile.EssenceDelivered;
        while (_profile.EssenceDelivered < hunt.EssenceReward && inventory.CanAddItem(reward, 1) &&
            inventory.AddItem(reward.Clone())) _profile.EssenceDelivered++;
        // True only when the full reward has been delivered.
        if (_profile.EssenceDelivered == hunt.EssenceReward) return true;
        // Saving after a partial delivery keeps EssenceDelivered in step with the items handed
        // out.
        if (_profile.EssenceDelivered != deliveredBefore) SaveClaim();
        Notify("reward_inventory_full");
        return false;
    }

    private static void SaveClaim()
    {
        StoreProfile();
        try { Game.instance.SavePlayerProfile(false, false); }
        catch (Exception error) { Plugin.Warn("Could not save blood hunt result: " + error.Message); }
    }

    /// <summary>
    /// Only a save of the game's own current profile clears the unsaved markers.
    /// </summary>
    internal static void ProfileSaved(PlayerProfile profile)
    {
        if (Game.instance != null && Game.instance.GetPlayerProfile() == profile)
        {
            _unsavedReceipt = null;
            _unsavedPayment = false;
        }
    }

    /// <summary>
    /// Returns every field to its starting value, with ServerEnabled back to true, so the next Tick
    /// reloads from custom data.
    /// </summary>
    internal static void Reset()
    {
        BloodHuntMenu.Reset();
        BloodHuntPresentation.Reset();
        _player = null;
        _character = 0;
        _profile = null;
        _corrupt = _inside = false;
        ServerEnabled = true;
        _nextSync = _receivedAt = _assignUntil = 0;
        _unsavedReceipt = _assignment = null;
        _unsavedPayment = false;
    }

    internal static void Notify(string key, params string[] args)
    {
        // Every message also cancels the pending assignment, so any notice ends the window.
        _assignUntil = 0;
        _assignment = null;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Text(key, args));
    }

    /// <summary>
    /// Keys are prefixed with $vampirizm_hunt_, matching the tables registered below.
    /// </summary>
    internal static string Text(string key, params string[] args) =>
        global::Localization.instance.Localize("$vampirizm_hunt_" + key, args);
    /// <summary>
    /// Nests the localized target name into the name pattern, e.g. "Hunt the Bear".
    /// </summary>
    internal static string Title(HuntDefinition definition) => Text("name", Text(definition.Key));

    /// <summary>
    /// Adds English and Russian strings; each key is the Text prefix without the $ sign, and $1,
    /// $2, $3 mark the arguments.
    /// </summary>
    internal static void RegisterLocalization()
    {
        var loc = LocalizationManager.Instance.GetLocalization();
        string lang = "English";
        loc.AddTranslation(ref lang, new System.Collections.Generic.Dictionary<string, string>
        {
            ["vampirizm_hunt_title"] = "Blood Hunt", ["vampirizm_hunt_open"] = "Open Blood Hunt",
            ["vampirizm_hunt_name"] = "Hunt $1",
            ["vampirizm_hunt_bear"] = "the Bear", ["vampirizm_hunt_serpent"] = "the Sea Serpent",
            ["vampirizm_hunt_ulv"] = "the Ulv", ["vampirizm_hunt_berserker"] = "the Fuling Berserker",
            ["vampirizm_hunt_asksvin"] = "the Asksvin", ["vampirizm_hunt_moose"] = "the Moose",
            ["vampirizm_hunt_stats"] = "Best $1 · Last $2 · Attempts $3",
            ["vampirizm_hunt_start"] = "Start hunt", ["vampirizm_hunt_cost"] = "Hunt costs $1 blood points",
            ["vampirizm_hunt_no_blood"] = "You need $1 blood points to begin this hunt",
            ["vampirizm_hunt_close"] = "Close", ["vampirizm_hunt_confirm"] = "Record hunt result",
            ["vampirizm_hunt_confirm_status"] = "Record the hunt result in your inventory",
            ["vampirizm_hunt_claim"] = "Claim blood essence ($1)",
            ["vampirizm_hunt_claim_status"] = "Claim your blood essence in your inventory",
            ["vampirizm_hunt_reward_claimed"] = "Blood hunt rewards claimed",
            ["vampirizm_hunt_reward_inventory_full"] = "Make room in your inventory to claim the remaining blood essence",
            ["vampirizm_hunt_reward_unavailable"] = "The blood essence item is unavailable. Try again when it is restored.",
            ["vampirizm_hunt_claimed"] = "Blood hunt result recorded",
            ["vampirizm_hunt_search"] = "Finding a hunting ground…",
            ["vampirizm_hunt_assigned"] = "Hunting ground marked on the map",
            ["vampirizm_hunt_night"] = "Return at night to begin the hunt",
            ["vampirizm_hunt_other_world"] = "Your hunt is in another world",
            ["vampirizm_hunt_progress"] = "Targets killed $1 / $2",
            ["vampirizm_hunt_disabled"] = "The server has disabled new blood hunts",
            ["vampirizm_hunt_prefab"] = "The hunt target or its blood essence is unavailable in this game version",
            ["vampirizm_hunt_no_site"] = "No suitable hunting ground found",
            ["vampirizm_hunt_retry"] = "Wait a moment before trying again"
        });
        // The Russian table repeats the English key set.
        lang = "Russian";
        loc.AddTranslation(ref lang, new System.Collections.Generic.Dictionary<string, string>
        {
            ["vampirizm_hunt_title"] = "Кровавая охота", ["vampirizm_hunt_open"] = "Открыть меню кровавых охот",
            ["vampirizm_hunt_name"] = "Охота на $1",
            ["vampirizm_hunt_bear"] = "медведя", ["vampirizm_hunt_serpent"] = "морского змея",
            ["vampirizm_hunt_ulv"] = "ульва", ["vampirizm_hunt_berserker"] = "фулинга-берсерка",
            ["vampirizm_hunt_asksvin"] = "пеплозавра", ["vampirizm_hunt_moose"] = "лося",
            ["vampirizm_hunt_stats"] = "Лучший $1 · Последний $2 · Попыток $3",
            ["vampirizm_hunt_start"] = "Начать охоту", ["vampirizm_hunt_cost"] = "$1 очков крови за охоту",
            ["vampirizm_hunt_no_blood"] = "Для начала охоты нужно $1 очков крови",
            ["vampirizm_hunt_close"] = "Закрыть", ["vampirizm_hunt_confirm"] = "Записать результат охоты",
            ["vampirizm_hunt_confirm_status"] = "Запишите результат охоты в инвентаре",
            ["vampirizm_hunt_claim"] = "Забрать эссенцию ($1)",
            ["vampirizm_hunt_claim_status"] = "Заберите кровавую эссенцию через инвентарь",
            ["vampirizm_hunt_reward_claimed"] = "Награда за кровавую охоту получена",
            ["vampirizm_hunt_reward_inventory_full"] = "Освободите место в инвентаре, чтобы забрать оставшуюся эссенцию",
            ["vampirizm_hunt_reward_unavailable"] = "Кровавая эссенция недоступна. Попробуйте снова, когда предмет будет восстановлен.",
            ["vampirizm_hunt_claimed"] = "Результат кровавой охоты сохранён",
            ["vampirizm_hunt_search"] = "Поиск места для охоты…",
            ["vampirizm_hunt_assigned"] = "Место охоты отмечено на карте",
            ["vampirizm_hunt_night"] = "Приходите ночью, чтобы начать охоту",
            ["vampirizm_hunt_other_world"] = "Ваша охота проходит в другом мире",
            ["vampirizm_hunt_progress"] = "Убито целей $1 из $2",
            ["vampirizm_hunt_disabled"] = "Сервер отключил назначение новых кровавых охот",
            ["vampirizm_hunt_prefab"] = "Цель или её кровавая эссенция недоступна в этой версии игры",
            ["vampirizm_hunt_no_site"] = "Подходящее место для охоты не найдено",
            ["vampirizm_hunt_retry"] = "Подождите немного перед следующей попыткой"
        });
    }
}
