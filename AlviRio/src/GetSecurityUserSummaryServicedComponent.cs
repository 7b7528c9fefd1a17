/*
 * Serviced service that only names GetSecurityUserSummaryDataService as its data object, the same
 * type GetSecurityUserSummary reports.
 */
namespace AlviRio
{
    using Bridevel.DataLogic;
    using System;
    using System.ComponentModel;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetSecurityUserSummaryServicedComponent : ServicedService
    {
        public override Type DataObjectType
        {
            get
            {
                return typeof(GetSecurityUserSummaryDataService);
            }
        }
    }
}
