// Sign-in stand-in: in the real deployment the caller's claims come with its sign-in token.
// Here they come as SOAP headers in namespace urn:minotia:security:authorization (CurrentDomain,
// SuperUser, PKs: a claim for each of a header's comma-separated values) and are set as the
// incoming message's ServiceSecurityContext.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;

namespace Stubs
{
    public class SignInBehavior : BehaviorExtensionElement, IEndpointBehavior, IDispatchMessageInspector
    {
        public const string Namespace = "urn:minotia:security:authorization";

        public override Type BehaviorType
        {
            get { return typeof(SignInBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new SignInBehavior();
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            var claims = new List<Claim>();
            for (int i = 0; i < request.Headers.Count; i++)
            {
                if (request.Headers[i].Namespace == Namespace)
                {
                    foreach (string value in request.Headers.GetHeader<string>(i).Split(','))
                    {
                        // Every comma-separated value becomes a claim of its own, with the
                        // header's name appended to the namespace as the claim type, so a PKs
                        // header of "12, 7" gives two claims whose resources are "12" and "7".
                        claims.Add(new Claim(Namespace + "/" + request.Headers[i].Name, value.Trim(), Rights.PossessProperty));
                    }
                }
            }
            var context = new ClaimsContext(new DefaultClaimSet(claims));
            request.Properties.Security = new SecurityMessageProperty { ServiceSecurityContext = new ServiceSecurityContext(context) };
            return null;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        private class ClaimsContext : AuthorizationContext
        {
            private readonly ReadOnlyCollection<ClaimSet> _claimSets;
            private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

            public ClaimsContext(ClaimSet claimSet)
            {
                _claimSets = new ReadOnlyCollection<ClaimSet>(new[] { claimSet });
            }

            public override ReadOnlyCollection<ClaimSet> ClaimSets
            {
                get { return _claimSets; }
            }

            public override DateTime ExpirationTime
            {
                get { return DateTime.MaxValue; }
            }

            public override string Id
            {
                get { return "sign-in stand-in"; }
            }

            public override IDictionary<string, object> Properties
            {
                get { return _properties; }
            }
        }
    }
}
