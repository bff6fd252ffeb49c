/*
 * Automates combat for the self character by patching the game's combat domain through Harmony.
 * OnModSettingUpdate loads settings into static fields. A prefix on CombatDomain.OnUpdate reads
 * those fields every tick: it fires a normal attack when the current distance lies inside the
 * buffered attack range, and it picks a move state (0 stop, 1 forward, 2 backward) that steers
 * toward targetDistance. Jump-type move skills take a separate path through CheckJumping. A second
 * prefix handles method 46 of CombatDomain.CallMethod, so callers can toggle auto move or auto
 * attack, or change targetDistance, at runtime by writing the same statics.
 */
using GameData.Common;
using GameData.Domains.Combat;
using GameData.Domains.Mod;
using GameData.GameDataBridge;
using GameData.Serializer;
using GameData.Utilities;
using HarmonyLib;
using System;
using TaiwuModdingLib.Core.Plugin;
using GameData.Domains;

namespace CombatStrategy
{
    [PluginConfig("combat strategy", "p", "0.8.0")]
    public class CombatStrategyBackendPlugin : TaiwuRemakePlugin
    {

        /// <summary>
        /// Kept so Dispose can remove the patches that Initialize applied; it stays null if
        /// Initialize never ran.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// Master switches checked by the OnUpdate prefix. Method 46 can also overwrite them at
        /// runtime, and the next OnModSettingUpdate reloads them from settings.
        /// </summary>
        public static bool autoMove;
        public static bool autoAttack;
        /// <summary>
        /// Added to the far edge and taken off the near edge of the attack range in
        /// PerformAutoAttack, which widens the window in which attacks fire.
        /// </summary>
        public static int attackBuffer;
        public static int targetDistance;
        /// <summary>
        /// PerformAutoMove compares mobility against these values times 10, so a setting of 30
        /// means 300.
        /// </summary>
        public static int mobilityAllowForward;
        public static int mobilityAllowBackward;

        /// <summary>
        /// Bitmask: bit value 2 blocks forward movement and bit value 1 blocks backward movement
        /// while a move skill affects the character. OnModSettingUpdate decodes it into the two
        /// flags below.
        /// </summary>
        public static int inMovingSkill;
        public static bool allowForwardInSkill;
        public static bool allowBackwardInSkill;
        /// <summary>
        /// Forward jumps stop once current distance is below targetDistance plus this value,
        /// checked only when it is positive. Backward jumps stop once current distance exceeds
        /// targetDistance minus this value.
        /// </summary>
        public static int distanceAllowJumpForward;
        public static int distanceAllowJumpBackward;
        public static int mobilityRecoverCap;

        /// <summary>
        /// Same bit layout as inMovingSkill, decoded into the two preparing-skill flags.
        /// </summary>
        public static int inPreparingSkill;
        public static bool allowForwardPreparingSkill;
        public static bool allowBackwardPreparingSkill;

        /// <summary>
        /// Lets a jump skill walk the opposite way, instead of standing still, when the character
        /// is already past targetDistance on the side the jump would move toward.
        /// </summary>
        public static bool allowOppositeMoveInJumpingSkill;
        public static bool JumpPassTargetDistance;
        public static bool JumpOutOfAttackRange;
        /// <summary>
        /// Preferred landing distances for forward (Min) and backward (Max) jumps, before
        /// CheckJumping clamps them to targetDistance or the attack range.
        /// </summary>
        public static int MinJumpPosition;
        public static int MaxJumpPosition;

