// Stand-in for the host's web service infrastructure (Torritix.SupportAssist.Client.WebServiceInfrastructure):
// the binding provider, message behavior and channel factory that the plugin registers. The plugin registers them
// only and calls none of their members, so they carry no logic.

namespace Torritix.SupportAssist.Client.WebServiceInfrastructure
{
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    public interface IBindingProvider
    {
    }

    /// <summary>
    /// Provides secure basic HTTP bindings.
    /// </summary>
    public class SecureBasicHttpBindingProvider : IBindingProvider
    {
    }

    /// <summary>
    /// Endpoint behavior that would log web service messages when enabled.
    /// </summary>
    public class WebServiceMessageBehavior : IEndpointBehavior
    {
        public WebServiceMessageBehavior(bool enableLogging)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    public interface IWebServiceChannelFactory
    {
    }

    /// <summary>
    /// Makes web service channels with the given endpoint behaviors.
    /// </summary>
    public class WebServiceChannelFactory : IWebServiceChannelFactory
    {
        public WebServiceChannelFactory(IEndpointBehavior[] behaviors)
        {
        }
    }
}
