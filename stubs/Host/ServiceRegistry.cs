// Stand-in for the host's service registry (Torritix.SupportAssist.Client.ServiceRegistry): finds the agent's
// internal plugins by type.

namespace Torritix.SupportAssist.Client.ServiceRegistry
{
    using Torritix.Client.Framework.Interfaces;

    /// <summary>
    /// Resolves the agent's internal plugins.
    /// </summary>
    public interface IPluginResolver
    {
        /// <summary>
        /// Gets the agent's internal plugin for a type.
        /// </summary>
        /// <param name="agent">The agent holding the plugins</param>
        /// <param name="pluginType">Type the plugin is registered under</param>
        /// <returns>The plugin, or null</returns>
        object GetInternalPlugin(IAgent agent, Type pluginType);
    }

    /// <summary>
    /// Asks the agent for its internal plugins.
    /// </summary>
    public class PluginResolver : IPluginResolver
    {
        public object GetInternalPlugin(IAgent agent, Type pluginType)
        {
            return agent?.GetInternalPlugin(pluginType);
        }
    }
}
