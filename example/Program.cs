// Does the host's part: loads the plug-in with its mod settings (each overridable by a Key=Value
// argument) and runs a fight, a jump and front-end requests through the CombatDomain stand-in.
using System;
using System.Collections.Generic;
using CombatStrategy;
using GameData.Common;
using GameData.Domains;
using GameData.Domains.Combat;
using GameData.GameDataBridge;
using GameData.Serializer;
using GameData.Utilities;

const string modId = "CombatStrategy";
var settings = new Dictionary<string, string>
{
    ["AutoMove"] = "true", ["AutoAttack"] = "true", ["AttackBuffer"] = "5", ["TargetDistance"] = "50",
    ["MobilityAllowForward"] = "10", ["MobilityAllowBackward"] = "10", ["InMovingSkill"] = "0",
    ["DistanceAllowJumpForward"] = "0", ["DistanceAllowJumpBackward"] = "0", ["MobilityRecoverCap"] = "0",
    ["InPreparingSkill"] = "0", ["AllowOppositeMoveInJumpingSkill"] = "false", ["JumpPassTargetDistance"] = "false",
    ["JumpOutOfAttackRange"] = "false", ["MinJumpPosition"] = "20", ["MaxJumpPosition"] = "120",
};
foreach (string arg in args)
{
    string[] pair = arg.Split('=', 2);
    settings[pair[0]] = pair[1];
}
foreach ((string key, string value) in settings)
    DomainManager.Mod.SetSetting(modId, key, value);

var plugin = new CombatStrategyBackendPlugin { ModIdStr = modId };
plugin.OnModSettingUpdate();
plugin.Initialize();

var context = new DataContext();
var self = new CombatCharacter { AttackRange = new AttackRange { Outer = 20, Inner = 60 }, Mobility = 500, MaxMobility = 1000 };
var combat = new CombatDomain();
combat.PrepareCombat(self, new CombatCharacter(), 66, 20, 120);
combat.StartCombat();

int MoveState() => self.KeepMoving ? (self.MoveForward ? 1 : 2) : 0;

void Frame(string label)
{
    int attacks = combat.NormalAttackCount;
    short distance = combat.GetCurrentDistance();
    combat.OnUpdate(context);
    Console.WriteLine($"{label}: distance {distance}, move state {MoveState()}, attacks {combat.NormalAttackCount - attacks}");
}

Console.WriteLine($"walk to TargetDistance {CombatStrategyBackendPlugin.targetDistance}");
for (int frame = 0; frame < 100 && (frame == 0 || self.KeepMoving); frame++)
    Frame("walk");

Console.WriteLine("jump move skill from distance 100");
self.MoveData.JumpMoveSkillId = 1;
self.MoveData.MaxJumpForwardDist = 60;
self.MoveData.CanPartlyJump = true;
combat.PrepareCombat(self, new CombatCharacter(), 100, 20, 120);
for (int frame = 0; frame < 100 && (frame == 0 || self.KeepMoving); frame++, self.JumpPreparedDistance += 10)
    Frame($"jump prepared {self.JumpPreparedDistance}");
self.MoveData.JumpMoveSkillId = -1;
self.JumpPreparedDistance = 0;

void Request(ushort methodId, ushort argnum, Action<RawDataPool> writeValue)
{
    var argDataPool = new RawDataPool();
    Serializer.Serialize(argDataPool, argnum);
    writeValue(argDataPool);
    combat.CallMethod(new Operation { MethodId = methodId, ArgsCount = 2, ArgsOffset = 0 }, argDataPool, new RawDataPool(), context);
}

Request(46, 1, pool => Serializer.Serialize(pool, false));
Console.WriteLine($"request 46 auto-attack off: AutoAttack {CombatStrategyBackendPlugin.autoAttack}");
Request(46, 2, pool => Serializer.Serialize(pool, 80));
Console.WriteLine($"request 46 target distance 80: TargetDistance {CombatStrategyBackendPlugin.targetDistance}");
Frame("walk");
Request(46, 0, pool => Serializer.Serialize(pool, false));
Console.WriteLine($"request 46 auto-move off: AutoMove {CombatStrategyBackendPlugin.autoMove}, move state {MoveState()}");
Request(12, 0, pool => Serializer.Serialize(pool, true));
Console.WriteLine($"request 12: reached the game: {string.Join(", ", combat.CalledMethodIds)}");

plugin.Dispose();
