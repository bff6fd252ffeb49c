// Stand-in for the game's modding library: the plug-in base class the game's backend loads, and its
// config attribute. Only the members the plug-in and its host use.
using System;

namespace TaiwuModdingLib.Core.Plugin
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginConfigAttribute : Attribute
    {
        public PluginConfigAttribute(string pluginName, string creatorId, string pluginVersion)
        {
        }
    }

    public abstract class TaiwuRemakePlugin : IDisposable
    {
        // the mod id the host gives the plug-in
        public string ModIdStr { get; set; }

        public abstract void Initialize();

        public abstract void Dispose();

        public virtual void OnModSettingUpdate()
        {
        }
    }
}
