/*
 * Keeps a server-side ledger of blood hunts, one round per hunter (player ID). A round is
 * requested at an altar and held until payment is confirmed. It spawns persistent creature records
 * once the hunter stands inside the site during the night window, counts down while active, and is
 * torn down when it finishes. Rounds live in a static dictionary that is saved as JSON into a
 * single persistent ledger record; it is loaded lazily by the first call that needs it and
 * rewritten every two seconds from Tick. Every network handler goes through Load and checks that
 * the sender owns the player or target record before it changes state. While a round is active the
 * clock is held at night, and targets far from every viewer are walked toward retreat goals that
 * BloodHuntTerrain picks from terrain height, biome, water and lava checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using Vampirizm.Building;

namespace Vampirizm.Hunts
{
    /// <summary>
    /// Static state only; Reset must run before the ledger can be read again, because Load caches
    /// its first result.
    /// </summary>
    internal static class BloodHuntServer
    {
        private const string LedgerPrefab = "VampirizmHuntLedger";
        /// <summary>
        /// The ledger JSON is stored under this key, and Load also uses the key's hash to find the
        /// ledger among all records that carry it.
        /// </summary>
        private const string LedgerKey = "vampirizm_hunts_1";
        /// <summary>
        /// Stamped on every spawned target with the round's attempt id; RestoreTargets,
        /// RemoveTargets and TryTarget all compare it with the round before acting on the record.
        /// </summary>
        internal const string AttemptKey = "vampirizm_hunt_id";
        internal const string HunterKey = "vampirizm_hunt_owner";
        /// <summary>
        /// Index of the target's entry in round.Targets, written at spawn and read back to rebind
        /// ids after a reload and to look up the target on death and track reports.
        /// </summary>
        private const string SlotKey = "vampirizm_hunt_slot";
        internal const string TypeKey = "vampirizm_hunt_type";
        internal const string EssenceOnClaimKey = "vampirizm_hunt_essence_on_claim";
        internal const string HomeKey = "vampirizm_hunt_home";
        internal const string CenterKey = "vampirizm_hunt_center";
        /// <summary>
        /// Length in world units of one server-driven retreat step.
        /// </summary>
        private const float RetreatStepLength = 5f;
        /// <summary>
        /// Horizontal distance from any viewer within which a target is left to live movement
        /// instead of virtual steps.
        /// </summary>
        private const float VisibleHandoffDistance = 60f;
        /// <summary>
        /// Keyed by hunter player ID, so a hunter can never hold two rounds at once.
        /// </summary>
        private static readonly Dictionary<long, HuntRound> Rounds = new Dictionary<long, HuntRound>();
        /// <summary>
        /// Earliest Time.unscaledTime at which each hunter may be assigned again; it is not saved
        /// in the ledger and is emptied by Reset.
        /// </summary>
        private static readonly Dictionary<long, float> NextAssignment = new Dictionary<long, float>();
        /// <summary>
        /// Scratch list reused by Tick so that rounds can be removed after the dictionary
        /// enumeration has ended.
        /// </summary>
        private static readonly List<long> Obsolete = new List<long>();
        private static ZDO _ledger;
        private static bool _loaded;
        /// <summary>
        /// Set when the ledger fails to parse or validate; Save then never writes, so the stored
        /// ledger is left as it was until Reset.
        /// </summary>
        private static bool _blocked;
        /// <summary>
        /// Elapsed time is only charged when both this flag and the current tick see players, so
        /// time with nobody online never drains Remaining.
        /// </summary>
        private static bool _hadPlayers;
        /// <summary>
        /// Latches once a non-dedicated host has had a local player; from then on the host always
        /// counts as present.
        /// </summary>
        private static bool _hostJoined;
        /// <summary>
        /// All four timestamps are in realtimeSinceStartup seconds.
        /// </summary>
        private static double _lastTick;
        private static double _nextSave;
        private static double _nextArrival;
        private static double _nextRetreat;

        /// <summary>
        /// Tick uses this to decide whether to hold the night.
        /// </summary>
        internal static bool HoldsNight
        {
            get { return Rounds.Values.Any(round => round.State.Phase == HuntPhase.Active); }
        }

        /// <summary>
        /// Registers an empty persistent prefab whose only purpose here is to carry the ledger
        /// record; Load waits until ZNetScene can resolve it.
        /// </summary>
        internal static void RegisterPrefab()
        {
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(LedgerPrefab);
            prefab.GetComponent<ZNetView>().m_persistent = true;
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
        }

        /// <summary>
        /// Any record with a non-empty attempt id counts, whether or not its round still exists.
        /// </summary>
        internal static bool IsTarget(ZDO data)
        {
            return data != null && !string.IsNullOrEmpty(data.GetString(AttemptKey));
        }

        /// <summary>
        /// Returns whether round state is usable. While the server, ZDOMan, ZNetScene or the ledger
        /// prefab is missing, it returns false without latching, so later calls retry. After the
        /// first real attempt the answer is cached as !_blocked.
        /// </summary>
        private static bool Load()
        {
            if (_loaded)
            {
                return !_blocked;
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null ||
                ZNetScene.instance.GetPrefab(LedgerPrefab) == null)
            {
                return false;
            }

            _loaded = true;
            // Scans every record holding the ledger key and keeps the first whose prefab is the
            // ledger prefab; if there is none, rounds start empty and Save creates a ledger later.
            _ledger = ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, LedgerKey.GetStableHashCode())
                .Select(ZDOMan.instance.GetZDO)
                .FirstOrDefault(data => data?.GetPrefab() == LedgerPrefab.GetStableHashCode());
            if (_ledger == null)
            {
                return true;
            }

            try
            {
                var loaded = JsonConvert.DeserializeObject<List<HuntRound>>(_ledger.GetString(LedgerKey));
                // A null list, a duplicate hunter in Rounds.Add or any invalid record throws into
                // the catch below, so one bad entry discards the whole ledger rather than loading
                // part of it.
                foreach (var round in loaded)
                {
                    // A record is rejected when it has no state or targets, when its type index
                    // falls outside HuntDefinition.All, when its id is empty, or when its phase is
                    // not a defined HuntPhase value.
                    if (round?.State == null || round.Targets == null || round.State.Type < 0 ||
                        round.State.Type >= HuntDefinition.All.Length || string.IsNullOrEmpty(round.State.Id) ||
                        !Enum.IsDefined(typeof(HuntPhase), round.State.Phase))
                    {
                        throw new JsonException("Invalid hunt record.");
                    }

                    Rounds.Add(round.Hunter, round);
                }

                // Rebinds target ids from the live records that carry each round's attempt id.
                RestoreTargets();
            }
            catch (Exception error)
            {
                // Clears rounds and blocks every handler for the rest of the session.
                _blocked = true;
                Rounds.Clear();
                Plugin.Warn($"Could not read the blood hunt ledger: {error.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only records whose hunter has a round with the same attempt id, and whose slot is in
        /// range, overwrite that slot's Id. Slots with no matching record keep the id read from the
        /// ledger.
        /// </summary>
        private static void RestoreTargets()
        {
            foreach (var id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, AttemptKey.GetStableHashCode()))
            {
                var data = ZDOMan.instance.GetZDO(id);
                HuntRound round;
                if (data == null || !Rounds.TryGetValue(data.GetLong(HunterKey), out round) ||
                    data.GetString(AttemptKey) != round.State.Id)
                {
                    continue;
                }

                var slot = data.GetInt(SlotKey, -1);
                if (slot >= 0 && slot < round.Targets.Count)
                {
                    round.Targets[slot].Id = id;
                }
            }
        }

        internal static void Save()
        {
            // && binds tighter than ||, so the last test is "no ledger yet and no rounds"; a world
            // that has never had a round therefore gets no ledger record.
            if (!_loaded || _blocked || _ledger == null && Rounds.Count == 0)
            {
                return;
            }

            if (_ledger == null)
            {
                var hash = LedgerPrefab.GetStableHashCode();
                // The ledger is created on the first save that has rounds, at a fixed position,
                // and marked persistent so it outlives the session.
                _ledger = ZDOMan.instance.CreateNewZDO(new Vector3(20000f, 0f, 20000f), hash);
                _ledger.SetPrefab(hash);
                _ledger.Persistent = true;
            }

            // Ownership is taken before writing; the whole dictionary, claimed and finished rounds
            // included, is rewritten on each save.
            if (!_ledger.IsOwner())
            {
                _ledger.SetOwner(ZNet.GetUID());
            }

            _ledger.Set(LedgerKey, JsonConvert.SerializeObject(Rounds.Values));
        }

        internal static void Reset()
        {
            Rounds.Clear();
            NextAssignment.Clear();
            _ledger = null;
            // Clearing _loaded makes the next Load read the ledger again.
            _hostJoined = _hadPlayers = _blocked = _loaded = false;
            _nextRetreat = _nextArrival = _nextSave = _lastTick = 0d;
        }

        /// <summary>
        /// Meant to be called repeatedly on the server; a single pass advances every round by its
        /// phase, prunes finished ones and saves.
        /// </summary>
        internal static void Tick()
        {
            if (!Load())
            {
                return;
            }

            var now = Time.realtimeSinceStartupAsDouble;
            // A non-dedicated server with a local player counts as having players from then on.
            _hostJoined |= !ZNet.instance.IsDedicated() && Player.m_localPlayer != null;
            var hasPlayers = _hostJoined || Player.m_localPlayer != null ||
                ZNet.instance.GetPeers().Any(peer => peer.IsReady());

            // For example, with players present at ticks 10.0 and 10.4, delta is 0.4; if the
            // earlier tick saw nobody, delta is 0, so the gap is not charged.
            var deltaSeconds = hasPlayers && _hadPlayers ? (float) (now - _lastTick) : 0f;
            _lastTick = now;
            _hadPlayers = hasPlayers;
            // Timestamps are updated before this early return, so the first tick after a round
            // appears never receives a stale, large delta.
            if (Rounds.Count == 0)
            {
                return;
            }

            // Arrival checks run at most every 0.5 s and retreats every 1 s, and only while
            // players are present; retreats also need world generation to be ready.
            var hasArrival = hasPlayers && now >= _nextArrival;
            if (hasArrival)
            {
                _nextArrival = now + 0.5;
            }

            var hasRetreat = hasPlayers && now >= _nextRetreat && ZoneSystem.instance != null && WorldGenerator.instance != null;
            if (hasRetreat)
            {
                _nextRetreat = now + 1d;
            }

            Obsolete.Clear();
            foreach (var round in Rounds.Values)
            {
                var state = round.State;
                switch (state.Phase)
                {
                    case HuntPhase.Assigned:
                        // Assigned rounds never start while payment is still pending.
                        if (hasArrival && !round.AwaitingPayment)
                        {
                            TryStart(round);
                        }

                        break;
                    case HuntPhase.Active:
                        // Remaining is clamped at zero; the round finishes when time runs out or
                        // when kills reach the definition's Count.
                        state.Remaining = Mathf.Max(0f, state.Remaining - deltaSeconds);
                        if (state.Remaining == 0f || state.Kills == state.Definition.Count)
                        {
                            Finish(round);
                        }
                        else if (hasRetreat && !state.Definition.Sea)
                        {
                            AdvanceRetreats(round);
                        }

                        break;
                    case HuntPhase.Finished:
                        // A finished round repeats RemoveTargets on every tick until nothing is
                        // left to destroy. It is dropped only once Sync has also marked it
                        // claimed; unclaimed finished rounds stay so that the hunter can still
                        // sync them.
                        if (RemoveTargets(round) && round.Claimed)
                        {
                            Obsolete.Add(round.Hunter);
                        }

                        break;
                }
            }

            // Removal happens after the loop because the dictionary cannot change while it is
            // being enumerated.
            foreach (var hunter in Obsolete)
            {
                Rounds.Remove(hunter);
            }

            // Saves every 2 s whether or not anything changed.
            if (now >= _nextSave)
            {
                _nextSave = now + 2d;
                Save();
            }

            if (HoldsNight)
            {
                KeepNight();
            }
        }

        /// <summary>
        /// Handles an altar request. A disabled feature is reported to the sender. An existing
        /// unclaimed round makes the request do nothing without a reply. Invalid input is dropped
        /// silently. Cooldown or leftover targets get "retry". If every check passes, a new round
        /// is stored awaiting payment and payment is requested.
        /// </summary>
        internal static void Assign(long sender, ZDOID altarId, int type, int unlocked, string attempt)
        {
            ZDO player;
            long hunter;
            if (!Load() || !TryPlayer(sender, out player, out hunter))
            {
                return;
            }

            if (!Plugin.Instance.Settings.BloodHuntsEnabled.Value)
            {
                BloodHuntNetwork.Message(sender, "disabled");
                return;
            }

            HuntRound round;
            if (Rounds.TryGetValue(hunter, out round) && !round.Claimed)
            {
                return;
            }

            // Here the round is already claimed; leftover target ids mean RemoveTargets has not
            // yet cleared them, so a new round would collide.
            if (round != null && round.Targets.Any(target => target.Id != ZDOID.None))
            {
                BloodHuntNetwork.Message(sender, "retry");
                return;
            }

            Guid guid;
            ZDO altar;
            // The type must exist and must not exceed unlocked (unlocked 2 allows types 0 to 2).
            // The attempt must parse as a 32-digit GUID in "N" format. The player must carry the
            // vampire flag and be alive, and the altar record must exist, be a blood_altar, and
            // lie within the interaction distance plus 0.5.
            if (type < 0 || type >= HuntDefinition.All.Length || type > unlocked ||
                !Guid.TryParseExact(attempt, "N", out guid) ||
                !player.GetBool("com.syrizo.vampirizm.vampire") || player.GetBool(ZDOVars.s_dead) ||
                (altar = ZDOMan.instance.GetZDO(altarId)) == null ||
                altar.GetPrefab() != "blood_altar".GetStableHashCode() ||
                Vector3.Distance(altar.GetPosition(), player.GetPosition()) > Plugin.Instance.AltarSettings.Current.InteractionDistanceM + 0.5f)
            {
                return;
            }

            // The access check only runs when the player object is loaded on this server; a remote
            // player without a local instance skips it.
            var summoner = ZNetScene.instance.FindInstance(player);
            if (summoner != null && !BloodAltarAccess.Check(summoner.GetComponent<Player>(), altar.GetPosition()))
            {
                return;
            }

            float next;
            if (NextAssignment.TryGetValue(hunter, out next) && Time.unscaledTime < next)
            {
                BloodHuntNetwork.Message(sender, "retry");
                return;
            }

            // The cooldown is set before the prefab and site checks, so failed site searches (up
            // to 1600 candidates) are also limited to one per 2 s.
            NextAssignment[hunter] = Time.unscaledTime + 2f;
            var definition = HuntDefinition.All[type];
            if (ZNetScene.instance.GetPrefab(definition.Prefab)?.GetComponent<ZNetView>() == null || ZNetScene.instance.GetPrefab(definition.Essence) == null)
            {
                BloodHuntNetwork.Message(sender, "prefab");
                return;
            }
            Vector3 center;
            if (!BloodHuntTerrain.FindCenter(definition, out center))
            {
                BloodHuntNetwork.Message(sender, "no_site");
                return;
            }

            var state = new HuntSnapshot
            {
                Id = attempt,
                World = ZNet.instance.GetWorldUID(),
                Type = type,
                Center = center,
                Remaining = definition.Seconds,
                Phase = HuntPhase.Assigned
            };
            // Replaces any claimed round this hunter still had.
            Rounds[hunter] = new HuntRound { Hunter = hunter, State = state, AwaitingPayment = true };
            Save();
            BloodHuntNetwork.RequestPayment(sender, state);
        }

        /// <summary>
        /// Only acts on the hunter's round that is awaiting payment with the same attempt id. A
        /// refusal deletes the round; a payment clears the flag so Tick may start it.
        /// </summary>
        internal static void ConfirmPayment(long sender, string attempt, bool paid)
        {
            long hunter;
            HuntRound round;
            ZDO player;
            if (!Load() || !TryPlayer(sender, out player, out hunter) || !Rounds.TryGetValue(hunter, out round) ||
                !round.AwaitingPayment || round.State.Id != attempt)
            {
                return;
            }

            if (!paid)
            {
                Rounds.Remove(hunter);
                Save();
                return;
            }

            round.AwaitingPayment = false;
            Save();
            BloodHuntNetwork.Snapshot(sender, round.State);
            BloodHuntNetwork.Message(sender, "assigned");
        }

        /// <summary>
        /// Sends payment again if it is still pending. A finished round is marked claimed only when
        /// the receipt matches its attempt id. The hunter then gets the current state, or null when
        /// there is no round or it is claimed; claimed rounds are removed by Tick once their
        /// targets are gone.
        /// </summary>
        internal static void Sync(long sender, string receipt)
        {
            long hunter;
            HuntRound round;
            ZDO player;
            if (!Load() || !TryPlayer(sender, out player, out hunter))
            {
                return;
            }

            Rounds.TryGetValue(hunter, out round);
            if (round != null && round.AwaitingPayment)
            {
                BloodHuntNetwork.RequestPayment(sender, round.State);
                return;
            }

            if (round != null && round.State.Phase == HuntPhase.Finished && round.State.Id == receipt && !round.Claimed)
            {
                round.Claimed = true;
                Save();
            }

            BloodHuntNetwork.Snapshot(sender, round == null || round.Claimed ? null : round.State);
        }

        /// <summary>
        /// Serves the deferred trail of an active round from offset onward; an offset equal to or
        /// past the end is ignored, so with 10 points an offset of 10 sends nothing.
        /// </summary>
        internal static void RequestTrail(long sender, string attempt, int offset)
        {
            long hunter;
            HuntRound round;
            ZDO player;
            if (!Load() || !TryPlayer(sender, out player, out hunter) || !Rounds.TryGetValue(hunter, out round) ||
                round.State.Phase != HuntPhase.Active || round.State.Id != attempt || offset < 0 ||
                offset >= round.DeferredTrail.Count)
            {
                return;
            }

            BloodHuntNetwork.DeferredTrail(sender, attempt, round.DeferredTrail, offset);
        }

        /// <summary>
        /// The hunter must be a living vampire, not mid-teleport if loaded here, within Radius
        /// horizontally of the site centre, inside the night window, and not skipping time.
        /// </summary>
        private static bool CanStart(ZDO player, HuntSnapshot state)
        {
            if (!player.GetBool("com.syrizo.vampirizm.vampire") || player.GetBool(ZDOVars.s_dead))
            {
                return false;
            }

            var playerObject = ZNetScene.instance.FindInstance(player);
            return (playerObject == null || playerObject.GetComponent<Player>()?.IsTeleporting() != true) &&
                Utils.DistanceXZ(player.GetPosition(), state.Center) <= BloodHuntTerrain.Radius && WithinNight() && !EnvMan.instance.IsTimeSkipping();
        }

        private static void TryStart(HuntRound round)
        {
            var state = round.State;
            // NextSpawnAt is pushed forward only after the hunter is found and able to start, so
            // failed spawn-position searches retry every 2 s.
            if (Time.unscaledTime < round.NextSpawnAt)
            {
                return;
            }

            var hunterPeerId = FindHunterPeer(round.Hunter);
            ZDO hunter;
            long playerId;
            if (hunterPeerId == 0 || !TryPlayer(hunterPeerId, out hunter, out playerId) || !CanStart(hunter, state))
            {
                return;
            }

            round.NextSpawnAt = Time.unscaledTime + 2f;
            var definition = state.Definition;
            var template = ZNetScene.instance.GetPrefab(definition.Prefab)?.GetComponent<ZNetView>();
            if (template == null)
            {
                return;
            }

            // Every position is found before any record is created, so a partial group is never
            // spawned.
            var positions = new List<Vector3>(definition.Count);
            if (!BloodHuntTerrain.SpawnPositions(definition, state.Center, positions))
            {
                return;
            }

            var prefab = definition.Prefab.GetStableHashCode();
            // Land creatures with MonsterAI are spawned awake.
            var vampireTarget = !definition.Sea && template.GetComponent<MonsterAI>() != null;
            foreach (var position in positions)
            {
                var data = ZDOMan.instance.CreateNewZDO(position, prefab);
                data.SetPrefab(prefab);
                data.Persistent = true;
                data.Type = template.m_type;
                data.Distant = template.m_distant;
                data.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                data.Set(AttemptKey, state.Id);
                data.Set(HunterKey, round.Hunter);
                // The slot equals the index of the entry appended to Targets below, keeping slot
                // and list position in step.
                data.Set(SlotKey, round.Targets.Count);
                data.Set(TypeKey, state.Type);
                data.Set(EssenceOnClaimKey, true);
                data.Set(HomeKey, position);
                data.Set(CenterKey, state.Center);
                if (vampireTarget)
                {
                    data.Set(ZDOVars.s_sleeping, false);
                }

                if (!definition.Sea)
                {
                    // Each land target gets its retreat goal at spawn; AdvanceRetreats recomputes
                    // it if it is missing.
                    data.Set("vampirizm_hunt_retreat_goal", BloodHuntTerrain.Retreat(position, state.Center));
                }

                round.Targets.Add(new HuntTarget { Id = data.m_uid });
            }

            // The phase turns Active only after all targets exist, and Remaining starts draining
            // on the next Tick.
            state.EssenceOnClaim = true;
            state.Phase = HuntPhase.Active;
            Save();
            BloodHuntNetwork.Snapshot(hunterPeerId, state);
        }

        /// <summary>
        /// For each living, persistent target of this attempt: when a viewer is near, it clears the
        /// virtual flag and leaves movement to live AI. Otherwise the server moves the record one
        /// step toward its retreat goal.
        /// </summary>
        private static void AdvanceRetreats(HuntRound round)
        {
            foreach (var target in round.Targets)
            {
                if (target.Killed || target.Id == ZDOID.None)
                {
                    continue;
                }

                var data = ZDOMan.instance.GetZDO(target.Id);
                if (data == null || !data.Persistent || data.GetString(AttemptKey) != round.State.Id)
                {
                    continue;
                }

                var position = data.GetPosition();
                Vector3 retreat;
                if (!data.GetVec3("vampirizm_hunt_retreat_goal", out retreat))
                {
                    retreat = BloodHuntTerrain.Retreat(position, round.State.Center);
                    data.Set("vampirizm_hunt_retreat_goal", retreat);
                }

                var offset = retreat - position;
                offset.y = 0f;
                var distance = offset.magnitude;
                var arrived = data.GetBool("vampirizm_hunt_retreat_arrived") || distance <= BloodHuntMovement.ArrivalDistance;
                // For example, with the goal 12 units away, ahead lies 5 units along the offset
                // (offset times 5/12); with it 3 units away, ahead is the goal itself.
                var ahead = arrived ? position : position + offset * (Mathf.Min(RetreatStepLength, distance) / distance);
                // The handoff test uses both the current and the next position, so a step into a
                // viewer's active area is also left to live movement.
                if (NeedsLiveMovement(position, ahead))
                {
                    if (data.GetBool("vampirizm_hunt_retreat_virtual"))
                    {
                        data.Set("vampirizm_hunt_retreat_virtual", false);
                    }

                    continue;
                }

                Vector3 next;
                // Arrived targets and blocked steps stay where they are.
                if (arrived || !TryVirtualStep(position, retreat, ahead, out next))
                {
                    continue;
                }

                // The server takes ownership before writing the flags and the new position; a
                // loaded instance has its rigidbody and transform moved too, so it matches the
                // record.
                data.SetOwner(ZNet.GetUID());
                data.Set("vampirizm_hunt_retreat_virtual", true);
                data.Set("vampirizm_hunt_retreat_align_ground", true);
                data.SetPosition(next);
                var loaded = ZNetScene.instance.FindInstance(data);
                if (loaded != null)
                {
                    var body = loaded.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        body.position = next;
                    }

                    loaded.transform.position = next;
                }

                if (Utils.DistanceXZ(next, retreat) <= BloodHuntMovement.ArrivalDistance)
                {
                    data.Set("vampirizm_hunt_retreat_arrived", true);
                }

                // Each virtual step is appended to the trail that RequestTrail serves; Finish
                // clears it.
                round.DeferredTrail.Add(new HuntTrailPoint(next));
            }
        }

        /// <summary>
        /// Tries the straight step first, then four side headings of the same length turned by
        /// +0.6, -0.6, +1.2 and -1.2 radians. A side step is taken only if it ends at least 0.5
        /// units closer to the goal and passes RetreatStep.
        /// </summary>
        private static bool TryVirtualStep(Vector3 from, Vector3 retreat, Vector3 ahead, out Vector3 next)
        {
            if (BloodHuntTerrain.RetreatStep(from, ahead, out next))
            {
                return true;
            }

            var heading = ahead - from;
            var angle = Mathf.Atan2(heading.z, heading.x);
            var length = Utils.DistanceXZ(from, ahead);
            var currentDistance = Utils.DistanceXZ(from, retreat);
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var side = (attempt % 2 == 0 ? 1f : -1f) * (1 + attempt / 2) * 0.6f;
                var candidate = from + BloodHuntTerrain.Direction(angle + side) * length;
                if (Utils.DistanceXZ(candidate, retreat) < currentDistance - 0.5f &&
                    BloodHuntTerrain.RetreatStep(from, candidate, out next))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Viewers are the host's local player (through its reference position) and every ready
        /// peer's reference position.
        /// </summary>
        private static bool NeedsLiveMovement(Vector3 from, Vector3 to)
        {
            if (Player.m_localPlayer != null && NeedsLiveMovementNear(from, to, ZNet.instance.GetReferencePosition()))
            {
                return true;
            }

            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady() && NeedsLiveMovementNear(from, to, peer.GetRefPos()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Near means within 60 units horizontally, or both points inside the viewer's active area.
        /// </summary>
        private static bool NeedsLiveMovementNear(Vector3 from, Vector3 to, Vector3 viewer)
        {
            return Utils.DistanceXZ(from, viewer) < VisibleHandoffDistance ||
                ZNetScene.InActiveArea(from, viewer) && ZNetScene.InActiveArea(to, viewer);
        }

        /// <summary>
        /// Finishing clears the trail, removes targets and saves before the online hunter receives
        /// the final state.
        /// </summary>
        private static void Finish(HuntRound round)
        {
            round.State.Phase = HuntPhase.Finished;
            round.State.Remaining = 0f;
            round.DeferredTrail.Clear();
            RemoveTargets(round);
            Save();
            var peer = FindHunterPeer(round.Hunter);
            if (peer != 0)
            {
                BloodHuntNetwork.Snapshot(peer, round.State);
            }
        }

        /// <summary>
        /// Returns true only when this call destroyed no record. Ids whose record is gone or
        /// belongs to another attempt are cleared. Destroyed targets keep their id until a later
        /// call finds the record missing, which is why Tick keeps calling this for finished rounds.
        /// </summary>
        private static bool RemoveTargets(HuntRound round)
        {
            var removed = true;
            foreach (var target in round.Targets)
            {
                if (target.Id == ZDOID.None)
                {
                    continue;
                }

                var data = ZDOMan.instance.GetZDO(target.Id);
                if (data == null || data.GetString(AttemptKey) != round.State.Id)
                {
                    target.Id = ZDOID.None;
                    continue;
                }

                // Ownership is taken before the record is stopped from saving and destroyed.
                data.SetOwner(ZNet.GetUID());
                StopSavingTarget(data);
                ZDOMan.instance.DestroyZDO(data);
                removed = false;
            }

            return removed;
        }

        /// <summary>
        /// Only the owner of the target record can report a death; repeats are ignored through
        /// Killed. The corpse record stops saving, and Tick finishes the round once Kills reaches
        /// Count.
        /// </summary>
        internal static void Death(long sender, ZDOID id, string attempt)
        {
            HuntRound round;
            HuntTarget target;
            if (!TryTarget(sender, id, attempt, out round, out target) || target.Killed)
            {
                return;
            }

            target.Killed = true;
            StopSavingTarget(ZDOMan.instance.GetZDO(id));
            round.State.Kills++;
            Save();
        }

        internal static void StopSavingTarget(ZDO data)
        {
            // The sector is marked dirty before Persistent is cleared.
            ZDOMan.instance.SetDirtySector(data);
            data.Persistent = false;
        }

        /// <summary>
        /// Relays a reported surface point to the online hunter, only for living land targets and
        /// only when the point lies within 50 units of the record's position.
        /// </summary>
        internal static void Track(long sender, ZDOID id, string attempt, Vector3 surface)
        {
            HuntRound round;
            HuntTarget target;
            if (!TryTarget(sender, id, attempt, out round, out target) || target.Killed || round.State.Definition.Sea)
            {
                return;
            }

            var data = ZDOMan.instance.GetZDO(id);
            if (Vector3.Distance(surface, data.GetPosition()) >= 50f)
            {
                return;
            }

            var hunterPeerId = FindHunterPeer(round.Hunter);
            if (hunterPeerId != 0)
            {
                BloodHuntNetwork.TrackToHunter(hunterPeerId, attempt, surface);
            }
        }

        /// <summary>
        /// The sender must own the record; its attempt id must match both the report and the
        /// hunter's active round; and its slot must point back at this exact id.
        /// </summary>
        private static bool TryTarget(long sender, ZDOID id, string attempt, out HuntRound round, out HuntTarget target)
        {
            round = null;
            target = null;
            if (!Load())
            {
                return false;
            }

            var data = ZDOMan.instance.GetZDO(id);
            if (data == null || data.GetOwner() != sender || data.GetString(AttemptKey) != attempt ||
                !Rounds.TryGetValue(data.GetLong(HunterKey), out round) || round.State.Id != attempt ||
                round.State.Phase != HuntPhase.Active)
            {
                return false;
            }

            var slot = data.GetInt(SlotKey, -1);
            if (slot < 0 || slot >= round.Targets.Count || round.Targets[slot].Id != id)
            {
                return false;
            }

            target = round.Targets[slot];
            return true;
        }

        private static bool TryPlayer(long sender, out ZDO player, out long hunter)
        {
            // When the sender is this server, the local player is used; otherwise the peer's
            // character. The result is valid only if it has a non-zero player ID and the sender
            // owns the player record.
            var id = sender == ZNet.GetUID() ? Player.m_localPlayer?.GetZDOID() ?? ZDOID.None : ZNet.instance.GetPeer(sender)?.m_characterID ?? ZDOID.None;
            player = ZDOMan.instance.GetZDO(id);
            hunter = player?.GetLong(ZDOVars.s_playerID) ?? 0;
            return hunter != 0 && player.GetOwner() == sender;
        }

        /// <summary>
        /// Returns 0 when the hunter is not online.
        /// </summary>
        private static long FindHunterPeer(long hunter)
        {
            if (Player.m_localPlayer?.GetPlayerID() == hunter)
            {
                return ZNet.GetUID();
            }

            foreach (var peer in ZNet.instance.GetPeers())
            {
                long playerId;
                ZDO data;
                if (peer.IsReady() && TryPlayer(peer.m_uid, out data, out playerId) && playerId == hunter)
                {
                    return peer.m_uid;
                }
            }

            return 0;
        }

        private static bool WithinNight()
        {
            if (EnvMan.instance == null)
            {
                return false;
            }

            // Fraction of the current day: with a day length of 1800 and a time of 3500, 3500 %
            // 1800 = 1700, and 1700/1800 ≈ 0.944, which counts as night.
            var day = ZNet.instance.GetTimeSeconds() % EnvMan.instance.m_dayLengthSec / EnvMan.instance.m_dayLengthSec;
            return day < 0.15 || day >= 0.85;
        }

        /// <summary>
        /// When the day fraction is in [0.125, 0.85), time is rewound to fraction 0.085 of the same
        /// day. For example, with a day length of 1000 at 5200 (fraction 0.2), the time is set to
        /// 5200 - 115 = 5085. Since 0.085 is below 0.15, WithinNight stays true.
        /// </summary>
        private static void KeepNight()
        {
            if (EnvMan.instance == null)
            {
                return;
            }

            var dayLength = EnvMan.instance.m_dayLengthSec;
            var seconds = ZNet.instance.GetTimeSeconds();
            var day = seconds % dayLength / dayLength;
            if (day >= 0.125 && day < 0.85)
            {
                ZNet.instance.SetNetTime(seconds - (day - 0.085) * dayLength);
            }
        }
    }

    /// <summary>
    /// Terrain queries for picking hunt sites, spawn points and retreat paths; most of them need
    /// ZoneSystem and WorldGenerator instances.
    /// </summary>
    internal static class BloodHuntTerrain
    {
        internal const float Radius = 50f;
        internal const float MaximumWaterDepth = 2f;
        private const float MinimumRetreatDistance = 140f;

        /// <summary>
        /// Picks a random length from 140 to 220 and tries 13 headings fanned around the outward
        /// direction: 0, -0.26, +0.26, -0.52 and so on, out to ±1.56 radians. Each heading is
        /// walked in 5-unit steps until RetreatStep refuses one. The first path reaching 140 wins;
        /// otherwise the farthest point is returned, which is the spawn itself if no step
        /// succeeded.
        /// </summary>
        internal static Vector3 Retreat(Vector3 spawn, Vector3 center)
        {
            var outward = spawn - center;
            var angle = Mathf.Atan2(outward.z, outward.x);
            var distance = UnityEngine.Random.Range(MinimumRetreatDistance, 220f);
            var best = spawn;
            for (var attempt = 0; attempt < 13; attempt++)
            {
                var side = (attempt % 2 == 0 ? 1f : -1f) * ((attempt + 1) / 2) * 0.26f;
                var heading = Direction(angle + side);
                var path = spawn;
                for (var step = 5f; step <= distance; step += 5f)
                {
                    Vector3 next;
                    if (!RetreatStep(path, spawn + heading * step, out next))
                    {
                        break;
                    }

                    path = next;
                }

                var travelled = Utils.DistanceXZ(spawn, path);
                if (travelled >= MinimumRetreatDistance)
                {
                    return path;
                }

                if (travelled > Utils.DistanceXZ(spawn, best))
                {
                    best = path;
                }
            }

            return best;
        }

        internal static bool RetreatStep(Vector3 from, Vector3 candidate, out Vector3 point)
        {
            point = candidate;
            // Points sit 0.35 above terrain. A step is accepted above water level plus 0.5, with a
            // rise or drop of at most max(1, 0.8 times its length) (4 units for a 5-unit step),
            // and not on lava.
            point.y = TerrainHeight(candidate) + 0.35f;
            var step = Utils.DistanceXZ(from, candidate);
            return point.y > ZoneSystem.instance.m_waterLevel + 0.5f &&
                Mathf.Abs(point.y - from.y) <= Mathf.Max(1f, step * 0.8f) &&
                !ZoneSystem.instance.IsLava(point);
        }

        /// <summary>
        /// Makes up to 1600 random tries. With MaxRadius 0 it samples x in ±9500 and |z| from 4500
        /// to 10000, with z positive for DeepNorth and negative otherwise, and rejects points
        /// farther than 10000 from the origin. Otherwise it samples a ring around the found
        /// location. A candidate counts only if a whole spawn group fits there; that group is
        /// discarded, and TryStart finds a new one.
        /// </summary>
        internal static bool FindCenter(HuntDefinition definition, out Vector3 center)
        {
            center = default(Vector3);
            var zones = ZoneSystem.instance;
            ZoneSystem.LocationInstance location;
            if (WorldGenerator.instance == null || zones == null || !zones.FindClosestLocation("StartTemple", Vector3.zero, out location))
            {
                return false;
            }

            var positions = new List<Vector3>(definition.Count);
            for (var attempt = 0; attempt < 1600; attempt++)
            {
                Vector3 candidate;
                if (definition.MaxRadius == 0)
                {
                    var z = definition.Biome == Heightmap.Biome.DeepNorth ? 1f : -1f;
                    candidate = new Vector3(UnityEngine.Random.Range(-9500f, 9500f), 0f, z * UnityEngine.Random.Range(4500f, 10000f));
                    if (candidate.sqrMagnitude > 10000f * 10000f)
                    {
                        continue;
                    }
                }
                else
                {
                    // Taking the square root of a uniform value in the squared range spreads
                    // candidates evenly by area instead of crowding the inner edge.
                    var range = Mathf.Sqrt(UnityEngine.Random.Range(
                        definition.MinRadius * definition.MinRadius, (float) definition.MaxRadius * definition.MaxRadius));
                    candidate = location.m_position + Direction(UnityEngine.Random.Range(0f, Mathf.PI * 2f)) * range;
                }

                if (SpawnSurface(definition, candidate, out candidate) && SpawnPositions(definition, candidate, positions))
                {
                    center = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits the circle into Count equal sectors from a random start (Count 4 gives 90°
        /// apart). Each spawn gets 8 tries within ±0.2 radians of its sector, at 10 to 35 units (17
        /// to 35 at sea), at least 5 apart (12 at sea). One spawn with no fit fails the whole
        /// group.
        /// </summary>
        internal static bool SpawnPositions(HuntDefinition definition, Vector3 center, List<Vector3> positions)
        {
            positions.Clear();
            var angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            for (var spawn = 0; spawn < definition.Count; spawn++)
            {
                var sector = angle + spawn * (Mathf.PI * 2f / definition.Count);
                Vector3 selected = default(Vector3);
                var found = false;
                for (var attempt = 0; attempt < 8; attempt++)
                {
                    var direction = Direction(sector + UnityEngine.Random.Range(-0.2f, 0.2f));
                    var candidate = center + direction * UnityEngine.Random.Range(definition.Sea ? 17f : 10f, 35f);
                    Vector3 point;
                    if (!SpawnSurface(definition, candidate, out point))
                    {
                        continue;
                    }

                    if (!positions.Exists(other => Utils.DistanceXZ(other, point) < (definition.Sea ? 12f : 5f)))
                    {
                        selected = point;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }

                positions.Add(selected);
            }

            return true;
        }

        /// <summary>
        /// The biome must match. At sea the point sits 0.5 below water level, and the terrain must
        /// be at least 8 below water, and 6 below water at 5 units east and 5 units north. On land
        /// the point sits 0.35 above ground that is at least 0.5 above water and not lava, with
        /// under 1.8 of height change at 2 units east and 2 units north.
        /// </summary>
        private static bool SpawnSurface(HuntDefinition definition, Vector3 candidate, out Vector3 point)
        {
            point = candidate;
            if (WorldGenerator.instance.GetBiome(candidate.x, candidate.z) != definition.Biome)
            {
                return false;
            }

            var terrain = TerrainHeight(candidate);
            var level = ZoneSystem.instance.m_waterLevel;
            if (definition.Sea)
            {
                point.y = level - 0.5f;
                return terrain <= level - 8f && TerrainHeight(candidate + Vector3.right * 5f) <= level - 6f &&
                    TerrainHeight(candidate + Vector3.forward * 5f) <= level - 6f;
            }

            point.y = terrain + 0.35f;
            if (terrain < level + 0.5f || ZoneSystem.instance.IsLava(point))
            {
                return false;
            }

            return Mathf.Abs(TerrainHeight(candidate + Vector3.right * 2f) - terrain) < 1.8f &&
                Mathf.Abs(TerrainHeight(candidate + Vector3.forward * 2f) - terrain) < 1.8f;
        }

        private static float TerrainHeight(Vector3 point)
        {
            float height;
            // Falls back to generated height when no ground height is available.
            return ZoneSystem.instance.GetGroundHeight(point, out height) ? height : WorldGenerator.instance.GetHeight(point);
        }

        /// <summary>
        /// Returns false when there is no ground height. Depth is the higher of the global water
        /// level and any local water volume, minus the ground height, so it is negative on dry
        /// land.
        /// </summary>
        internal static bool Ground(Vector3 point, out Vector3 surface, out float depth)
        {
            surface = point;
            depth = 0f;
            float height;
            if (!ZoneSystem.instance.GetGroundHeight(point, out height))
            {
                return false;
            }

            surface.y = height;
            WaterVolume water = null;
            var level = Mathf.Max(ZoneSystem.instance.m_waterLevel, Floating.GetWaterLevel(surface + Vector3.up * 0.1f, ref water));
            depth = level - height;
            return true;
        }

        internal static bool FleeSurface(Vector3 point, out Vector3 surface)
        {
            float depth;
            // Accepts water depth up to MaximumWaterDepth and rejects lava.
            return Ground(point, out surface, out depth) && depth <= MaximumWaterDepth && !ZoneSystem.instance.IsLava(surface);
        }

        internal static Vector3 Direction(float angle)
        {
            // A unit vector in the XZ plane: angle 0 points along +x and π/2 along +z.
            return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        }
    }
}
