// Stand-in for SimHub's plug-in interfaces. SimHub, the host program, can't run here; these hold
// only the members that the plug-in implements and that the host calls.
using GameReaderCommon;

namespace SimHub.Plugins
{
    /// <summary>A plug-in that the host starts and stops.</summary>
    public interface IPlugin
    {
        /// <summary>Set by the host before <see cref="Init"/>.</summary>
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    /// <summary>A plug-in that the host hands each telemetry frame.</summary>
    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    /// <summary>
    /// Marks a plug-in with a WPF settings panel. It has no members here: they are called only by
    /// SimHub's WPF shell, and declaring them, with their WPF types, would make the plug-in class
    /// fail to load under mono, which has no WPF.
    /// </summary>
    public interface IWPFSettingsV2
    {
    }
}
