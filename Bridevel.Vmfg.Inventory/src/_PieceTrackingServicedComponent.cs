/*
 * Serviced component for piece tracking that reports _PieceTrackingDataTransaction as the type of
 * its data object.
 */
namespace Bridevel.Vmfg.Inventory
{
    using System;
    using Bridevel.DataLogic;

    internal class _PieceTrackingServicedComponent : ServicedTransaction
    {
        public override Type DataObjectType
        {
            get
            {
                return typeof(_PieceTrackingDataTransaction);
            }
        }
    }
}
