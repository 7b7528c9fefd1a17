/*
 * Serviced counterpart of GetSecurityRoleDetail: through DataObjectType it points the base
 * ServicedService at the same GetSecurityRoleDetailDataService type.
 */
using System;
using Bridevel.DataLogic;

namespace AlviRio
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class GetSecurityRoleDetailServicedComponent : ServicedService
    {
        public override System.Type DataObjectType
        {
            get { return typeof(AlviRio.GetSecurityRoleDetailDataService); }
        }

        public GetSecurityRoleDetailServicedComponent() : base()
        {
        }

    }
}
