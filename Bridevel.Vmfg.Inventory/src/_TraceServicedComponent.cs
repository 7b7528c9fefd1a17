/*
 * Serviced component for trace transactions that reports _TraceDataTransaction as the type of its
 * data object.
 */
namespace Bridevel.Vmfg.Inventory
{
    using System;
    using Bridevel.DataLogic;

    internal class _TraceServicedComponent : ServicedTransaction
    {
        public override Type DataObjectType
        {
            get
            {
                return typeof(_TraceDataTransaction);
            }
        }
    }
}
