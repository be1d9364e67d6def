/*
 * Declares the authorization server's raw-message contract and a channel factory that takes its
 * client endpoint from a configuration file named by path rather than from the running program's
 * own file. The factory picks the client endpoint whose contract is T's full name, creates the
 * binding type that endpoint names, applies the named binding configuration, and points itself at
 * the endpoint's address.
 */
using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace MinoTia.Security.PolicyDecisionPoint
{
    /// <summary>
    /// The authorization server (PDP): takes an XACMLAuthzDecisionQuery, answers an XACMLAuthzDecisionStatement.
    /// </summary>
    [ServiceContract(Namespace = "urn:minotia:security:authorization")]
    public interface IAuthorizationService
    {
        /// <summary>
        /// Action and ReplyAction "*" with a Message in and out let this one operation carry any
        /// SOAP body, so the caller builds the SAML query itself and reads the reply itself.
        /// </summary>
        [OperationContract(Action = "*", ReplyAction = "*")]
        Message CheckAccess(Message request);
    }

    /// <summary>
    /// A channel factory whose address and binding come from the client endpoint for T in the given configuration file.
    /// </summary>
    public class CustomClientChannel<T> : ChannelFactory<T>
    {
        public CustomClientChannel(string configFilePath)
            : base(typeof(T))
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            var serviceModel = ServiceModelSectionGroup.GetSectionGroup(
                System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None));
            // First throws InvalidOperationException when no client endpoint in the file names
            // this contract.
            ChannelEndpointElement endpoint = serviceModel.Client.Endpoints.Cast<ChannelEndpointElement>()
                .First(element => element.Contract == typeof(T).FullName);
            BindingCollectionElement bindings = serviceModel.Bindings[endpoint.Binding];
            var binding = (Binding)Activator.CreateInstance(bindings.BindingType);
            foreach (IBindingConfigurationElement configured in bindings.ConfiguredBindings)
            {
                // When no configured binding carries the endpoint's BindingConfiguration name, the
                // binding keeps its type's defaults.
                if (configured.Name == endpoint.BindingConfiguration)
                {
                    configured.ApplyConfiguration(binding);
                }
            }
            InitializeEndpoint(binding, new EndpointAddress(endpoint.Address));
        }
    }
}
