/*
 * Asks a remote authorization service, through XACML 2.0 decision queries, which reports the
 * calling user may open, and writes each answer back into a ReportPermissionCollection.
 * CheckPermission drives the flow. Init makes sure the shared static client exists and is not
 * faulted. CreateRequestMesage turns the caller's security claims and the report action names into
 * a SOAP message whose version comes from that client's binding. The results in the reply are then
 * mapped by position onto the collection. The client lives in one static field shared by all calls
 * and threads, so Init has to run before CreateRequestMesage, which reads that client's endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ServiceModel.Channels;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Security.Principal;
using System.Diagnostics;

using Lagash.Xacml.Core.Context;

using MinoTia.RS.DataContracts;
using MinoTia.RS.ServiceContracts;

using MinoTia.RS.FaultContracts;

using MinoTia.Security.PolicyDecisionPoint;
using MinoTia.Security.Xacml.Saml;
using MinoTia.Security.Xacml;
using System.ServiceModel.Description;
using Minotia.Configuration;


namespace MinoTia.RS.ServiceImplementation
{
    /// <summary>
    /// Every member is static, so the one authorization client and its lock are shared by all
    /// service instances and requests.
    /// </summary>
    class PDPWrapper
    {
        #region private fields

        /// <summary>
        /// The single authorization client
        /// </summary>
        private static CustomClientChannel<IAuthorizationService> _clientAutorizare;

        /// <summary>
        /// Guards the check and the replacement of the authorization client
        /// </summary>
        private static readonly object _initLock = new object();

        #endregion

        #region Private Methods



        #region Authorization Methods

        #region GetUserId

        /// <summary>
        /// Gets the user id.
        /// </summary>
        private static string GetUserId()
        {
            // The same start value is passed to Exit in the finally block, so entry and exit
            // tracing get a matching pair of timestamps whether the method returns or throws.
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                // Stays empty when no matching claim is found, so the caller receives an empty
                // string rather than null.
                string userId = String.Empty;
                bool found = false;

                // Reads the claims of the current WCF call, so OperationContext.Current must be
                // set, which holds only while a service operation is running.
                AuthorizationContext ac = OperationContext.Current.ServiceSecurityContext.AuthorizationContext;

                foreach (ClaimSet claimSet in ac.ClaimSets)
                {
                    foreach (Claim claim in claimSet)
                    {
                        // This is a substring test on the claim type, so any claim type containing
                        // this segment qualifies, and the first match in claim-set order wins.
                        if (claim.ClaimType.Contains("WindowsDomainQualifiedName/UserName"))
                        {
                            userId = claim.Resource.ToString();
                            found = true;
                            break;
                        }
                    }

                    // The inner break only leaves the loop over claims; this flag also stops the
                    // outer loop over claim sets.
                    if (found)
                    {
                        break;
                    }
                }

                if (userId.Contains("\\"))
                {
                    userId = userId.Split('\\')[1];
                }

                return userId;
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        #endregion

        #region CreateRequestMesage
        /// <summary>
        /// Creates the request mesage
        /// </summary>
        private static Message CreateRequestMesage(string subject, string resources, List<string> actions)
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }
            
            try
            {
                // The query receives one Request element and is then serialized as the body of the
                // outgoing message.
                XACMLAuthzDecisionQueryType req = new XACMLAuthzDecisionQueryType();

                AuthorizationContext ac = OperationContext.Current.ServiceSecurityContext.AuthorizationContext;

                SubjectCollection subjects = new SubjectCollection();
                foreach (ClaimSet claimSet in ac.ClaimSets)
                {
                    for (int i = 0; i < claimSet.Count; i++)
                    {
                        Claim c = claimSet[i];
                        // One XACML subject is added for each claim of the PKs type across all
                        // claim sets, and its subject-id is that claim's resource. With no such
                        // claims the request carries no subjects.
                        if (c.ClaimType == "urn:minotia:security:authorization/PKs")
                        {
                            AttributeCollection userAttribut = new AttributeCollection();
                            userAttribut.Add(new AttributeElement("urn:oasis:names:tc:xacml:1.0:subject:subject-id",
                                                                  "http://www.w3.org/2001/XMLSchema#string",
                                                                  null, null,
                                                                  c.Resource.ToString(),
                                                                  Lagash.Xacml.Core.XacmlVersion.Version20));


                            subjects.Add(new SubjectElement(null, userAttribut, Lagash.Xacml.Core.XacmlVersion.Version20));
                        }
                    }
                }

                #region Resources
                AttributeCollection resourceAttributes = new AttributeCollection();
                // A single resource whose resource-id is the resources string passed in.
                resourceAttributes.Add(new AttributeElement("urn:oasis:names:tc:xacml:1.0:resource:resource-id",
                                                            "http://www.w3.org/2001/XMLSchema#string",
                                                            null, null,
                                                            resources,
                                                            Lagash.Xacml.Core.XacmlVersion.Version20));


                ResourceCollection resourceCollection = new ResourceCollection();
                resourceCollection.Add(new ResourceElement(null, ResourceScope.Immediate, resourceAttributes, Lagash.Xacml.Core.XacmlVersion.Version20));
                #endregion //Resources

                #region Actions
                AttributeCollection actionAttributes = new AttributeCollection();

                // All action names go into one Action element as repeated action-id attributes, in
                // list order. CheckPermission matches results to reports by that same order. A
                // null list throws here.
                foreach (string action in actions)
                {
                    actionAttributes.Add(new AttributeElement("urn:oasis:names:tc:xacml:1.0:action:action-id",
                                                              "http://www.w3.org/2001/XMLSchema#string",
                                                              null, null,
                                                              action,
                                                              Lagash.Xacml.Core.XacmlVersion.Version20));
                }

                ActionElement action1 = new ActionElement(actionAttributes, Lagash.Xacml.Core.XacmlVersion.Version20);
                #endregion // Actions



                // The request has no environment attributes, so the environment element is left
                // empty.
                EnvironmentElement env = new EnvironmentElement(new AttributeCollection(), Lagash.Xacml.Core.XacmlVersion.Version20);



                RequestElement request = new RequestElement(subjects, resourceCollection, action1, env, Lagash.Xacml.Core.XacmlVersion.Version20);

                req.Request = request;

                #region Construieste un mesaj si il returneaza

                // The SOAP version comes from the authorization client's binding so the message
                // matches what the channel expects. This means _clientAutorizare must already have
                // been set by Init. An empty string is passed as the message action.
                return Message.CreateMessage(_clientAutorizare.Endpoint.Binding.MessageVersion, "", req);
                #endregion

            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }
        #endregion

        #region CheckPermission

        public static void CheckPermission(ReportPermissionCollection reports)
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                // Creates or replaces the shared client when it is missing or faulted, before a
                // channel is opened from it.
                Init();

                // A new channel is opened for each call, and the inner finally closes or aborts it
                // whatever the outcome.
                IAuthorizationService proxy = _clientAutorizare.CreateChannel();

                try
                {
                    // The resource is fixed to HM3Services, and each report's permission name
                    // becomes one action.
                    Message request = CreateRequestMesage(GetUserId(), "HM3Services", reports.GetActions());

                    Message response = proxy.CheckAccess(request);

                    // Parses the reply body as an XACML decision statement.
                    XACMLAuthzDecisionStatementType reply = XACMLAuthzDecisionStatementType.CreateFrom(response.GetReaderAtBodyContents());

                    // Result i decides reports[i]. A decision grants access only when its
                    // uppercased text equals PERMIT; any other decision sets false. If fewer
                    // results come back, the later reports keep their current value. If more come
                    // back, the indexer throws and the general handler below denies every report.
                    for (int i = 0; i < reply.Response.Results.Count; i++)
                    {
                        reports[i].Permission = (reply.Response.Results[i].Decision).ToString().ToUpper().CompareTo("PERMIT") == 0;
                    }

                }
                finally
                {
                    // Calling Close on a faulted channel throws, so a faulted channel is aborted
                    // instead.
                    if (((IClientChannel)proxy).State == CommunicationState.Faulted)
                    {
                        ((IClientChannel)proxy).Abort();
                    }
                    else
                    {
                        ((IClientChannel)proxy).Close();
                    }
                }
            }
            catch (EndpointNotFoundException e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
                // An unreachable endpoint reaches the caller as a PDPNotAvailableException fault
                // rather than as a silent denial.
                throw new FaultException<MinoTia.RS.FaultContracts.PDPNotAvailableException>(new MinoTia.RS.FaultContracts.PDPNotAvailableException());
            }
            catch (Exception e)
            {
                // Any other failure is logged and turned into a full denial: every report is
                // marked not permitted, and no exception reaches the caller.
                System.Diagnostics.Trace.WriteLine("RS.CheckPermission @ " + DateTime.Now.ToLongDateString(), e.ToString());
                foreach (ReportPermission rep in reports)
                {
                    rep.Permission = false;
                }
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        #endregion

        #endregion

        #region Init

        public static void Init()
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                // The check and the replacement happen under one lock, so concurrent requests
                // cannot each build their own client.
                lock (_initLock)
                {
                    // A faulted client cannot be reused, so it is rebuilt; a client in any other
                    // state is kept.
                    if (_clientAutorizare == null || _clientAutorizare.State == CommunicationState.Faulted)
                    {
                        #region Authorization

                        // The client is configured from the current service's configuration file,
                        // whose path is handed to the channel wrapper.
                        string filepath = Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration().FilePath;


                        _clientAutorizare = new CustomClientChannel<IAuthorizationService>(filepath);

                        #endregion
                    }
                }
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        #endregion

        #endregion
    }
}