        /// <summary>
        /// Reloads every keyed setting into the statics. The derived flags have no keys of their
        /// own, so they are recomputed last, after the masks they depend on are read.
        /// </summary>
        public override void OnModSettingUpdate()
        {
            DomainManager.Mod.GetSetting(ModIdStr, "AutoMove", ref autoMove);
            DomainManager.Mod.GetSetting(ModIdStr, "AutoAttack", ref autoAttack);
            DomainManager.Mod.GetSetting(ModIdStr, "AttackBuffer", ref attackBuffer);
            DomainManager.Mod.GetSetting(ModIdStr, "TargetDistance", ref targetDistance);
            DomainManager.Mod.GetSetting(ModIdStr, "MobilityAllowForward", ref mobilityAllowForward);
            DomainManager.Mod.GetSetting(ModIdStr, "MobilityAllowBackward", ref mobilityAllowBackward);

            DomainManager.Mod.GetSetting(ModIdStr, "InMovingSkill", ref inMovingSkill);
            DomainManager.Mod.GetSetting(ModIdStr, "DistanceAllowJumpForward", ref distanceAllowJumpForward);
            DomainManager.Mod.GetSetting(ModIdStr, "DistanceAllowJumpBackward", ref distanceAllowJumpBackward);
            DomainManager.Mod.GetSetting(ModIdStr, "MobilityRecoverCap", ref mobilityRecoverCap);

            DomainManager.Mod.GetSetting(ModIdStr, "InPreparingSkill", ref inPreparingSkill);

            DomainManager.Mod.GetSetting(ModIdStr, "AllowOppositeMoveInJumpingSkill", ref allowOppositeMoveInJumpingSkill);
            DomainManager.Mod.GetSetting(ModIdStr, "JumpPassTargetDistance", ref JumpPassTargetDistance);
            DomainManager.Mod.GetSetting(ModIdStr, "JumpOutOfAttackRange", ref JumpOutOfAttackRange);
            DomainManager.Mod.GetSetting(ModIdStr, "MinJumpPosition", ref MinJumpPosition);
            DomainManager.Mod.GetSetting(ModIdStr, "MaxJumpPosition", ref MaxJumpPosition);

            // calculate a few settings for later performance
            allowForwardInSkill = (inMovingSkill & 2) == 0;
            allowBackwardInSkill = (inMovingSkill & 1) == 0;
            // Example with a mask of 2: forward becomes false and backward true. A mask of 3
            // blocks both directions, and 0 allows both.
            allowForwardPreparingSkill = (inPreparingSkill & 2) == 0;
            allowBackwardPreparingSkill = (inPreparingSkill & 1) == 0;
        }

        public override void Dispose()
        {
            if (harmony != null)
                harmony.UnpatchSelf();
        }

        public override void Initialize()
        {
            // Scans this class for HarmonyPatch attributes, which applies both prefixes below.
            harmony = Harmony.CreateAndPatchAll(typeof(CombatStrategyBackendPlugin));
        }

        /// <summary>
        /// Fires a normal attack when the current distance lies strictly between the buffered near
        /// and far edges. Example: Inner 60, Outer 20, buffer 5, arena range 20..120. Inner becomes
        /// 65, and Outer stays 20 because it is not above the minimum, so distances 21 to 64
        /// attack.
        /// </summary>
        private static void PerformAutoAttack(CombatDomain instance, DataContext context, CombatCharacter selfChar)
        {
            // No attack while a jump is being prepared; both the prepared frame and the prepared
            // distance must be zero.
            if (selfChar.MoveData.JumpPreparedFrame == 0 && selfChar.GetJumpPreparedDistance() == 0)
            {
                (byte CurrentDistMin, byte CurrentDistMax) = instance.GetDistanceRange();
                int currentAttackRangeInner = selfChar.GetAttackRange().Inner;
                // Inner is the far edge of reach here (distance must be below it). The buffer
                // widens it only while the edge is below the arena maximum.
                if (currentAttackRangeInner < CurrentDistMax)
                {
                    currentAttackRangeInner += attackBuffer;
                }
                int currentAttackRangeOuter = selfChar.GetAttackRange().Outer;
                // The near edge is lowered only while it is above the arena minimum, mirroring the
                // far edge.
                if (currentAttackRangeOuter > CurrentDistMin)
                {
                    currentAttackRangeOuter -= attackBuffer;
                }
                if (instance.GetCurrentDistance() < currentAttackRangeInner &&
                        instance.GetCurrentDistance() > currentAttackRangeOuter)
                {
                    instance.NormalAttack(context, true);
                }
            }
        }

