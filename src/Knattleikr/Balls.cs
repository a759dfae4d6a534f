/*
 * Plays loose items as balls. Melee swings and running into items push them. The push is applied
 * here when this client owns the network object, or sent to the owner when it does not. While a
 * ball is owned it takes over a shared bouncy material and lighter damping, and its old values are
 * kept in BallPhysics so they can be put back. Tick, throttled to every quarter second, releases
 * balls that are no longer owned, in play or loose, lifts sunken ones and passes each trophy's
 * path since the last tick to goal checking. BeforeAutoPickup and AfterAutoPickup must bracket the
 * player's pickup pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Knattleikr
{
    internal static class Balls
    {
        /// <summary>
        /// Zero means not looked up yet; the ItemMask property fills it on first use.
        /// </summary>
        private static int _itemMask;
        /// <summary>
        /// After this client sends a kick to another owner, TryNudge leaves that ball alone for
        /// this long, so running after the kick does not send a second push.
        /// </summary>
        public const float KickNudgeHoldSeconds = 1f;
        // Hashed once for every ZDO read and write of the in-play time and kicker; kicking needs
        // them whether or not the group that resets the session could be patched.
        private static readonly int _inPlayHash = Plugin.Mod.ZdoKey(Names.InPlayKey).GetStableHashCode();
        private static readonly int _kickerHash = Plugin.Mod.ZdoKey(Names.LastKickerKey).GetStableHashCode();
        /// <summary>
        /// _nextTick throttles Tick; _nextFault lets Fault log at most once every 30 unscaled
        /// seconds.
        /// </summary>
        private static float _nextTick, _nextFault;
        /// <summary>
        /// Created lazily and shared by the solid colliders of every ball.
        /// </summary>
        private static PhysicsMaterial _ballMaterial;
        /// <summary>
        /// Values a ball runs with while owned; TakePhysics keeps the item's own values in a Held
        /// record.
        /// </summary>
        public const float BallDamping = 0.1f;
        public const float BallAngularDamping = 0.8f;
        public const float Bounce = 0.35f;
        public const float Friction = 0.6f;
        public const float Grip = 0.75f;
        /// <summary>
        /// Velocity and time captured by BeforeAttack; the start time of -100 fails the 2-second
        /// window in AfterMeleeAttack, so carry is zero until an attack is recorded.
        /// </summary>
        private static Vector3 _runAtAttack;
        private static float _runAtAttackTime = -100f;

        /// <summary>
        /// Buffer for OverlapSphereNonAlloc; colliders beyond the 64th in range are not seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// One drop can have several colliders, so each drop is touched once per swing.
        /// </summary>
        private static readonly List<ItemDrop> Seen = new List<ItemDrop>(16);
        // Balls whose auto-pickup is switched off around the player's pickup pass, restored afterwards.
        private static readonly List<ItemDrop> HeldOff = new List<ItemDrop>(8);
        private static readonly HashSet<ItemDrop> Owned = new HashSet<ItemDrop>();
        private static readonly List<ItemDrop> Leaving = new List<ItemDrop>(8);
        /// <summary>
        /// Position at the previous tick, used as the start of the segment passed to
        /// Goals.CheckBall.
        /// </summary>
        private static readonly Dictionary<ItemDrop, Vector3> LastAt = new Dictionary<ItemDrop, Vector3>();
        /// <summary>
        /// Both are keyed by instance ID and cleared wholesale once they hold more than 64 entries.
        /// </summary>
        private static readonly Dictionary<int, float> NudgedAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> KickSentAt = new Dictionary<int, float>();
        private static readonly Dictionary<ItemDrop, Held> BallPhysics = new Dictionary<ItemDrop, Held>();
        /// <summary>
        /// Scratch list, because GivePhysicsBack removes entries from BallPhysics and the
        /// dictionary cannot change while it is enumerated.
        /// </summary>
        private static readonly List<ItemDrop> GiveBack = new List<ItemDrop>(4);

        // What a ball's body and colliders had before play took them over.
        private sealed class Held
        {
            public float Damping;
            public float AngularDamping;
            public CollisionDetectionMode Mode;
            /// <summary>
            /// Colliders and Materials are parallel: Materials[i] was the sharedMaterial of
            /// Colliders[i].
            /// </summary>
            public Collider[] Colliders;
            public PhysicsMaterial[] Materials;
        }

        public static int OwnedCount
        {
            get { return Owned.Count; }
        }

        private static PhysicsMaterial BallMaterial
        {
            get
            {
                // Unity's == also treats a destroyed material as null, so it is rebuilt then.
                // Maximum bounce combine lets the ball's 0.35 win against less bouncy surfaces.
                if (_ballMaterial == null)
                {
                    _ballMaterial = new PhysicsMaterial("knattleikr ball")
                    {
                        bounciness = Bounce,
                        dynamicFriction = Friction,
                        staticFriction = Grip,
                        bounceCombine = PhysicsMaterialCombine.Maximum,
                        frictionCombine = PhysicsMaterialCombine.Average
                    };
                }
                return _ballMaterial;
            }
        }

        public static bool HasBallPhysics(ItemDrop drop)
        {
            return drop != null && BallPhysics.ContainsKey(drop);
        }

        public static int BallPhysicsCount
        {
            get { return BallPhysics.Count; }
        }

        private static void TakePhysics(ItemDrop drop)
        {
            // An entry that already exists ends the call, so a second call cannot overwrite the
            // item's original values with ball values.
            if (drop == null || drop.m_body == null || BallPhysics.ContainsKey(drop)) return;

            Rigidbody body = drop.m_body;
            Collider[] all = drop.GetComponentsInChildren<Collider>();
            Held record = new Held
            {
                Damping = body.linearDamping,
                AngularDamping = body.angularDamping,
                Mode = body.collisionDetectionMode,
                Colliders = all,
                Materials = new PhysicsMaterial[all.Length]
            };
            for (int i = 0; i < all.Length; i++)
            {
                record.Materials[i] = all[i].sharedMaterial;
                // Trigger colliders keep their material; only solid ones bounce with the ball
                // material.
                if (!all[i].isTrigger) all[i].sharedMaterial = BallMaterial;
            }

            Log.Debug($"Ball physics for {drop.name}: the item had damping {record.Damping}, angular {record.AngularDamping}, mode {record.Mode}, mass {body.mass}.");

            body.linearDamping = BallDamping;
            body.angularDamping = BallAngularDamping;
            // Kinematic bodies keep their mode; Unity does not support ContinuousDynamic on them.
            if (!body.isKinematic) body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            BallPhysics[drop] = record;
        }

        private static void GivePhysicsBack(ItemDrop drop)
        {
            // ReferenceEquals is used because a destroyed drop compares equal to null with ==, but
            // it is still a key. Its entry is removed, and the null check below then skips
            // touching the destroyed object.
            if (ReferenceEquals(drop, null) || !BallPhysics.TryGetValue(drop, out Held record)) return;
            BallPhysics.Remove(drop);
            if (drop == null) return;

            Rigidbody body = drop.m_body;
            if (body != null)
            {
                body.linearDamping = record.Damping;
                body.angularDamping = record.AngularDamping;
                body.collisionDetectionMode = record.Mode;
            }
            // Colliders destroyed since the takeover are skipped.
            for (int i = 0; i < record.Colliders.Length; i++)
                if (record.Colliders[i] != null) record.Colliders[i].sharedMaterial = record.Materials[i];
        }

        /// <summary>
        /// Restores every held ball's body and materials, then forgets all tracking; Tick calls it
        /// when the plugin is off.
        /// </summary>
        public static void ReleaseAll()
        {
            GiveBack.Clear();
            foreach (KeyValuePair<ItemDrop, Held> entry in BallPhysics) GiveBack.Add(entry.Key);
            for (int i = 0; i < GiveBack.Count; i++) GivePhysicsBack(GiveBack[i]);
            GiveBack.Clear();

            BallPhysics.Clear();
            Owned.Clear();
            LastAt.Clear();
        }

        /// <summary>
        /// Repeated calls do nothing new: Owned is a set, LastAt is only seeded once and
        /// TakePhysics ignores balls it already holds.
        /// </summary>
        private static void Adopt(ItemDrop drop)
        {
            Owned.Add(drop);
            // Its path starts where play took it, so the first stretch can pass a goal too.
            if (!LastAt.ContainsKey(drop)) LastAt[drop] = drop.transform.position;
            TakePhysics(drop);
        }

        /// <summary>
        /// Drops all tracking, but unlike ReleaseAll it writes nothing back to the bodies.
        /// </summary>
        public static void Reset()
        {
            Owned.Clear();
            LastAt.Clear();
            NudgedAt.Clear();
            KickSentAt.Clear();
            BallPhysics.Clear();
            HeldOff.Clear();
        }

        private static int ItemMask
        {
            get { if (_itemMask == 0) _itemMask = LayerMask.GetMask("item"); return _itemMask; }
        }

        // The one place knattleikr reads the game's clock.
        public static long NowTicks()
        {
            ZNet net = ZNet.instance;
            if (net == null) return 0L;
            return net.GetTime().Ticks;
        }

        public static bool IsTrophy(ItemDrop drop)
        {
            // Null-conditional access covers drops with no item data.
            return drop != null && drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        public static bool IsLoose(ItemDrop drop)
        {
            // A ball needs a valid network view, a rigidbody, must not be a built piece and must
            // have no parent.
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) return false;
            if (drop.m_body == null || drop.IsPiece() || drop.transform.parent != null) return false;
            return true;
        }

        public static bool Kickable(ItemDrop drop)
        {
            if (!IsLoose(drop)) return false;
            // Trophies are always kickable; other items only when KickAnyItem is set.
            return IsTrophy(drop) || Plugin.Cfg.KickAnyItem.Value;
        }

        public static long InPlayUntil(ItemDrop drop)
        {
            // Zero when there is no valid view to read.
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) return 0L;
            return drop.m_nview.GetZDO().GetLong(_inPlayHash, 0L);
        }

        public static bool InPlay(ItemDrop drop)
        {
            return PlayClock.InPlay(InPlayUntil(drop), NowTicks());
        }

        public static string LastKicker(ItemDrop drop)
        {
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) return "";
            return drop.m_nview.GetZDO().GetString(_kickerHash, "");
        }

        // A ball inside a ward can only be touched by the ward's owner or its permitted players.
        public static bool WardAllows(Vector3 point, long playerID)
        {
            // Example: a point inside two overlapping wards where the player is permitted only in
            // the second. The first sets warded, and the second returns true. A point under no
            // ward returns true; false needs a ward over the point and none granting access.
            bool warded = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (area == null || !area.IsEnabled() || !area.IsInside(point, 0f)) continue;
                if ((area.m_piece != null && area.m_piece.GetCreator() == playerID)
                    || area.IsPermitted(playerID)) return true;
                warded = true;
            }
            return !warded;
        }

        // The player's run going into the attack, so a swing can carry it into the ball.
        public static void BeforeAttack(Humanoid humanoid)
        {
            // Only the local player's run is recorded, matching AfterMeleeAttack's check.
            if (humanoid == null || humanoid != Player.m_localPlayer) return;
            _runAtAttack = humanoid.GetVelocity();
            _runAtAttackTime = Time.time;
        }

        // A melee attack sends every kickable item in front of the attacker the way they are facing.
        public static void AfterMeleeAttack(Attack attack)
        {
            if (!Plugin.On()) return;
            Humanoid character = attack.m_character;
            if (character == null || character != Player.m_localPlayer || attack.m_weapon == null) return;

            KickKind kind = KindOf(attack);
            // The push uses the horizontal facing; a facing that is nearly vertical gives no
            // direction and ends the attack.
            Vector3 forward = character.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) return;
            forward.Normalize();

            Vector3 run = Time.time - _runAtAttackTime <= 2f ? _runAtAttack : Vector3.zero;
            // Carry is the run speed along the facing, with negative values clamped. Example: run
            // (3,0,4) facing (0,0,1) gives carry 4; running backward gives 0.
            float carry = Mathf.Max(0f, run.x * forward.x + run.z * forward.z);
            Vector3 feet = character.transform.position;
            // Example: attack range 2.5 gives reach 3.1; range 6 is clamped to 4, giving 4.6.
            float reach = Mathf.Clamp(attack.m_attackRange, 1f, 4f) + 0.6f;
            // A half-angle. Example: attack angle 90 gives 45 + 10 = 55 degrees; a tiny angle is
            // clamped to 25, giving 35.
            float cone = Mathf.Clamp(attack.m_attackAngle * 0.5f, 25f, 90f) + 10f;

            // Sphere centred half a metre above the feet, on the item layer only, with triggers
            // ignored.
            int count = Physics.OverlapSphereNonAlloc(feet + Vector3.up * 0.5f, reach, Hits, ItemMask, QueryTriggerInteraction.Ignore);
            Seen.Clear();
            for (int i = 0; i < count; i++)
            {
                Rigidbody body = Hits[i] != null ? Hits[i].attachedRigidbody : null;
                ItemDrop drop = body != null ? body.GetComponent<ItemDrop>() : null;
                if (drop == null || Seen.Contains(drop)) continue;
                Seen.Add(drop);

                Vector3 offset = drop.transform.position - feet;
                float rise = offset.y;
                offset.y = 0f;
                float flat = offset.magnitude;
                // Items must lie within reach horizontally and between 1.2 m below and 1.8 m above
                // the feet.
                if (flat > reach || rise < -1.2f || rise > 1.8f) continue;
                // Items within 0.3 m skip the angle test, since a near-zero offset gives no useful
                // direction.
                if (flat > 0.3f && Vector3.Angle(forward, offset) > cone) continue;

                // The character equals Player.m_localPlayer, so it is a Player.
                TryTouch(drop, kind, forward, carry, (Player)character);
            }
            Seen.Clear();
        }

        /// <summary>
        /// Barehanded means the weapon's shared name matches the unarmed weapon's name. Barehanded
        /// secondary attacks are kicks and primary ones punches; everything else counts as a
        /// weapon, including when there is no unarmed weapon.
        /// </summary>
        private static KickKind KindOf(Attack attack)
        {
            Humanoid character = attack.m_character;
            ItemDrop.ItemData unarmed = character != null && character.m_unarmedWeapon != null ? character.m_unarmedWeapon.m_itemData : null;
            bool barehanded = unarmed != null && attack.m_weapon.m_shared != null && unarmed.m_shared != null
                && attack.m_weapon.m_shared.m_name == unarmed.m_shared.m_name;
            if (!barehanded) return KickKind.Weapon;
            return character.m_currentAttackIsSecondary ? KickKind.Kick : KickKind.Punch;
        }

        /// <summary>
        /// Returns true when the push was applied here or sent to the owner, and false when it was
        /// refused or had no length.
        /// </summary>
        public static bool TryTouch(ItemDrop drop, KickKind kind, Vector3 direction, float carry, Player player)
        {
            if (!Kickable(drop) || player == null) return false;
            if (!WardAllows(drop.transform.position, player.GetPlayerID()))
            {
                Log.Debug($"Not kicking {drop.name}: it is inside a ward this player has no access to.");
                return false;
            }

            // Weight goes with the weapon.
            float weight = 0f;
            // Only weapon hits add weight; punches, kicks and nudges pass zero.
            if (kind == KickKind.Weapon && player.GetCurrentWeapon() is ItemDrop.ItemData weapon && weapon.m_shared != null)
                weight = weapon.m_shared.m_weight;
            Push push = KickMath.For(kind, direction.x, direction.z, Plugin.Cfg.PowerValue, carry, weight);
            if (push.Length <= 0f) return false;

            string kicker = player.GetPlayerName();

            Log.Debug($"{kind} on {drop.name}: push {push.X:F2},{push.Y:F2},{push.Z:F2}, carry {carry:F2}"
                + (drop.m_nview.IsOwner() ? ", applied here." : ", sent to the owner."));

            if (drop.m_nview.IsOwner())
            {
                Apply(drop, push, kicker);
                return true;
            }

            // Only the current owner moves the drop, so the push goes to it.
            long owner = drop.m_nview.GetZDO().GetOwner();
            // Owner zero means nobody owns the object, so the push is dropped.
            if (owner == 0) return false;
            // Only kicks are recorded; TryNudge reads KickSentAt to hold off nudges.
            if (kind == KickKind.Kick)
            {
                if (KickSentAt.Count > 64) KickSentAt.Clear();
                KickSentAt[drop.GetInstanceID()] = Time.time;
            }
            Net.SendKick(owner, drop.m_nview.GetZDO().m_uid, push, player.GetPlayerID(), kicker, player.transform.position);
            return true;
        }

        /// <summary>
        /// Writes the body and the ZDO, so it runs only on the owner, whether from TryTouch or a
        /// received kick. Adopting first gives the ball its physics before the velocity is set.
        /// </summary>
        public static void Apply(ItemDrop drop, Push push, string kicker)
        {
            Rigidbody body = drop.m_body;
            Adopt(drop);
            Vector3 velocity = body.linearVelocity;
            Push combined = KickMath.Combine(new Push(velocity.x, velocity.y, velocity.z), push);
            body.linearVelocity = new Vector3(combined.X, combined.Y, combined.Z);
            body.WakeUp();

            ZDO zdo = drop.m_nview.GetZDO();
            // Every touch restarts the in-play time from now, using the configured seconds.
            zdo.Set(_inPlayHash, PlayClock.Until(NowTicks(), Plugin.Cfg.InPlaySecondsValue));
            if (!string.IsNullOrEmpty(kicker))
                zdo.Set(_kickerHash, kicker.Length > 40 ? kicker.Substring(0, 40) : kicker);

            Log.Debug($"Kicked {drop.name} to {body.linearVelocity} ({kicker}).");
        }

        /// <summary>
        /// Owner-only: extends play from now and starts tracking the ball here.
        /// </summary>
        public static void Renew(ItemDrop drop)
        {
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsOwner()) return;
            drop.m_nview.GetZDO().Set(_inPlayHash, PlayClock.Until(NowTicks(), Plugin.Cfg.InPlaySecondsValue));
            Adopt(drop);
        }

        // A ball in play is not picked up by walking over it; a player running into it nudges it instead.
        public static void BeforeAutoPickup(Player player)
        {
            // Cleared before the early return, so AfterAutoPickup after a skipped pass re-enables
            // nothing.
            HeldOff.Clear();
            if (!Plugin.On() || player == null || player != Player.m_localPlayer) return;

            long now = NowTicks();
            Vector3 feet = player.transform.position;
            // The test sphere is centred a metre above the feet with the pickup range plus one
            // metre, compared squared.
            Vector3 centre = feet + Vector3.up;
            float range = player.m_autoPickupRange + 1f;
            float rangeSquared = range * range;
            Vector3 velocity = player.GetVelocity();
            velocity.y = 0f;
            float speed = velocity.magnitude;
            bool anyItem = Plugin.Cfg.KickAnyItem.Value;

            // Walks every item drop instead of a physics query, so drops without colliders on the
            // item layer are covered too.
            List<ItemDrop> drops = ItemDrop.s_instances;
            for (int i = 0; i < drops.Count; i++)
            {
                ItemDrop drop = drops[i];
                if (drop == null) continue;
                if ((drop.transform.position - centre).sqrMagnitude > rangeSquared) continue;
                if (!anyItem && !IsTrophy(drop)) continue;
                if (!PlayClock.InPlay(InPlayUntil(drop), now)) continue;

                // An in-play ball this client owns but does not track yet, such as one whose play
                // time was set elsewhere, is taken over here.
                if (!Owned.Contains(drop) && drop.m_nview.IsOwner() && IsLoose(drop)) Adopt(drop);
                // Only drops that had auto-pickup on are recorded, so AfterAutoPickup never
                // switches it on for items that had it off.
                if (drop.m_autoPickup)
                {
                    drop.m_autoPickup = false;
                    HeldOff.Add(drop);
                }
                // Nudges need more than 1.5 m/s of horizontal speed.
                if (speed > 1.5f) TryNudge(drop, player, feet, velocity, speed);
            }
        }

        public static void AfterAutoPickup()
        {
            // Drops destroyed during the pickup pass are skipped.
            for (int i = 0; i < HeldOff.Count; i++)
                if (HeldOff[i] != null) HeldOff[i].m_autoPickup = true;
            HeldOff.Clear();
        }

        /// <summary>
        /// Nudges only a ball within 0.8 m horizontally, between 0.5 m below and 1 m above the
        /// feet, and ahead of the movement (positive dot product).
        /// </summary>
        private static void TryNudge(ItemDrop drop, Player player, Vector3 feet, Vector3 velocity, float speed)
        {
            Vector3 offset = drop.transform.position - feet;
            float rise = offset.y;
            offset.y = 0f;
            if (offset.magnitude > 0.8f || rise < -0.5f || rise > 1f) return;
            if (Vector3.Dot(velocity, offset) <= 0f) return;

            int id = drop.GetInstanceID();
            float now = Time.time;
            // A ball can be nudged at most once every 0.35 seconds.
            if (NudgedAt.TryGetValue(id, out float at) && now - at < 0.35f) return;
            if (KickSentAt.TryGetValue(id, out at) && now - at < KickNudgeHoldSeconds) return;

            if (NudgedAt.Count > 64) NudgedAt.Clear();
            NudgedAt[id] = now;
            // The raw velocity is the direction and the speed is the carry.
            TryTouch(drop, KickKind.Nudge, velocity, speed, player);
        }

        public static void Tick(float now)
        {
            // Runs while anything is owned or still holds ball physics; `now` is the caller's
            // clock and sets the next tick 0.25 later.
            if ((Owned.Count == 0 && BallPhysics.Count == 0) || now < _nextTick) return;
            _nextTick = now + 0.25f;
            try
            {
                if (!Plugin.On())
                {
                    ReleaseAll();
                    return;
                }

                long ticks = NowTicks();
                Leaving.Clear();
                // Owned cannot be changed during this loop, so balls leaving play are gathered in
                // Leaving and removed after it.
                foreach (ItemDrop drop in Owned)
                {
                    // A ball leaves when destroyed, no longer valid or owned here, out of play
                    // time, or no longer loose.
                    if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || !drop.m_nview.IsOwner()
                        || !PlayClock.InPlay(InPlayUntil(drop), ticks) || !IsLoose(drop))
                    {
                        Leaving.Add(drop);
                        continue;
                    }

                    KeepAboveGround(drop);
                    Vector3 here = drop.transform.position;
                    // With no recorded position the segment has zero length.
                    if (!LastAt.TryGetValue(drop, out Vector3 before)) before = here;
                    LastAt[drop] = here;
                    // A scored check may move the ball, so the next segment starts from where it
                    // ends up.
                    if (Plugin.On() && IsTrophy(drop) && Goals.CheckBall(drop, before, now))
                        LastAt[drop] = drop.transform.position;
                }

                for (int i = 0; i < Leaving.Count; i++)
                {
                    Owned.Remove(Leaving[i]);
                    GivePhysicsBack(Leaving[i]);
                    // Destroyed drops are skipped here; their stale LastAt entries go when the
                    // bound below clears the map.
                    if (Leaving[i] != null) LastAt.Remove(Leaving[i]);
                }

                // Balls still holding ball physics without being in Owned get it back; the count
                // comparison skips the scan in the usual case.
                if (BallPhysics.Count > Owned.Count)
                {
                    GiveBack.Clear();
                    foreach (KeyValuePair<ItemDrop, Held> entry in BallPhysics)
                        if (!Owned.Contains(entry.Key)) GiveBack.Add(entry.Key);
                    for (int i = 0; i < GiveBack.Count; i++) GivePhysicsBack(GiveBack[i]);
                    GiveBack.Clear();
                }

                // Clears the whole map once it holds more than 16 entries beyond Owned; owned
                // balls fall back to a zero-length segment on the next tick.
                if (LastAt.Count > Owned.Count + 16) LastAt.Clear();
                Leaving.Clear();
            }
            catch (Exception ex)
            {
                // _nextTick is already advanced, so a failing tick is retried a quarter second
                // later.
                Fault(ex);
            }
        }

        private static void KeepAboveGround(ItemDrop drop)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;

            Vector3 at = drop.transform.position;
            float ground = zones.GetGroundHeight(at);
            // Only balls more than 0.3 m under the ground move. Example: ground 10, ball at 9.6
            // goes to 10.4; a ball at 9.75 stays.
            if (at.y - ground >= -0.3f) return;

            PlaceAt(drop, new Vector3(at.x, ground + 0.4f, at.z));
            Log.Debug($"Put {drop.name} back on the ground at {drop.transform.position}.");
        }

        /// <summary>
        /// Moves both transform and body and stops all motion, so the body does not drift back to
        /// its old place.
        /// </summary>
        public static void PlaceAt(ItemDrop drop, Vector3 point)
        {
            drop.transform.position = point;
            if (drop.m_body != null)
            {
                drop.m_body.position = point;
                drop.m_body.linearVelocity = Vector3.zero;
                drop.m_body.angularVelocity = Vector3.zero;
            }
        }

        private static void Fault(Exception ex)
        {
            // Unscaled time keeps the 30-second limit working while game time is scaled or paused.
            if (Time.unscaledTime < _nextFault) return;
            _nextFault = Time.unscaledTime + 30f;
            Log.Error("Knattleikr could not update a ball: " + ex?.ToString());
        }
    }
}
