/*
 * Mirrors enemy health from the host to other players and keeps per-enemy display state such as
 * HP, a damage pop-up total and visibility timers. Harmony postfixes on EnemyHealth create
 * EnemyTrack entries through Track, and on the host they refresh them through Capture. Tick must
 * run repeatedly. It registers for Photon events, resets all state when scene, room, master or
 * scope change, and announces a token in the local player's custom properties. It also prunes and
 * discovers tracks, and on the host it sends batched snapshots to each announced player. Clients
 * take these in through OnEvent, EnemyInbox and Apply.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Welvavia.REPO.Core;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Welvavia.REPO.EnemyInfo
{
    /// <summary>
    /// One enemy's snapshot as sent over the network, with seven fields in a fixed order.
    /// </summary>
    internal sealed class EnemyState
    {
        internal int View; internal int Life; internal int Hp; internal int Max; internal bool Dead; internal long Damage; internal string Name = "";
        /// <summary>
        /// The order here must match the index checks in Decode; slot 5 must be a long, so Damage
        /// stays long even for small values.
        /// </summary>
        internal object[] Encode() => new object[] { View, Life, Hp, Max, Dead, Damage, Name };
        internal static EnemyState Decode(object value)
        {
            // Any malformed row yields null instead of throwing. That covers a wrong length or
            // types, a view id not above 0, Life below 1, Hp outside 0..1e9, Max outside 1..1e9,
            // Damage outside 0..1e12, or a name over 100 characters.
            if (value is not object[] values || values.Length != 7 || values[0] is not int view || view <= 0 || values[1] is not int life || life < 1 || values[2] is not int hp || hp < 0 || hp > 1_000_000_000 || values[3] is not int max || max is < 1 or > 1_000_000_000 || values[4] is not bool dead || values[5] is not long damage || damage is < 0 or > 1_000_000_000_000 || values[6] is not string name || name.Length > 100) return null;
            // A single control character or angle bracket in the name rejects the whole row.
            foreach (char character in name) if (char.IsControl(character) || character is '<' or '>') return null;
            return new EnemyState { View = view, Life = life, Hp = hp, Max = max, Dead = dead, Damage = damage, Name = name };
        }
    }

    /// <summary>
    /// Client-side store of the latest accepted snapshot per view id, guarded by the packet
    /// sequence number.
    /// </summary>
    internal sealed class EnemyInbox
    {
        /// <summary>
        /// Highest accepted packet sequence; it is 0 after Clear, so a first packet numbered 1
        /// passes.
        /// </summary>
        private int sequence;
        internal readonly Dictionary<int, EnemyState> States = new();
        /// <summary>
        /// Validation is all-or-nothing: one bad row rejects the packet before any state changes.
        /// It returns true for an accepted packet even when every row is then skipped.
        /// </summary>
        internal bool Apply(int nextSequence, object[] rows, Action<EnemyState, long> accept)
        {
            // Replayed or older sequence numbers are refused, and so are batches over 32 rows,
            // which is the host's chunk size.
            if (nextSequence <= sequence || rows.Length > 32) return false;
            List<EnemyState> next = new();
            HashSet<int> ids = new();
            foreach (object value in rows)
            {
                EnemyState state = EnemyState.Decode(value);
                // A view id repeated within one packet rejects the packet.
                if (state == null || !ids.Add(state.View)) return false;
                next.Add(state);
            }
            // The sequence advances only after every row decoded.
            sequence = nextSequence;
            foreach (EnemyState state in next)
            {
                States.TryGetValue(state.View, out EnemyState prior);
                // Rows that go backwards are skipped. For example, with a prior Life 2 and Damage
                // 50, an incoming Life 2 with Damage 40 is ignored, but Life 3 with Damage 0 is
                // accepted.
                if (prior != null && (state.Life < prior.Life || (state.Life == prior.Life && state.Damage < prior.Damage))) continue;
                // New view ids stop being added at 512 entries; existing ones still update.
                if (prior == null && States.Count >= 512) continue;
                // A delta is produced only within the same life: prior Damage 50 and new Damage 80
                // give 30. A first sighting or a new life gives 0, so no pop appears.
                long damage = prior != null && prior.Life == state.Life ? state.Damage - prior.Damage : 0;
                States[state.View] = state;
                accept(state, damage);
            }
            return true;
        }
        /// <summary>
        /// The sequence resets too, so a new host numbering from 1 is accepted.
        /// </summary>
        internal void Clear() { States.Clear(); sequence = 0; }
    }

    internal sealed class EnemyRuntime : IOnEventCallback, IDisposable
    {
        internal const string Capability = "nm.enemy.hp.v1";
        /// <summary>
        /// The static Harmony callbacks reach the instance through this field; while it is null
        /// they do nothing.
        /// </summary>
        internal static EnemyRuntime Current;
        private const byte Code = 192;
        /// <summary>
        /// Field refs read the private live HP and dead flag on every capture.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyHealth, int> Hp = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
        private static readonly AccessTools.FieldRef<EnemyHealth, bool> Dead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
        private readonly Plugin plugin;
        private readonly Harmony harmony = new("welvavia.repo.enemyinfo");
        /// <summary>
        /// Keyed by the Unity instance ID of the EnemyHealth, not by view id, so lookups by view id
        /// scan the values.
        /// </summary>
        internal readonly Dictionary<int, EnemyTrack> Tracks = new();
        /// <summary>
        /// Maps each actor to the token last sent to successfully; a missing or changed entry
        /// triggers a full refresh.
        /// </summary>
        private readonly Dictionary<int, string> recipients = new();
        private readonly EnemyInbox inbox = new();
        internal bool Host => SemiFunc.IsMasterClientOrSingleplayer();
        private int scene = -1;
        private object room;
        private int master;
        /// <summary>
        /// Combines scene name and levels completed (-1 without RunManager); tokens are only
        /// accepted within the same scope.
        /// </summary>
        private static string Scope => $"{CoreApi.Context.SceneName}:{(RunManager.instance ? RunManager.instance.levelsCompleted : -1)}";
        private string scope = "";
        /// <summary>
        /// This player's announcement, shaped "scope|" plus 32 hex digits.
        /// </summary>
        private string token = "";
        private string hostToken = "";
        internal bool HostAnnounced => PhotonNetwork.InRoom && ValidCapability(PhotonNetwork.MasterClient?.CustomProperties[Capability] as string);
        /// <summary>
        /// On a client, this needs the master's announced token to match the one seen in packets
        /// and a packet accepted within 25 seconds. The host's 10-second heartbeat keeps it true
        /// while nothing changes.
        /// </summary>
        internal bool Synced => Host || (HostAnnounced && hostToken == PhotonNetwork.MasterClient?.CustomProperties[Capability] as string && Time.unscaledTime - lastPacket < 25);
        private int sequence;
        private float nextScan, nextSend, nextHeartbeat, lastPacket = float.NegativeInfinity;
        private bool registered;
        /// <summary>
        /// If any target method is missing, patches already applied are removed and Current is
        /// cleared before rethrowing.
        /// </summary>
        internal EnemyRuntime(Plugin plugin)
        {
            this.plugin = plugin; Current = this;
            try
            {
                Patch("Awake", null, nameof(Awoke));
                Patch("OnSpawn", null, nameof(Spawned));
                Patch("Hurt", nameof(BeforeHurt), nameof(AfterHurt));
                Patch("HurtRPC", null, nameof(LocalHurt));
                Patch("Heal", null, nameof(Changed));
                Patch("DeathImpulseRPC", null, nameof(Changed));
            }
            catch { harmony.UnpatchSelf(); Current = null; throw; }
        }
        private void Patch(string method, string prefix, string postfix)
        {
            // DeclaredMethod only finds methods declared on EnemyHealth itself.
            MethodInfo info = AccessTools.DeclaredMethod(typeof(EnemyHealth), method) ?? throw new MissingMethodException(method);
            harmony.Patch(info, prefix: prefix == null ? null : new HarmonyMethod(typeof(EnemyRuntime), prefix), postfix: postfix == null ? null : new HarmonyMethod(typeof(EnemyRuntime), postfix));
        }
        private static void Safe(Action<EnemyRuntime> action)
        {
            // Postfixes do nothing while the plugin is disabled; exceptions go to plugin.Fail
            // instead of into game code.
            EnemyRuntime runtime = Current; if (runtime == null || !runtime.plugin.isActiveAndEnabled) return;
            try { action(runtime); } catch (Exception error) { runtime.plugin.Fail(error); }
        }
        private static void Awoke(EnemyHealth __instance) => Safe(runtime => runtime.Track(__instance));
        private static void Spawned(EnemyHealth __instance) => Safe(runtime =>
        {
            EnemyTrack track = runtime.Track(__instance); if (track == null) return;
            // A spawn resets the pop-up total. On the host it also starts a new life, so clients
            // drop rows from the old life once the raised Life arrives.
            track.Pop = 0; if (runtime.Host) { track.Life++; track.Damage = 0; track.Dead = false; track.Known = false; track.Dirty = true; runtime.Capture(track); }
        });
        /// <summary>
        /// The prefix stores HP before Hurt in Harmony's __state for the postfix to compare.
        /// </summary>
        private static void BeforeHurt(EnemyHealth __instance, out int __state) => __state = Hp(__instance);
        private static void AfterHurt(EnemyHealth __instance, int __state) => Safe(runtime =>
        {
            if (!runtime.Host) return;
            EnemyTrack track = runtime.Track(__instance); if (track == null) return;
            // A loss is clamped at 0, so an unchanged or raised HP gives no pop. For example, 100
            // to 70 adds 30 to Damage, capped at 1e12, and pops 30.
            int lost = Math.Max(0, __state - Hp(__instance));
            if (lost > 0) { track.Damage = Math.Min(1_000_000_000_000, track.Damage + lost); runtime.Pop(track, lost); }
            runtime.Capture(track);
        });
        private static void Changed(EnemyHealth __instance) => Safe(runtime => { EnemyTrack track = runtime.Track(__instance); if (track != null && runtime.Host) runtime.Capture(track); });
        private static void LocalHurt(EnemyHealth __instance, int _damage, PhotonMessageInfo _info) => Safe(runtime =>
        {
            // This is a fallback for clients whose master announces no token: damage from the
            // master's HurtRPC is shown directly, and the HP is marked unknown.
            if (runtime.Host || runtime.HostAnnounced || _damage <= 0 || _info.Sender == null || !_info.Sender.IsMasterClient) return;
            EnemyTrack track = runtime.Track(__instance); if (track != null) { track.Known = false; runtime.Pop(track, _damage); }
        });
        private void Pop(EnemyTrack t, long damage)
        {
            // Damage adds up while the previous pop window is open. With DamageDuration 1, hits of
            // 20 at t=0 and 15 at t=0.5 show 35; the same 15 at t=2 shows 15.
            t.Pop = Time.unscaledTime <= t.PopUntil ? Math.Min(1_000_000_000_000, t.Pop + damage) : damage;
            t.PopUntil = Time.unscaledTime + plugin.DamageDuration; t.VisibleUntil = Time.unscaledTime + plugin.HealthDuration;
        }
        private EnemyTrack Track(EnemyHealth health)
        {
            // Returns null for a destroyed component or when 512 tracks exist; an existing track
            // gets its cached ViewId refreshed.
            if (!health) return null;
            if (Tracks.TryGetValue(health.GetInstanceID(), out EnemyTrack found)) { if (found.View) found.ViewId = found.View.ViewID; return found; }
            if (Tracks.Count >= 512) return null;
            EnemyParent parent = health.GetComponentInParent<EnemyParent>(); Transform center = health.transform;
            // The centre is the enemy's CenterTransform when one is reachable, and otherwise the
            // health component's own transform.
            Enemy enemy = CoreReflection.Field(typeof(EnemyHealth), "enemy")?.GetValue(health) as Enemy;
            if (enemy && enemy.CenterTransform) center = enemy.CenterTransform;
            Collider collider = parent ? parent.GetComponentInChildren<Collider>() : null;
            // The bounds top above the centre plus 0.4, clamped to 0.5..10. Bounds max y 3 with
            // centre y 1 gives 2.4; without a collider the value is 1.5.
            float height = collider ? Mathf.Clamp(collider.bounds.max.y - center.position.y + .4f, .5f, 10) : 1.5f;
            EnemyTrack track = new() { Health = health, View = health.GetComponent<PhotonView>(), Center = center, Height = height, Position = center.position, Name = CombatText.Clean(parent ? parent.enemyName : health.name, "Unbekannt"), VisibleUntil = Time.unscaledTime + plugin.HealthDuration };
            if (track.View) track.ViewId = track.View.ViewID;
            // On a client, a snapshot that arrived before this object was tracked seeds it with
            // zero damage, so no pop is shown.
            Tracks.Add(health.GetInstanceID(), track); if (Host) Capture(track); else if (track.View && inbox.States.TryGetValue(track.View.ViewID, out EnemyState state)) Apply(track, state, 0); return track;
        }
        private void Capture(EnemyTrack t)
        {
            // Zero HP counts as dead, and Max is at least 1.
            int hp = Math.Max(0, Hp(t.Health)), max = Math.Max(1, t.Health.health); bool dead = Dead(t.Health) || hp == 0;
            if (t.View) t.ViewId = t.View.ViewID;
            if (t.Center) t.Position = t.Center.position;
            // A track is marked dirty and shown again only on first capture or an actual change;
            // RetainUntil keeps it for 2 more seconds either way.
            if (!t.Known || t.Hp != hp || t.Max != max || t.Dead != dead) { t.Dirty = true; t.VisibleUntil = Time.unscaledTime + plugin.HealthDuration; }
            t.RetainUntil = Time.unscaledTime + 2; t.Known = true; t.Hp = hp; t.Max = max; t.Dead = dead;
        }
        internal void Tick()
        {
            // The Photon callback is registered lazily on the first tick.
            if (!registered) { PhotonNetwork.AddCallbackTarget(this); registered = true; }
            int currentScene = CoreApi.Context.Scene; int currentMaster = PhotonNetwork.MasterClient?.ActorNumber ?? 0; string currentScope = Scope;
            // Any change discards every track and snapshot and creates a new token, so packets
            // addressed to the old token fail the checks in OnEvent.
            if (scene != currentScene || room != PhotonNetwork.CurrentRoom || currentMaster != master || scope != currentScope)
            {
                Tracks.Clear(); inbox.Clear(); recipients.Clear(); scene = currentScene; room = PhotonNetwork.CurrentRoom; master = currentMaster; scope = currentScope; token = scope + "|" + Guid.NewGuid().ToString("N"); hostToken = ""; sequence = 0; lastPacket = float.NegativeInfinity; nextScan = nextSend = nextHeartbeat = 0;
                if (PhotonNetwork.InRoom) { PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Capability] = token }); CoreTraffic.Record("Gegner-Anmeldung", token.Length * 2 + 32); }
            }
            if (!Host)
            {
                string announced = PhotonNetwork.MasterClient?.CustomProperties[Capability] as string ?? "";
                // A different master token means a new host session, so stored snapshots are
                // dropped and all tracks become unknown until fresh rows arrive.
                if (announced != hostToken) { hostToken = announced; inbox.Clear(); lastPacket = float.NegativeInfinity; foreach (EnemyTrack t in Tracks.Values) t.Known = false; }
            }
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + .5f;
                foreach (EnemyTrack t in Tracks.Values) if (t.Health && t.Health.gameObject.activeInHierarchy) t.RetainUntil = Time.unscaledTime + 2;
                // A destroyed track goes once both pop and retain windows pass. On the host, a
                // dirty one with a view id is kept so its last state can still be sent.
                foreach (int id in Tracks.Where(p => (!p.Value.Health && (!Host || !p.Value.Dirty || p.Value.ViewId <= 0) && Time.unscaledTime > Math.Max(p.Value.PopUntil, p.Value.RetainUntil))).Select(p => p.Key).ToArray()) Tracks.Remove(id);
                // Every 0.5 s the director's spawned list is walked, so each listed enemy with a
                // health component gets a track.
                if (EnemyDirector.instance && EnemyDirector.instance.enemiesSpawned != null) foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
                    {
                        if (!parent) continue;
                        Enemy enemy = CoreReflection.Field(typeof(EnemyParent), "Enemy")?.GetValue(parent) as Enemy;
                        EnemyHealth health = enemy ? CoreReflection.Field(typeof(Enemy), "Health")?.GetValue(enemy) as EnemyHealth : null;
                        if (health) Track(health);
                    }
            }
            // Only the host sends, at most every 0.2 seconds.
            if (!Host || Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + .2f;
            foreach (EnemyTrack t in Tracks.Values) if (t.Health && t.Health.gameObject.activeInHierarchy) Capture(t);
            // Outside a room, dirty flags are cleared because there is no one to send to.
            if (!PhotonNetwork.InRoom) { foreach (EnemyTrack t in Tracks.Values) t.Dirty = false; return; }
            // A full refresh sends every track that has a view id and is dirty, still retained, or
            // active.
            EnemyTrack[] visible = Tracks.Values.Where(t => t.ViewId > 0 && (t.Dirty || t.RetainUntil > Time.unscaledTime || (t.Health && t.Health.gameObject.activeInHierarchy))).ToArray();
            EnemyTrack[] delta = visible.Where(t => t.Dirty).ToArray(); bool heartbeat = Time.unscaledTime >= nextHeartbeat; if (heartbeat) nextHeartbeat = Time.unscaledTime + 10;
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                string capability = player.CustomProperties[Capability] as string;
                // Skips the local player and any player whose token is not for the current scope.
                if (player.IsLocal || !ValidCapability(capability)) continue;
                bool refresh = !recipients.TryGetValue(player.ActorNumber, out string prior) || prior != capability;
                EnemyTrack[] rows = refresh ? visible : delta;
                bool success = true;
                // Chunks of 32 match the inbox limit: 70 rows go as 32, 32 and 6, each with its
                // own sequence number.
                if (rows.Length > 0) for (int index = 0; index < rows.Length; index += 32) success &= Send(player.ActorNumber, capability, rows.Skip(index).Take(32).Select(t => (object)t.State().Encode()).ToArray());
                else if (refresh || heartbeat) success = Send(player.ActorNumber, capability, Array.Empty<object>());
                // After a failed send the recipient is forgotten, so the next tick sends it a full
                // refresh.
                if (success) recipients[player.ActorNumber] = capability; else recipients.Remove(player.ActorNumber);
            }
            foreach (int actor in recipients.Keys.Where(id => !PhotonNetwork.CurrentRoom.Players.ContainsKey(id)).ToArray()) recipients.Remove(actor);
            // Dirty flags are cleared only after all players are served, so every recipient gets
            // the same delta.
            foreach (EnemyTrack track in visible) track.Dirty = false;
        }
        /// <summary>
        /// A valid token is scope, "|" and 32 hex digits, hence the length of scope plus 33.
        /// </summary>
        private bool ValidCapability(string cap) => cap != null && cap.Length == scope.Length + 33 && cap.StartsWith(scope + "|", StringComparison.Ordinal);
        private bool Send(int actor, string nonce, object[] rows)
        {
            // The order is key, recipient's token, host token, scope, sequence and rows. The one
            // counter serves every recipient, so each sees rising but not consecutive numbers.
            object[] data = new object[] { Capability, nonce, token, scope, ++sequence, rows };
            RaiseEventOptions options = new() { TargetActors = new[] { actor }, CachingOption = EventCaching.DoNotCache };
            bool sent = PhotonNetwork.RaiseEvent(Code, data, options, SendOptions.SendReliable);
            if (sent) CoreTraffic.Record("Gegner-HP", 200 + rows.Length * 100);
            return sent;
        }
        public void OnEvent(EventData e)
        {
            if (e.Code != Code || Host || !PhotonNetwork.InRoom || e.Sender != PhotonNetwork.MasterClient?.ActorNumber || room != PhotonNetwork.CurrentRoom) return;
            // data[1] must be this client's token, and data[2] must equal the master's currently
            // announced token.
            if (e.CustomData is not object[] data || data.Length != 6 || !Equals(data[0], Capability) || !Equals(data[1], token) || !Equals(data[3], scope) || data[2] is not string nonce || nonce != PhotonNetwork.MasterClient?.CustomProperties[Capability] as string || !ValidCapability(nonce) || data[4] is not int sequence || data[5] is not object[] rows) return;
            if (hostToken != nonce) { hostToken = nonce; inbox.Clear(); foreach (EnemyTrack known in Tracks.Values) known.Known = false; }
            // A row for an untracked view id creates the track through PhotonView.Find. lastPacket
            // advances only when the inbox accepts the packet.
            if (inbox.Apply(sequence, rows, (s, damage) => { EnemyTrack t = Tracks.Values.FirstOrDefault(v => v.ViewId == s.View); if (t == null) { PhotonView view = PhotonView.Find(s.View); EnemyHealth health = view ? view.GetComponent<EnemyHealth>() : null; if (health) t = Track(health); } if (t != null) Apply(t, s, damage); })) lastPacket = Time.unscaledTime;
        }
        private void Apply(EnemyTrack t, EnemyState s, long damage)
        {
            // The HP bar is shown again only on first data, an HP change or a new life.
            if (!t.Known || t.Hp != s.Hp || t.Life != s.Life) t.VisibleUntil = Time.unscaledTime + plugin.HealthDuration; t.Known = true; t.Hp = s.Hp; t.Max = s.Max; t.Dead = s.Dead; t.Life = s.Life; t.Name = s.Name; if (damage > 0) Pop(t, damage);
        }
        /// <summary>
        /// Setting the property to null removes this player's announcement; Current is cleared only
        /// if it still points here.
        /// </summary>
        public void Dispose() { harmony.UnpatchSelf(); if (registered) PhotonNetwork.RemoveCallbackTarget(this); if (PhotonNetwork.InRoom) PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Capability] = null }); Tracks.Clear(); inbox.Clear(); recipients.Clear(); if (Current == this) Current = null; }
    }
}
