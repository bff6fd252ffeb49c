using System;
using CombatStrategy;
using GameData.Common;
using GameData.Domains;
using GameData.Domains.Combat;
using GameData.GameDataBridge;
using GameData.Serializer;
using GameData.Utilities;
using Xunit;

// The plug-in's settings are static, so all tests stay in this one class and run one at a time.
public class CombatStrategyBackendPluginTests : IDisposable
{
    private const string ModId = "CombatStrategy";
    private const string DefaultSettings = "AutoMove=true AutoAttack=true AttackBuffer=5 TargetDistance=50 " +
        "MobilityAllowForward=10 MobilityAllowBackward=10 InMovingSkill=0 DistanceAllowJumpForward=0 " +
        "DistanceAllowJumpBackward=0 MobilityRecoverCap=0 InPreparingSkill=0 AllowOppositeMoveInJumpingSkill=false " +
        "JumpPassTargetDistance=false JumpOutOfAttackRange=false MinJumpPosition=20 MaxJumpPosition=120";

    private readonly CombatStrategyBackendPlugin plugin = new CombatStrategyBackendPlugin { ModIdStr = ModId };
    private readonly CombatDomain combat = new CombatDomain();
    private readonly DataContext context = new DataContext();
    private readonly CombatCharacter self = new CombatCharacter
    {
        AttackRange = new AttackRange { Outer = 30, Inner = 60 }, Mobility = 500, MaxMobility = 1000
    };

    public void Dispose() => plugin.Dispose();

