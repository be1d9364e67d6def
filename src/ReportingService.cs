/*
 * Implements the reporting service contract. It reads the report server address and the account to
 * use from service settings. It returns a folder tree holding only the reports the caller may see.
 * It also encodes the caller's domain, super-user flag and PK claims into a hex context string.
 * GetReports lists the catalog below a folder through ReportingServiceProxy, asks
 * PDPWrapper.CheckPermission for a decision per report, and passes each permitted path to the
 * recursive InsertTreeNode, which creates the missing folder nodes on the way. GetContextInfo
 * reads claims of the current WCF call through GetContextClaimSet and GetContextString and formats
 * them with SetContextInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.IdentityModel.Claims;
using MinoTia.RS.DataContracts;
using MinoTia.RS.ServiceContracts;

using MinoTia.RS.FaultContracts;

using System.Security.Principal;
using System.Diagnostics;
using Minotia.Configuration;

namespace MinoTia.RS.ServiceImplementation
{
    public class ReportingService : IReportingService
    {
        /// <summary>
        /// These claim type URIs are the keys used to find claims in the caller's security context;
        /// GetContextInfo reads one value per type.
        /// </summary>
        private static string CurrentDomainClaimType = "urn:minotia:security:authorization/CurrentDomain";
        private static string SuperUserClaimType     = "urn:minotia:security:authorization/SuperUser";
        private static string PKsClaimType           = "urn:minotia:security:authorization/PKs";

        /// <summary>
        /// Replaced on every GetReports call; it holds the report server proxy set up with that
        /// call's credentials.
        /// </summary>
        private ReportingServiceProxy _serviceProxy;

        #region IReportingService Members

        /// <summary>
        /// Gets the reporting server URL.
        /// </summary>
        /// <exception cref="System.ServiceModel.FaultException{MinoTia.RS.FaultContracts.InvalidReportingServerURLException}"></exception>
        public Uri GetReportingServerURL()
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                // GetReports passes this setting whole to the proxy, while this method returns its
                // parent; for example, a/b/c.asmx becomes a/b.
                String strUri = ConfigurationManager.ServiceAppSettings["ReportingServicesURL"];

                // cut off last element and slash
                strUri = strUri.Substring(0, strUri.LastIndexOf("/"));

                Uri serverUri = new Uri(strUri);

                return serverUri;
            }
            catch
            {
                // Every failure, such as a missing setting, a value without a slash, or a string
                // that Uri rejects, is reported as the same InvalidReportingServerURLException
                // fault.
                throw new FaultException<InvalidReportingServerURLException>(new InvalidReportingServerURLException());
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Gets the reporting server credentials.
        /// </summary>
        /// <exception cref="System.ServiceModel.FaultException{MinoTia.RS.FaultContracts.InvalidUDPException}"></exception>
        public UPD GetReportingServerCredentials()
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                UPD credentials = new UPD();

                // "domeniu\administrator | 123456"
                String strUPD = ConfigurationManager.ServiceAppSettings["user_pass_dom"];

                // A missing or empty setting is a fault, which GetReports catches before falling
                // back to default network credentials.
                if (String.IsNullOrEmpty(strUPD))
                {
                    throw new FaultException<InvalidUDPException>(new InvalidUDPException());
                }

                // "domeniu\administrator","1234565", "domeniu"
                string[] elements = strUPD.Split('|');

                // Exactly two or three fields are accepted: user|password or user|password|domain.
                if (elements.Length != 2 && elements.Length != 3)
                {
                    throw new FaultException<InvalidUDPException>(new InvalidUDPException());                    
                }


                // With three fields the user is taken as written and the third field is the
                // domain, even if the user also contains a backslash.
                if (elements.Length == 3)
                {
                    credentials.User = elements[0];
                    credentials.Password = elements[1];
                    credentials.Domain = elements[2];
                    credentials.HasDomain = true;
                }
                else
                {
                    credentials.Password = elements[1];

                    // With two fields a domain may be embedded in the user, so dom\adm gives
                    // Domain dom and User adm. Any other number of backslash parts, including
                    // none, keeps the whole field as the user with no domain.
                    string[] user = elements[0].Split('\\');
                    if (user.Length == 2)
                    {
                        credentials.User     = user[1];
                        credentials.Domain   = user[0];
                        credentials.HasDomain = true;
                    }
                    else
                    {
                        credentials.User     = elements[0];
                        credentials.Domain   = null;
                        credentials.HasDomain = false;
                    }
                }

                return credentials;
            }
            catch
            {
                // This bare catch also catches the faults thrown above and throws a new one of the
                // same type, so every failure reaches the caller as one InvalidUDPException fault.
                throw new FaultException<InvalidUDPException>(new InvalidUDPException());
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Inserts the tree node.
        /// </summary>
        /// <param name="relRoot">The rel root.</param>
        /// <param name="fullPath">The full path.</param>
        private void InsertTreeNode(ReportsTree.Node relRoot, string fullPath)
        {
            // Adds the chain of nodes leading to fullPath below relRoot, one path segment per
            // recursive call, reusing a child with a matching Name or creating it. The last
            // segment, the report itself, also becomes a node. Trace for relRoot /r and fullPath
            // /r/f/rep: the first call finds or adds f with path /r/f, the second adds rep with
            // path /r/f/rep, and the third finds nothing left and returns.
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                // calculate the rest of the path:
                // ex: fullpath = /aa/bb/cc/dd, relpath = /aa/bb
                //     rest of path = /cc/dd
                string restOfPath;
                try
                {
                    // Only the length of relRoot.Path is used to cut fullPath; its characters are
                    // not compared. A fullPath shorter than that makes Substring throw, and the
                    // catch below turns that into a silent skip.
                    restOfPath = fullPath.Substring(relRoot.Path.Length);
                    if (String.IsNullOrEmpty(restOfPath)) return; // if nothing left return

                    // format at the moment /cc/dd
                    // remove the leading slash => cc/dd
                    // split over /

                    string firstElement = restOfPath.Substring(1).Split('/')[0];

                    // create the new path for the folder => /aa/bb/cc
                    string newPath = relRoot.Path + "/" + firstElement;

                    // search folder with name = cc in current root
                    ReportsTree.Node folder = null;
                    // The child list is created the first time a node gets a child.
                    if (relRoot.Lnk == null)
                    {
                        relRoot.Lnk = new List<ReportsTree.Node>();
                    }
                    // Find returns the first child with the same Name; string equality here is
                    // exact and case-sensitive.
                    if ((folder = relRoot.Lnk.Find(delegate(ReportsTree.Node node) { return node.Name == firstElement; })) == null) // folder doesn't exist, create a new one
                    {
                        ReportsTree.Node newNode = new ReportsTree.Node(firstElement, newPath); // folder with Name = "aa" and path = "/aa"
                        relRoot.Lnk.Add(newNode);

                        // Recursion continues from the child with the same fullPath, so each level
                        // strips one more segment.
                        InsertTreeNode(newNode, fullPath);
                    }
                    else
                    {
                        InsertTreeNode(folder, fullPath);
                    }
                }
                catch // an error is throw if the relroot path is not found and a lenght exception is thrown
                {
                    // this means that it should not be added
                    return;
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

        /// <summary>
        /// Gets the reports.
        /// </summary>
        /// <param name="relativeFolder">The relative folder.</param>
        public ReportsTree GetReports(string relativeFolder)
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                #region Error checking

                // The folder must be non-empty, start with a slash and not end with one; for
                // example, /Sales passes while Sales and /Sales/ fail. This becomes Root.Path, and
                // InsertTreeNode expects the rest of each path to begin with a slash.
                if (String.IsNullOrEmpty(relativeFolder) == true || relativeFolder[0] != '/' || relativeFolder[relativeFolder.Length-1] == '/')
                {
                    throw new FaultException<RelativeFolderFormatException>(new RelativeFolderFormatException());
                }

                #endregion

                #region Initialize variables

                ReportsTree reports = new ReportsTree();

                CatalogItem[] items = null;

                #endregion

                #region Get Authorizations

                // A new proxy is created for each request, pointed at the full
                // ReportingServicesURL setting.
                _serviceProxy = new ReportingServiceProxy(ConfigurationManager.ServiceAppSettings["ReportingServicesURL"]);

                // set credentials
                try
                {
                    // credentials are valid, proxy uses them
                    UPD credentials = GetReportingServerCredentials();

                    _serviceProxy.Credentials = (credentials.HasDomain) ?
                                                new System.Net.NetworkCredential(credentials.User, credentials.Password, credentials.Domain) :
                                                new System.Net.NetworkCredential(credentials.User, credentials.Password);
                }
                catch (FaultException<InvalidUDPException>)
                {
                    // When configured credentials are missing or malformed, the default network
                    // credentials of the current security context are used.
                    _serviceProxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                }
                // get the structure
                try
                {
                    // Any listing failure is logged and reaches the caller as a
                    // ReportingServerNotAvailableException fault carrying the original message.
                    items = _serviceProxy.ListChildren(relativeFolder, true);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e);
                    throw new FaultException<ReportingServerNotAvailableException>(new ReportingServerNotAvailableException(e.Message));
                }
               
                // name of the first folder;
                try
                {
                    // The root node's display name comes from settings, with a fixed name used
                    // when reading the setting throws.
                    reports.Root.Name = ConfigurationManager.ServiceAppSettings["RootFolderName"];
                }
                catch
                {
                    reports.Root.Name = "Reporting Service";
                }
                // The root path is the requested folder, so the catalog paths of the listed items
                // are cut relative to it.
                reports.Root.Path = relativeFolder;
                #endregion Get Authorizations

                #region Check access

                ReportPermissionCollection interogation = new ReportPermissionCollection();

                foreach (CatalogItem item in items)
                {
                    // Only report items are checked. Folders and other items are left out, and
                    // folders appear later only as ancestors of a permitted report.
                    if (item.Type == ItemTypeEnum.Report)
                    {
                        // The action sent for each report is its name prefixed with "Rep, ", and
                        // the path is kept for building the tree.
                        interogation.Add(new ReportPermission() { ReportPermissionName = "Rep, " + item.Name, Path = item.Path });
                    }
                }

                // Fills in Permission on each entry. An unreachable authorization endpoint raises
                // a fault here. Any other failure leaves every entry denied, which produces a tree
                // with only the root.
                PDPWrapper.CheckPermission(interogation);

                #endregion

                #region Build the structure

                foreach (ReportPermission i in interogation)
                {
                    if (i.Permission)
                    {
                        // Each permitted report adds its folder chain and leaf node, and folders
                        // already in the tree are reused by name.
                        InsertTreeNode(reports.Root, i.Path);
                    }
                }

                #endregion // Build the structure

                return reports;
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }


        public string GetContextInfo()
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                // Each value is the comma-joined resources of all claims of that type in the first
                // claim set holding one, or null when no such set exists.
                string domain = GetContextString(GetContextClaimSet(CurrentDomainClaimType), CurrentDomainClaimType);
                // The caller counts as super user when the joined SuperUser value is non-empty;
                // the value itself is not interpreted.
                bool isSuperUser = String.IsNullOrEmpty(GetContextString(GetContextClaimSet(SuperUserClaimType), SuperUserClaimType)) ? false : true;
                string pks = GetContextString(GetContextClaimSet(PKsClaimType), PKsClaimType);

                // Nulls are replaced with empty strings because SetContextInfo calls methods on
                // both strings.
                if (pks == null)
                {
                    pks = String.Empty;
                }

                if (domain == null)
                {
                    domain = String.Empty;
                }

                return SetContextInfo(pks, domain, isSuperUser);
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Sets the context info.
        /// </summary>
        /// <param name="pks">The pks.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="isSuperUser">if set to <c>true</c> [is super user].</param>
        private string SetContextInfo(string pks, string domain, bool isSuperUser)
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                // The result is 0x, then 0001 or 0000 for the super-user flag, then the domain as
                // 26 ASCII bytes in two-digit hex, then each PK as four hex digits. Example: a
                // caller who is not a super user, with domain AB and pks 10,255, gets 0x0000 then
                // 4142, then 20 repeated 24 times, then 000A and 00FF, all run together.
                string contextInfoString = "0x";

                contextInfoString += (isSuperUser) ? "0001" : "0000";

                // PadRight only lengthens, so a domain longer than 26 characters is encoded whole
                // and shifts the PK section. Encoding.ASCII writes each non-ASCII character as a
                // question mark.
                string paddedDomain = domain.PadRight(26);

                Encoding ascii = Encoding.ASCII;

                byte[] asciiBytes = ascii.GetBytes(paddedDomain);

                for (int i = 0; i < asciiBytes.Length; i++)
                {
                    contextInfoString += asciiBytes[i].ToString("X2");
                }

                // parse the PKs
                string[] pksArray = pks.Split(',');

                // At most the first 50 comma-separated entries are read, and blank entries are
                // skipped but still count toward the 50.
                for (int i = 0; i < Math.Min(pksArray.Length, 50); i++)
                {
                    if (pksArray[i].Trim() == String.Empty)
                    {
                        continue;
                    }

                    // Int32.Parse throws on a non-numeric entry, and that exception is not caught
                    // in this method. Values up to 65535 fill exactly four digits, and larger
                    // values produce more.
                    contextInfoString += Int32.Parse(pksArray[i]).ToString("X2").PadLeft(4, '0');
                }

                return contextInfoString;
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }


        /// <summary>
        /// Gets the context claim set.
        /// </summary>
        /// <param name="claimType">Type of the claim.</param>
        private ClaimSet GetContextClaimSet(string claimType)
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                // Returns null outside a WCF operation or without a security context, and
                // GetContextString treats null as no value.
                if (OperationContext.Current == null || OperationContext.Current.ServiceSecurityContext == null)
                {
                    return null;
                }

                foreach (ClaimSet claimSet in OperationContext.Current.ServiceSecurityContext.AuthorizationContext.ClaimSets)
                {
                    foreach (Claim claim in claimSet)
                    {
                        // The whole first claim set holding at least one claim of the type is
                        // returned, and later sets with the same type are never examined.
                        if (claim.ClaimType == claimType)
                        {
                            return claimSet;
                        }
                    }
                }

                return null;
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Gets the context string.
        /// </summary>
        /// <param name="claimSet">The claim set.</param>
        /// <param name="claimType">Type of the claim.</param>
        private string GetContextString(ClaimSet claimSet, string claimType)
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                if (claimSet == null)
                {
                    return null;
                }

                StringBuilder strBuilder = new StringBuilder();

                // Resources of matching claims are joined with commas in set order; for example,
                // claims 3 and 7 give 3,7. A set without any match yields an empty string, not
                // null.
                foreach (Claim claim in claimSet)
                {
                    if (claim.ClaimType == claimType)
                    {
                        strBuilder.Append(claim.Resource);
                        strBuilder.Append(",");
                    }
                }

                if (strBuilder.Length > 0)
                {
                    // Removes the trailing comma left by the loop.
                    strBuilder.Remove(strBuilder.Length - 1, 1);
                }

                return strBuilder.ToString();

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
    }
}
