using System.Runtime.CompilerServices;

// Inventory's internal _Trace and _PieceTracking are used by Purchasing's receipt and return transactions.
[assembly: InternalsVisibleTo("VmfgPurchasing")]
[assembly: InternalsVisibleTo("Tests")]