    // hands the default settings with these overrides to the plug-in and loads it
    private void Load(string settings = "")
    {
        foreach (string pair in (DefaultSettings + " " + settings).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] keyValue = pair.Split('=');
            DomainManager.Mod.SetSetting(ModId, keyValue[0], keyValue[1]);
        }
        plugin.OnModSettingUpdate();
        plugin.Initialize();
    }

    // runs one frame of a started fight at this distance in an arena of 20 to 120
    private void Frame(short distance)
    {
        combat.PrepareCombat(self, new CombatCharacter(), distance, 20, 120);
        combat.StartCombat();
        combat.OnUpdate(context);
    }

    private int MoveState => self.KeepMoving ? (self.MoveForward ? 1 : 2) : 0;

    private void Request(ushort methodId, ushort argnum, Action<RawDataPool> writeValue)
    {
        var argDataPool = new RawDataPool();
        Serializer.Serialize(argDataPool, argnum);
        writeValue(argDataPool);
        combat.CallMethod(new Operation { MethodId = methodId, ArgsCount = 2, ArgsOffset = 0 }, argDataPool, new RawDataPool(), context);
    }

    [Fact]
    public void InitializePatchesTheCombatDomainAndDisposeRemovesExactlyThosePatches()
    {
        Load();
        var secondPlugin = new CombatStrategyBackendPlugin { ModIdStr = ModId };
        secondPlugin.Initialize();
        Frame(45);
        Assert.Equal(2, combat.NormalAttackCount);

        secondPlugin.Dispose();
        Frame(45);
        Assert.Equal(3, combat.NormalAttackCount);

        plugin.Dispose();
        Frame(45);
        Request(46, 0, pool => Serializer.Serialize(pool, false));
        Assert.Equal(3, combat.NormalAttackCount);
        Assert.Equal(new ushort[] { 46 }, combat.CalledMethodIds);
        Assert.True(CombatStrategyBackendPlugin.autoMove);
    }

    [Fact]
    public void OnModSettingUpdateReadsEverySettingAndDerivesTheSkillFlags()
    {
        Load("AutoMove=false AutoAttack=false AttackBuffer=1 TargetDistance=2 MobilityAllowForward=3 " +
            "MobilityAllowBackward=4 InMovingSkill=2 DistanceAllowJumpForward=5 DistanceAllowJumpBackward=6 " +
            "MobilityRecoverCap=7 InPreparingSkill=1 AllowOppositeMoveInJumpingSkill=true JumpPassTargetDistance=true " +
            "JumpOutOfAttackRange=true MinJumpPosition=8 MaxJumpPosition=9");

        Assert.False(CombatStrategyBackendPlugin.autoMove);
        Assert.False(CombatStrategyBackendPlugin.autoAttack);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, new[]
        {
            CombatStrategyBackendPlugin.attackBuffer, CombatStrategyBackendPlugin.targetDistance,
            CombatStrategyBackendPlugin.mobilityAllowForward, CombatStrategyBackendPlugin.mobilityAllowBackward,
            CombatStrategyBackendPlugin.distanceAllowJumpForward, CombatStrategyBackendPlugin.distanceAllowJumpBackward,
            CombatStrategyBackendPlugin.mobilityRecoverCap, CombatStrategyBackendPlugin.MinJumpPosition,
            CombatStrategyBackendPlugin.MaxJumpPosition
        });
        Assert.True(CombatStrategyBackendPlugin.allowOppositeMoveInJumpingSkill);
        Assert.True(CombatStrategyBackendPlugin.JumpPassTargetDistance);
        Assert.True(CombatStrategyBackendPlugin.JumpOutOfAttackRange);
        Assert.Equal((2, 1), (CombatStrategyBackendPlugin.inMovingSkill, CombatStrategyBackendPlugin.inPreparingSkill));
        Assert.Equal(new[] { false, true, true, false }, new[]
        {
            CombatStrategyBackendPlugin.allowForwardInSkill, CombatStrategyBackendPlugin.allowBackwardInSkill,
            CombatStrategyBackendPlugin.allowForwardPreparingSkill, CombatStrategyBackendPlugin.allowBackwardPreparingSkill
        });
    }

    [Fact]
    public void AutoAttackFiresInRangeEachFrame()
    {
        Load("AutoMove=false");
        Frame(45);
        Assert.Equal(1, combat.NormalAttackCount);
    }

    [Fact]
    public void AutoMoveWalksTowardTheTargetDistance()
    {
        Load("AutoAttack=false");
        Frame(60);
        Assert.Equal(1, MoveState);
        Assert.Equal(59, combat.GetCurrentDistance());
    }

    [Fact]
    public void AutoMoveChargesAJumpMoveSkillUntilTheLandingPointIsReached()
    {
        Load("AutoAttack=false");
        self.MoveData.JumpMoveSkillId = 1;
        self.MoveData.MaxJumpForwardDist = 60;
        self.MoveData.CanPartlyJump = true;
        var states = new int[6];
        for (int i = 0; i < states.Length; i++)
        {
            self.JumpPreparedDistance = i * 10;
            Frame(100);
            states[i] = MoveState;
        }
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, states);
    }

    [Fact]
    public void FrontEndRequestSwitchesAutoMoveAndAutoAttackAndSetsTheTargetDistance()
    {
        Load("AutoAttack=false");
        Frame(60);
        Request(46, 0, pool => Serializer.Serialize(pool, false));
        Assert.False(CombatStrategyBackendPlugin.autoMove);
        Assert.Equal(0, MoveState);

        Request(46, 1, pool => Serializer.Serialize(pool, true));
        Request(46, 2, pool => Serializer.Serialize(pool, 70));
        Request(12, 0, pool => Serializer.Serialize(pool, false));
        Assert.True(CombatStrategyBackendPlugin.autoAttack);
        Assert.Equal(70, CombatStrategyBackendPlugin.targetDistance);
        Assert.Equal(new ushort[] { 12 }, combat.CalledMethodIds);
    }

    [Theory]
    [InlineData(26, 30, 60, 0, 0, 1)] // the near edge widened by the buffer
    [InlineData(64, 30, 60, 0, 0, 1)] // the far edge widened by the buffer
    [InlineData(45, 30, 60, 1, 0, 0)] // a jump being prepared
    [InlineData(45, 30, 60, 0, 10, 0)] // distance already prepared for a jump
    [InlineData(20, 20, 60, 0, 0, 0)] // no buffer where the near edge meets the arena minimum
    [InlineData(120, 30, 120, 0, 0, 0)] // no buffer where the far edge meets the arena maximum
    public void AutoAttackRules(short distance, int outer, int inner, int jumpPreparedFrame, int jumpPreparedDistance, int attacks)
    {
        Load("AutoMove=false");
        self.AttackRange = new AttackRange { Outer = outer, Inner = inner };
        self.MoveData.JumpPreparedFrame = jumpPreparedFrame;
        self.JumpPreparedDistance = jumpPreparedDistance;
        Frame(distance);
        Assert.Equal(attacks, combat.NormalAttackCount);
    }

    [Theory]
    [InlineData(40, 500, 0, 0, -1, "", 2)] // backward when too near
    [InlineData(50, 500, 1, 0, -1, "", 0)] // stop at the target distance
    [InlineData(60, 100, 0, 0, -1, "", 0)] // no start at MobilityAllowForward
    [InlineData(60, 100, 1, 0, -1, "", 0)] // stop at MobilityAllowForward
    [InlineData(40, 200, 0, 0, -1, "MobilityAllowBackward=20", 0)] // no start at MobilityAllowBackward
    [InlineData(40, 200, 2, 0, -1, "MobilityAllowBackward=20", 0)] // stop at MobilityAllowBackward
    [InlineData(60, 500, 0, 1000, -1, "MobilityRecoverCap=60", 0)] // recovering and under the cap
    [InlineData(60, 500, 0, 999, -1, "MobilityRecoverCap=60", 1)] // under the cap but not recovering
    [InlineData(60, 0, 0, 0, 5, "InMovingSkill=1", 1)] // a movement skill skips the mobility limits
    [InlineData(60, 500, 0, 0, 5, "InMovingSkill=2", 0)] // bit 2 keeps a movement skill from going forward
    [InlineData(40, 500, 0, 0, 5, "InMovingSkill=1", 0)] // bit 1 keeps a movement skill from going backward
    public void WalkingRules(short distance, short mobility, int moveState, short recoverPrepareValue, short moveSkillId, string settings, int expected)
    {
        Load("AutoAttack=false " + settings);
        self.Mobility = mobility;
        self.KeepMoving = moveState != 0;
        self.MoveForward = moveState == 1;
        self.MobilityRecoverPrepareValue = recoverPrepareValue;
        self.AffectingMoveSkillId = moveSkillId;
        Frame(distance);
        Assert.Equal(expected, MoveState);
    }

    [Theory]
    [InlineData(true, 100, 50, "JumpPassTargetDistance=true", 1)] // passing the target lands at the attack range
    [InlineData(true, 100, 50, "JumpPassTargetDistance=true MinJumpPosition=45", 0)]
    [InlineData(true, 100, 70, "JumpPassTargetDistance=true", 0)] // the attack range's near edge
    [InlineData(true, 100, 75, "JumpPassTargetDistance=true JumpOutOfAttackRange=true", 1)] // short of the arena minimum
    [InlineData(true, 100, 80, "JumpPassTargetDistance=true JumpOutOfAttackRange=true", 0)] // the arena minimum reached
    [InlineData(true, 100, 0, "DistanceAllowJumpForward=60", 0)]
    [InlineData(true, 40, 0, "", 0)] // the target behind a forward jump
    [InlineData(true, 40, 0, "AllowOppositeMoveInJumpingSkill=true", 2)]
    [InlineData(false, 30, 20, "TargetDistance=80", 2)] // backward: charging toward the attack range's far edge
    [InlineData(false, 30, 30, "TargetDistance=80", 0)]
    [InlineData(false, 30, 30, "TargetDistance=80 JumpOutOfAttackRange=true", 2)]
    [InlineData(false, 30, 85, "TargetDistance=80 JumpPassTargetDistance=true JumpOutOfAttackRange=true", 2)] // short of the arena maximum
    [InlineData(false, 30, 70, "TargetDistance=80 JumpPassTargetDistance=true JumpOutOfAttackRange=true MaxJumpPosition=100", 0)]
    [InlineData(false, 30, 90, "TargetDistance=80 JumpPassTargetDistance=true JumpOutOfAttackRange=true", 0)] // the arena maximum reached
    [InlineData(false, 30, 0, "TargetDistance=80 DistanceAllowJumpBackward=60", 0)]
    [InlineData(false, 90, 0, "TargetDistance=80", 0)] // the target ahead of a backward jump
    [InlineData(false, 90, 0, "TargetDistance=80 AllowOppositeMoveInJumpingSkill=true", 1)]
    public void JumpingRules(bool forward, short distance, int jumpPreparedDistance, string settings, int expected)
    {
        Load("AutoAttack=false " + settings);
        self.MoveData.JumpMoveSkillId = 1;
        self.MoveData.MaxJumpForwardDist = forward ? 60 : 0;
        self.MoveData.MaxJumpBackwardDist = 60;
        self.MoveData.CanPartlyJump = true;
        self.JumpPreparedDistance = jumpPreparedDistance;
        Frame(distance);
        Assert.Equal(expected, MoveState);
    }

    [Theory]
    [InlineData(false, 1f)] // not started
    [InlineData(true, 0f)] // paused
    public void AFightNotRunningIsLeftAlone(bool started, float timeScale)
    {
        Load();
        combat.PrepareCombat(self, new CombatCharacter(), 45, 20, 120);
        if (started)
            combat.StartCombat();
        combat.SetTimeScale(timeScale);
        combat.OnUpdate(context);
        Assert.Equal(0, combat.NormalAttackCount);
        Assert.Equal(0, MoveState);
    }

    [Fact]
    public void RequestWithAnUnknownArgumentChangesNothing()
    {
        Load();
        Frame(60);
        Request(46, 3, pool => Serializer.Serialize(pool, 70));
        Assert.Equal(50, CombatStrategyBackendPlugin.targetDistance);
        Assert.Equal(1, MoveState);
        Assert.Empty(combat.CalledMethodIds);
    }
}
