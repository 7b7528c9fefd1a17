/*
 * Keeps command permissions, keyed by role name, instance name and command ID, in the
 * COMMAND_PERMISSION table of the BRIDEVEL dataspace. CommandPermission forwards browse, load and
 * save calls to the base class and creates new rows. The Load overloads supply none, one or two of
 * the leading key values. The serviced component and data document only name the data type and
 * declare the table.
 */
using System;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel;

namespace AlviRio
{
  [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
  public class CommandPermission : BusinessDocument
  {
    public CommandPermission() {
    }

    public CommandPermission(string databaseInstanceName) : base(databaseInstanceName) {
    }

    public override Type DataObjectType {
      get { return typeof(CommandPermissionDataDocument); }
    }

    public override Type ServicedComponentType {
      get { return typeof(CommandPermissionServicedComponent); }
    }

    // *** Query methods ***

    public virtual void Browse(string columnNames, string searchCondition, string sortColumns) {
      // Passes 0 for both the start record and the maximum record count.
      InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }

    public virtual void Load(string roleName) {
      InvokeLoad(roleName);
    }

    public virtual void Load(string roleName, string instanceName) {
      InvokeLoad(roleName, instanceName);
    }

    public virtual void Load() {
      InvokeLoad();
    }

    // *** Execution methods ***

    public virtual void Save() {
      InvokeSave();
    }

    // *** Factory methods ***

    public virtual Bridevel.Data.DataRow NewCommandPermissionRow(string roleName, string instanceName, string commandID) {
      Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)Tables["COMMAND_PERMISSION"].NewRow();
      dataRow["ROLE_NAME"] = roleName;
      dataRow["INSTANCE_NAME"] = instanceName;
      dataRow["COMMAND_ID"] = commandID;
      Tables["COMMAND_PERMISSION"].Rows.Add(dataRow);
      return dataRow;
    }

  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public class CommandPermissionServicedComponent : ServicedDocument
  {
    public override Type DataObjectType {
      get { return typeof(CommandPermissionDataDocument); }
    }

    public CommandPermissionServicedComponent() {
    }

  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public class CommandPermissionDataDocument : DataDocument
  {
    public CommandPermissionDataDocument() {
      // Declares only the table and its three key columns, in the same order as the Load overloads
      // supply them, and adds no extra columns.
      DeclareTable("BRIDEVEL", "COMMAND_PERMISSION", "ROLE_NAME", "INSTANCE_NAME", "COMMAND_ID");
    }

  }
}
