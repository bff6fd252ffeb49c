// Stand-in for the game's backend (GameData): the members the plug-in calls, and the few the host
// needs to start a fight, pause it and set the fighters' state. No combat rules of the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameData.Common;
using GameData.Domains.Mod;
using GameData.GameDataBridge;
using GameData.Utilities;

namespace GameData.Common
{
    public class DataContext
    {
    }
}

namespace GameData.Utilities
{
    // a request's bytes
    public class RawDataPool
    {
        private readonly List<byte> _data = new List<byte>();

        public void Add(byte[] bytes) => _data.AddRange(bytes);

        public ReadOnlySpan<byte> Read(int offset, int length) => _data.GetRange(offset, length).ToArray();
    }
}

namespace GameData.Serializer
{
    public static class Serializer
    {
        public static int Deserialize(RawDataPool pool, int offset, ref ushort item)
        {
            item = BitConverter.ToUInt16(pool.Read(offset, sizeof(ushort)));
            return sizeof(ushort);
        }

        public static int Deserialize(RawDataPool pool, int offset, ref bool item)
        {
            item = BitConverter.ToBoolean(pool.Read(offset, sizeof(bool)));
            return sizeof(bool);
        }

        public static int Deserialize(RawDataPool pool, int offset, ref int item)
        {
            item = BitConverter.ToInt32(pool.Read(offset, sizeof(int)));
            return sizeof(int);
        }

        // the front end's half
        public static void Serialize(RawDataPool pool, ushort item) => pool.Add(BitConverter.GetBytes(item));

        public static void Serialize(RawDataPool pool, bool item) => pool.Add(BitConverter.GetBytes(item));

        public static void Serialize(RawDataPool pool, int item) => pool.Add(BitConverter.GetBytes(item));
    }
}

namespace GameData.GameDataBridge
{
    public struct Operation
    {
        public ushort MethodId;
        public int ArgsCount;
        public int ArgsOffset;
    }
}

namespace GameData.Domains.Mod
{
    public class ModDomain
    {
        // the settings the host hands each mod, as the user wrote them
        private readonly Dictionary<(string, string), string> _settings = new Dictionary<(string, string), string>();

        public void SetSetting(string modIdStr, string key, string value) => _settings[(modIdStr, key)] = value;

        public void GetSetting(string modIdStr, string key, ref bool value)
        {
            if (_settings.TryGetValue((modIdStr, key), out string text) && bool.TryParse(text, out bool parsed))
                value = parsed;
        }

        public void GetSetting(string modIdStr, string key, ref int value)
        {
            if (_settings.TryGetValue((modIdStr, key), out string text) && int.TryParse(text, out int parsed))
                value = parsed;
        }
    }
}

namespace GameData.Domains
{
    public static class DomainManager
    {
        public static readonly ModDomain Mod = new ModDomain();
    }
}

namespace GameData.Domains.Combat
{
    public struct AttackRange
    {
        public int Outer;
        public int Inner;
    }

    public class MoveData
    {
        public int JumpPreparedFrame;
        public int MaxJumpForwardDist;
        public int MaxJumpBackwardDist;
        public bool CanPartlyJump;
        public short JumpMoveSkillId = -1;
    }

    public class CombatCharacter
    {
        public MoveData MoveData = new MoveData();
        public bool KeepMoving;
        public bool MoveForward;
        // the state the host sets
        public int JumpPreparedDistance;
        public AttackRange AttackRange;
        public short Mobility;
        public int MaxMobility;
        public short MobilityRecoverPrepareValue;
        public short AffectingMoveSkillId = -1;

        public int GetJumpPreparedDistance() => JumpPreparedDistance;

        public AttackRange GetAttackRange() => AttackRange;

        public short GetMobilityValue() => Mobility;

        public int GetMaxMobility() => MaxMobility;

        public short GetMobilityRecoverPrepareValue() => MobilityRecoverPrepareValue;

        public short GetAffectingMoveSkillId() => AffectingMoveSkillId;
    }

    public class CombatDomain
    {
        private bool _startCombatCalled;
        private float _timeScale;
        private CombatCharacter _selfChar;
        private CombatCharacter _enemyChar;
        private short _currentDistance;
        private (byte, byte) _distanceRange;

        public int NormalAttackCount;
        // the requests that reached the game
        public readonly List<ushort> CalledMethodIds = new List<ushort>();

        // the host's part: a fight is set up, then started, and paused with a time scale of 0
        public void PrepareCombat(CombatCharacter selfChar, CombatCharacter enemyChar, short distance, byte distMin, byte distMax)
        {
            _selfChar = selfChar;
            _enemyChar = enemyChar;
            _currentDistance = distance;
            _distanceRange = (distMin, distMax);
        }

        public void StartCombat()
        {
            _startCombatCalled = true;
            _timeScale = 1f;
        }

        public void SetTimeScale(float timeScale) => _timeScale = timeScale;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate(DataContext context)
        {
            // a fighter with a jump move skill charges instead of walking
            if (!_startCombatCalled || _timeScale <= 0f || !_selfChar.KeepMoving || _selfChar.MoveData.JumpMoveSkillId > -1)
                return;
            int step = _selfChar.MoveForward ? -1 : 1;
            _currentDistance = (short)Math.Clamp(_currentDistance + step, _distanceRange.Item1, _distanceRange.Item2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CallMethod(Operation operation, RawDataPool argDataPool, RawDataPool returnDataPool, DataContext context)
        {
            CalledMethodIds.Add(operation.MethodId);
            return 0;
        }

        public bool IsInCombat() => _selfChar != null;

        public short GetCurrentDistance() => _currentDistance;

        public (byte, byte) GetDistanceRange() => _distanceRange;

        public void SetMoveState(byte state, bool isAlly)
        {
            CombatCharacter character = isAlly ? _selfChar : _enemyChar;
            character.KeepMoving = state != 0;
            if (state != 0)
                character.MoveForward = state == 1;
        }

        public void NormalAttack(DataContext context, bool isAlly) => NormalAttackCount++;
    }
}