        /// <summary>
        /// Drives a jump-type move skill. A positive MaxJumpForwardDist selects the forward branch,
        /// and any other value selects the backward one. If the character is already past
        /// targetDistance in the jump's direction, it walks back or stops. Otherwise it keeps state
        /// 1 or 2 set until the reachable landing point would pass the desired one, then sets state
        /// 0.
        /// </summary>
        private static void CheckJumping(CombatDomain instance, CombatCharacter selfChar, CombatCharacter enemyChar)
        {
            short CurrentDistance = instance.GetCurrentDistance();
            (byte CurrentDistMin, byte CurrentDistMax) = instance.GetDistanceRange();
            // using max jump distance: (after jumping) you're AT it and it can only jump more if it has more mobility
            if (selfChar.MoveData.MaxJumpForwardDist > 0)
            {
                // can move forward with skill, calculate if we reached target (this could overshoot)
                if (targetDistance > CurrentDistance)
                {
                    // Already closer than targetDistance, and a forward jump would only shrink the
                    // distance further, so walk backward if allowed, otherwise stop.
                    instance.SetMoveState((byte)(allowOppositeMoveInJumpingSkill ? 2 : 0), true);
                }
                else
                {
                    // With partial jumps the reach grows with preparation (prepared distance plus
                    // 10); otherwise the reach is the skill's full forward distance.
                    int jump = selfChar.MoveData.CanPartlyJump ? selfChar.GetJumpPreparedDistance() + 10 : selfChar.MoveData.MaxJumpForwardDist;
                    // Closest distance the jump could reach, never below the arena minimum.
                    // Example: current 80, prepared 25, partial jump gives 80 - 35 = 45.
                    int maximumJumpPosition = Math.Max(CurrentDistance - jump, CurrentDistMin);
                    // set up jump constraints
                    int desiredJumpPosition = MinJumpPosition;
                    // Unless passing the target is allowed, never aim closer than targetDistance.
                    if (!JumpPassTargetDistance && desiredJumpPosition < targetDistance)
                        desiredJumpPosition = targetDistance;
                    // Unless leaving the attack range is allowed, don't aim inside its near edge
                    // when starting outside it.
                    if (!JumpOutOfAttackRange && desiredJumpPosition < selfChar.GetAttackRange().Outer
                        && CurrentDistance > selfChar.GetAttackRange().Outer)
                        desiredJumpPosition = selfChar.GetAttackRange().Outer;
                    
                    // get jump distance
                    int CurrentJumpDistance = CurrentDistance - selfChar.GetJumpPreparedDistance();

                    // get whether we should jump
                    if ((desiredJumpPosition == CurrentDistMin && CurrentJumpDistance <= desiredJumpPosition) ||
                            maximumJumpPosition < desiredJumpPosition ||
                            (distanceAllowJumpForward > 0 && CurrentDistance < targetDistance + distanceAllowJumpForward))
                    {
                        // Stops when landing at the arena minimum is already secured, when the
                        // reach would overshoot the desired point, or when within
                        // distanceAllowJumpForward of the target. Continuing the example with a
                        // desired point of 40: a reach of 45 keeps state 1, and at prepared 35 the
                        // reach is 35 < 40, so the state goes to 0.
                        instance.SetMoveState(0, true);
                    }
                    else
                    {
                        instance.SetMoveState(1, true);
                    }
                }
            }
            else
            {
                // can move backward with skill, calculate if we reached target (this could overshoot)
                if (targetDistance < CurrentDistance)
                {
                    // Already farther than targetDistance, and a backward jump would only widen
                    // the gap, so walk forward if allowed, otherwise stop.
                    instance.SetMoveState((byte)(allowOppositeMoveInJumpingSkill ? 1 : 0), true);
                }
                else
                {
                    int jump = selfChar.MoveData.CanPartlyJump ? selfChar.GetJumpPreparedDistance() + 10 : selfChar.MoveData.MaxJumpBackwardDist;
                    // Mirror of the forward reach: current distance plus the reach, capped at the
                    // arena maximum.
                    int minimumJumpPosition = Math.Min(CurrentDistance + jump, CurrentDistMax);
                    // set up jump constraints
                    int desiredJumpPosition = MaxJumpPosition;
                    if (!JumpPassTargetDistance && desiredJumpPosition > targetDistance)
                        desiredJumpPosition = targetDistance;
                    if (!JumpOutOfAttackRange && desiredJumpPosition > selfChar.GetAttackRange().Inner
                        && CurrentDistance < selfChar.GetAttackRange().Inner)
                        desiredJumpPosition = selfChar.GetAttackRange().Inner;

                    // Distance the character would land at if the jump were taken now.
                    int CurrentJumpDistance = CurrentDistance + selfChar.GetJumpPreparedDistance();

                    // get whether we should jump
                    if ((desiredJumpPosition == CurrentDistMax && CurrentJumpDistance >= desiredJumpPosition) ||
                            minimumJumpPosition > desiredJumpPosition ||
                            CurrentDistance > targetDistance - distanceAllowJumpBackward)
                    {
                        // Mirror of the forward test. The last clause subtracts
                        // distanceAllowJumpBackward with no positivity check; at 0 it holds only
                        // when current exceeds target, which this branch already excludes.
                        instance.SetMoveState(0, true);
                    }
                    else
                    {
                        instance.SetMoveState(2, true);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the walking move state each tick. Jump skills go to CheckJumping, and reaching
        /// targetDistance exactly stops movement. Otherwise the direction is forward when too far
        /// and backward when too close. Without a move skill, mobility thresholds decide starting
        /// and stopping; with one, only the in-skill flags decide.
        /// </summary>
        private static void PerformAutoMove(CombatDomain instance, CombatCharacter selfChar, CombatCharacter enemyChar)
        {
            short CurrentMobility = selfChar.GetMobilityValue();
            short CurrentDistance = instance.GetCurrentDistance();
            if (selfChar.MoveData.JumpMoveSkillId > -1)
            {
                CheckJumping(instance, selfChar, enemyChar);
                return;
            }
            // bunch of things to make the decision move forward, backward or stop

            if (CurrentDistance == targetDistance)
            {
                instance.SetMoveState(0, true);
                return;
            }
            int CurrentMaxMobility = selfChar.GetMaxMobility();
            short CurrentMobilityRecovery = selfChar.GetMobilityRecoverPrepareValue();
            // 1 is forward, 2 is backward
            int direction = CurrentDistance > targetDistance ? 1 : 2;
            // set to false to go backward
            bool forwardOrBackward = direction == 1;

            // if we're moving in a different direction, stop moving
            if (selfChar.KeepMoving && selfChar.MoveForward != forwardOrBackward)
            {
                // This stop can be replaced later in the same call by SetMoveState(direction), so
                // a reversal becomes stop-then-go within one tick.
                instance.SetMoveState(0, true);
            }

            // if we're moving with a skill, disregard constraints
            if (selfChar.GetAffectingMoveSkillId() < 0)
            {
                // stop moving if we have no mobility (more or less to anticipate deceleration)
                if (CurrentMobilityRecovery >= CurrentMaxMobility && CurrentMobility < mobilityRecoverCap * 10)
                {
                    // Example: with mobilityRecoverCap 5, recovery preparation at maximum and
                    // mobility 40, 40 < 50, so movement stops.
                    instance.SetMoveState(0, true);
                }
                // if we're going forward, but we're going under our allowed min mobility, stop moving
                else if (selfChar.KeepMoving && (CurrentMobility <=
                        (selfChar.MoveForward ? mobilityAllowForward * 10 :
                        mobilityAllowBackward * 10)))
                {
                    // Uses the direction actually being moved (MoveForward), not the desired one,
                    // so the threshold matches the current motion.
                    instance.SetMoveState(0, true);
                }

                else if (CurrentMobility > (forwardOrBackward ? mobilityAllowForward * 10 : mobilityAllowBackward * 10))
                {
                    // Starts or continues only when mobility is strictly above the threshold. At
                    // exactly the threshold while idle, no state is set and the previous one
                    // stays.
                    instance.SetMoveState((byte)direction, true);
                }
            }
            else
            {
                // A move skill is active, so mobility is ignored and the in-skill flags alone
                // allow or block the desired direction.
                if ((forwardOrBackward && allowForwardInSkill) || (!forwardOrBackward && allowBackwardInSkill))
                {
                    instance.SetMoveState((byte)direction, true);
                }
                else
                {
                    instance.SetMoveState(0, true);
                }
            }
        }

        // Prefixes
        [HarmonyPrefix, HarmonyPatch(typeof(CombatDomain), "OnUpdate")]
        public static void CombatDomain_OnUpdate_Prefix(
                CombatDomain __instance,
                DataContext context
                , bool ____startCombatCalled
                , float ____timeScale
                , CombatCharacter ____selfChar
                , CombatCharacter ____enemyChar
                )
        {
            // Harmony fills the triple-underscore parameters with the private fields of the same
            // name. The void prefix never skips the original update. It acts only while time runs,
            // combat is active and start was called, and it decides attacking before moving.
            if ((____timeScale > 0.0 && __instance.IsInCombat()) && ____startCombatCalled)
            {
                if (autoAttack)
                {
                    PerformAutoAttack(__instance, context, ____selfChar);
                }
                if (autoMove)
                {
                    PerformAutoMove(__instance, ____selfChar, ____enemyChar);
                }
            }
        }

        /// <summary>
        /// Returning false skips the original CallMethod for method id 46; returning true passes
        /// every other id through unchanged.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(CombatDomain), "CallMethod")]
        public static bool CombatDomain_CallMethod_Prefix(
                CombatDomain __instance,
                Operation operation,
                RawDataPool argDataPool,
                RawDataPool returnDataPool,
                DataContext context)
        {
            int MethodIndex = operation.MethodId;
            // if MethodIndex is right then perform some actions
            if (MethodIndex == 46)
            {
                // Arguments are read in order from argDataPool. Each Deserialize returns the bytes
                // it consumed, which moves pos to the next value.
                int pos = operation.ArgsOffset;
                ushort argnum = 0;
                switch (operation.ArgsCount)
                {
                    // Only the two-argument form is handled: a ushort selector followed by its
                    // value. Any other count, or a selector above 2, changes nothing, yet the
                    // original call is still skipped.
                    case 2:
                        pos += Serializer.Deserialize(argDataPool, pos, ref argnum);
                        //other settings are in a variable, so we need to set them
                        if (argnum == 0)
                        {
                            bool n = true;
                            pos += Serializer.Deserialize(argDataPool, pos, ref n);
                            autoMove = n;
                            // set move state to 0 if you disable auto movement
                            if (!autoMove)
                            {
                                // Clears any walking state left by auto move so the character does
                                // not keep moving after it is switched off.
                                __instance.SetMoveState(0, true);
                            }
                        }
                        else if (argnum == 1)
                        {
                            bool n = true;
                            pos += Serializer.Deserialize(argDataPool, pos, ref n);
                            autoAttack = n;
                        }
                        else if (argnum == 2)
                        {
                            // Takes effect on the next OnUpdate tick, since PerformAutoMove and
                            // CheckJumping read targetDistance on every call.
                            int n = 0;
                            pos += Serializer.Deserialize(argDataPool, pos, ref n);
                            targetDistance = n;
                        }
                        break;
                }
                // return false because it overrides it
                return false;
            }
            else
                return true;
        }
    }

}
