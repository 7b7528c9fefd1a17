/*
 * Gives callers a business document over shift records whose data handling belongs to
 * ShiftsDataDocument, directly and through ShiftsServicedComponent. Its browse, load, find, exists
 * and save methods pass their arguments to the matching base class Invoke calls, with a single id
 * as the key value where one is taken. NewShiftRow and NewShiftDayRow add rows to SHIFT and
 * SHIFT_DAY with only their identifying columns filled.
 */
using System;
using System.EnterpriseServices;
using System.IO;
using System.Security.Principal;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
   [Serializable]
   public class Shift : BusinessDocument
   {
      public Shift()
      {
      }

      public Shift(string databaseInstanceName) : base(databaseInstanceName)
      {
      }

      public override Type DataObjectType
      {
         get{ return typeof(ShiftsDataDocument); }
      }

      public override Type ServicedComponentType
      {
         get{ return typeof(ShiftsServicedComponent); }
      }

      public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
      {
         // Forwards zero for both startRecord and maxRecords.
         return InvokeBrowse (columnNames, searchCondition, sortColumns, 0, 0);
      }

      public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns,
         int startRecord, int maxRecords)
      {
         return InvokeBrowse (columnNames, searchCondition, sortColumns, startRecord, maxRecords);
      }

      public virtual void Load()
      {
         // Passes an empty key array, unlike the overloads that take an id.
         InvokeLoad (new object[] {});
      }

      public virtual void Load(string id)
      {
         InvokeLoad (new object[] {id});
      }

      public virtual void Load(
         Stream stream,
         string id)
      {
         InvokeLoad (
            stream,
            new object[] {id});
      }

      public virtual void LoadByIdentity(string recordIdentity)
      {
         InvokeLoadByIdentity (recordIdentity);
      }

      public virtual void Find(string id)
      {
         InvokeFind (new object[] {id});
      }

      public virtual bool Exists(string id)
      {
         return InvokeExists (new object[] {id});
      }

      public virtual void Save()
      {
         InvokeSave ();
      }

      public DataRow NewShiftRow(string id)
      {
         DataRow dataRow = (DataRow) this.Tables["SHIFT"].NewRow();
         dataRow["ID"] = id;
         this.Tables["SHIFT"].Rows.Add (dataRow);
         return dataRow;
      }

      /// <summary>
      /// SHIFT_ID and SHIFT_CODE are both set before the row is added; other columns are left for
      /// the caller.
      /// </summary>
      public DataRow NewShiftDayRow(string shiftID, string shiftCode)
      {
         DataRow dataRow = (DataRow) this.Tables["SHIFT_DAY"].NewRow();
         dataRow["SHIFT_ID"] = shiftID;
         dataRow["SHIFT_CODE"] = shiftCode;
         this.Tables["SHIFT_DAY"].Rows.Add (dataRow);
         return dataRow;
      }
   }
}
