/*
 * Defines a serviced-component wrapper whose DataObjectType names
 * GetManufacturingJournalInfoDataService, the same data service type that the
 * GetManufacturingJournalInfo business class reports.
 */
namespace Bridevel.Vmfg.Shared
{
    using Bridevel.DataLogic;

    public class GetManufacturingJournalInfoServicedComponent : ServicedService
    {
        public override System.Type DataObjectType
        {
            get { return typeof(Bridevel.Vmfg.Shared.GetManufacturingJournalInfoDataService); }
        }

        public GetManufacturingJournalInfoServicedComponent() : base() { }
    }
}
