/*
 * Business transaction over the _PART_LOCATION input table from _PartLocationDataTransaction.
 * Callers add rows with NewInputRow, Prepare and Save forward to the base Invoke calls, and
 * _PartLocationServicedComponent is named as its serviced counterpart.
 */
#region Using

using System;

using Bridevel.Data;
using Bridevel.BusinessLogic;

#endregion
namespace Bridevel.Vmfg.Inventory
{
  [Serializable]
  internal class _PartLocation: BusinessTransaction
  {
    #region Constructors

    public _PartLocation(): base()
    {
    }

    public _PartLocation(string databaseInstanceName): base(databaseInstanceName)
    {
    }

    #endregion

    public override Type DataObjectType
    {
      get
      {
        return typeof(_PartLocationDataTransaction);
      }
    }

    public override Type ServicedComponentType
    {
      get
      {
        return typeof(_PartLocationServicedComponent);
      }
    }
    
    public virtual void Prepare()
    {
      InvokePrepare();
    }

    public virtual void Save()
    {
      InvokeSave();
    }

    public virtual DataRow NewInputRow(int entryNo)
    {
      // The row is added to the table before ENTRY_NO is set, then returned so the caller can fill
      // the other input columns.
      DataRow dataRow = (DataRow)Tables["_PART_LOCATION"].NewRow();
      Tables["_PART_LOCATION"].Rows.Add(dataRow);
      dataRow["ENTRY_NO"] = entryNo;
      return dataRow;
    }
  }
}
