using System.Runtime.CompilerServices;

// Shared's internal helpers (Helpers, _DemandSupplyLink, ...) are called by the other Vmfg assemblies.
[assembly: InternalsVisibleTo("VmfgFinancials")]
[assembly: InternalsVisibleTo("VmfgInventory")]
[assembly: InternalsVisibleTo("VmfgPurchasing")]
[assembly: InternalsVisibleTo("Tests")]
