/*
 * Declares the single VMFG.PART_ALIAS_TYPE table, keyed on ID, that PartAliasTypes works on.
 */
#region Using

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

using Bridevel.Vmfg;
#endregion
namespace Bridevel.Vmfg.Inventory
{
  public class PartAliasTypesDataDocument: DataDocument
  {
    #region Constructors
    public PartAliasTypesDataDocument(): base()
    {
      DeclareTable("VMFG", "PART_ALIAS_TYPE", "ID");
    }
    #endregion
  }
}
