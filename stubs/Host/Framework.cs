// Stand-in for the host agent's client framework (Torritix.Client.Framework): the event arguments, the plugin
// annotations and the agent interface that the MyAccount plugin is built against. The real framework ships with
// the host program and is not served by any registry; only the members the plugin uses are here.

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Arguments of an event raised through the agent.
    /// </summary>
    public class EventManagerArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments around the event's data, which the plugin never reads.
        /// </summary>
        /// <param name="data">Data carried by the event</param>
        public EventManagerArgs(object data)
        {
        }

        /// <summary>
        /// Free text that marks the event for its handlers.
        /// </summary>
        public string Tag { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks a class as a plugin the agent can load.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Version { get; set; }
    }

    /// <summary>
    /// Describes a plugin.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    /// <summary>
    /// Names the publisher of a plugin.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PublisherAttribute : Attribute
    {
        public string Name { get; set; }

        public string Website { get; set; }

        public string Support { get; set; }
    }

    /// <summary>
    /// Names the interface through which the host and other plugins call a plugin.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type interfaceType)
        {
            InterfaceType = interfaceType;
        }

        public Type InterfaceType { get; }
    }

    /// <summary>
    /// Names a plugin that must be loaded before this one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }

        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    /// <summary>
    /// The agent that loads plugins, holds its internal plugins and carries events between them.
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// Raises an event to the agent's listeners.
        /// </summary>
        /// <param name="eventName">Name of the event</param>
        /// <param name="sender">Object raising the event</param>
        /// <param name="args">Event arguments</param>
        /// <param name="isAsync">Whether listeners are notified without waiting</param>
        void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool isAsync = true);

        /// <summary>
        /// Gets the agent's internal plugin registered for a type.
        /// </summary>
        /// <param name="pluginType">Type the plugin is registered under</param>
        /// <returns>The plugin, or null when the agent has none for that type</returns>
        object GetInternalPlugin(Type pluginType);
    }
}
