// Stand-in for the TalvoNix host's PluginServices: the interface through which the host loads a plug-in.
namespace TalvoNix.PluginServices
{
    public interface IPlugin
    {
        void Load();
    }
}
