#define DATASPACE_61000
using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;


namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// Business-side entry point for looking up a user's permission on a program component. Callers
 /// fill USER_PGM_AUTHORITY input rows, call Prepare, then Execute, and read
 /// USER_PGM_AUTHORITY_RESULT.
 /// </summary>
 [System.Serializable]
 public class /*Business*/GetUserProgramAuthority : BusinessService 
 {
   #region Members



   #endregion

   #region Constructors

   public GetUserProgramAuthority() {}
   public GetUserProgramAuthority(string databaseInstanceName)
    : base(databaseInstanceName) {}
   #endregion

   #region Public Overridable Methods


   #region static; virtual

   // returns a Type; if a derived classed defines this, it would return the
   // type of a child class
   public override System.Type DataObjectType 
   { get { return typeof(/*Data*/GetUserProgramAuthorityDataService); } }

   #endregion

   public override System.Type ServicedComponentType 
    { get { return typeof(/*Serviced*/GetUserProgramAuthorityServicedComponent); } }

   /// <summary>
   /// Must run before NewInputRow, since the USER_PGM_AUTHORITY table has to exist in Tables first.
   /// </summary>
   public virtual void Prepare()
   {
    // prepare the dictionary
    base.InvokePrepare();
   }

   public virtual void Execute()
   {
    // invoke the active data object execute method
    // passing going through all the methods that might
    // be overriden in the serviced component
    // and in the underlying data service
    base.InvokeExecute();
   }
   
   #endregion
   #region New Row Methods

   #region TABLE: USER_PGM_AUTHORITY

   /// <summary>
   /// entryNo is the key of the input table, so each input row needs its own number; results are
   /// tagged with the same number.
   /// </summary>
   public virtual DataRow NewInputRow(int entryNo)
   {
    // create a new row
    DataRow dataRow = (Bridevel.Data.DataRow)((System.Data.DataRow)this.Tables["USER_PGM_AUTHORITY"].NewRow());

    // make sure the row belongs to the list at this point
    dataRow["ENTRY_NO"] = entryNo;

    // The row is added straight away so Execute sees it; a row only built by NewRow would not be
    // executed.
    this.Tables["USER_PGM_AUTHORITY"].Rows.Add(dataRow);
    // you cannot add the row to the document's datatable
    // because there is no dataset; therefore it will be lost
    // altogether.
    return dataRow;
   }
   #endregion
   #endregion
 }
}
