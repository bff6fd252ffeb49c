// Replacement for HarmonyX's Harmony.CreateAndPatchAll and UnpatchSelf, handing on to Lib.Harmony.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony harmony)
        {
            // patches the annotated methods of type with a new instance
            public static Harmony CreateAndPatchAll(Type type)
            {
                Harmony instance = new Harmony(type.FullName + "-" + Guid.NewGuid());
                instance.CreateClassProcessor(type).Patch();
                return instance;
            }

            // removes this instance's patches only, by owner: UnpatchAll(Id) would also remove the
            // same patch methods that other instances applied
            public void UnpatchSelf()
            {
                foreach (MethodBase original in harmony.GetPatchedMethods().ToList())
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
            }
        }
    }
}
