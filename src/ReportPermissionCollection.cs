/*
 * A list of ReportPermission entries whose GetActions supplies the permission names, in list
 * order, that are sent as actions to the authorization service.
 */
using System;
using System.Collections.Generic;

using MinoTia.Security.PolicyDecisionPoint;

namespace MinoTia.RS.ServiceImplementation
{
    class ReportPermissionCollection : List<ReportPermission>
    {
        public  List<string> GetActions()
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                // An empty collection returns null rather than an empty list. CreateRequestMesage
                // then throws while iterating it, and CheckPermission catches that.
                if (this == null || this.Count == 0)
                {
                    return null;
                }

                List<string> actions = new List<string>();

                // Names are copied in list order, so each later result index lines up with the
                // same report.
                foreach (var item in this)
                {
                    actions.Add(item.ReportPermissionName);
                }

                return actions;
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }
    }
}
