/*
 * Holds one report's permission action name, its catalog path and the authorization result.
 */
using MinoTia.Security.PolicyDecisionPoint;

namespace MinoTia.RS.ServiceImplementation
{
    class ReportPermission 
    {
        public string ReportPermissionName { get; set; }

        public string Path { get; set; }

        public bool Permission { get; set; }
    }
}
