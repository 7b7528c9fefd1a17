/*
 * Gives client code access to EMPLOYEE records keyed by ID, along with their EMPLOYEE_SITE and
 * EMPLOYEE_BINARY child rows. Employee hands browse, load, find, existence and save calls to base
 * Invoke methods. It names EmployeesDataDocument and EmployeesServicedComponent as its data and
 * component types. The row helpers add new rows to the held tables. The site helper also edits the
 * first EMPLOYEE row, so an employee row must already be present before it is called.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// This class is used by client applications to perform operations 
    /// involving EMPLOYEE.
    /// </summary>
    [Serializable]
    public class Employee : Bridevel.BusinessLogic.BusinessDocument
    {
        /// <summary>
        /// Constructs a new document
        /// </summary>
        public Employee()
            : base()
        {
        }
        /// <summary>
        /// Binds the document to the named database instance.
        /// </summary>
        public Employee(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        #region Method Implementation

        /// <summary>
        /// Data document type for this busines document
        /// </summary>
        public override Type DataObjectType
        {
            get { return typeof(EmployeesDataDocument); }
        }

        /// <summary>
        /// Serviced component type for the data document
        /// </summary>
        public override Type ServicedComponentType
        {
            get { return typeof(EmployeesServicedComponent); }
        }
        #region Browse / Load / Find / Exist / Save
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // Passes zero for both startRecord and maxRecords, unlike the paging overload.
            return base.InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            return base.InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }
        public virtual void Load()
        {
            base.InvokeLoad();
        }
        public virtual void Load(string id)
        {
            base.InvokeLoad(id);
        }
        public virtual void Load(Stream stream, string id)
        {
            base.InvokeLoad(stream, id);
        }
        public virtual void LoadByIdentity(string recordIdentity)
        {
            base.InvokeLoadByIdentity(recordIdentity);
        }
        public virtual void Find(string id)
        {
            base.InvokeFind(id);
        }
        public virtual bool Exists(string id)
        {
            return base.InvokeExists(id);
        }
        public virtual void Save()
        {
            base.InvokeSave();
        }
        #endregion
        #region New row methods
        /// <summary>
        /// Adds an EMPLOYEE row holding only its ID key. Call this or load an employee before
        /// NewEmployeeSiteRow, which reads Rows[0] of this table.
        /// </summary>
        public DataRow NewEmployeeRow(string id)
        {
            DataRow row = (DataRow)this.Tables["EMPLOYEE"].NewRow();
            row["ID"] = id;
            this.Tables["EMPLOYEE"].Rows.Add(row);

            return row;
        }

        /// <summary>
        /// Adds one EMPLOYEE_SITE row per call, so a second site for the same employee gets another
        /// row with the same EMPLOYEE_ID. The _SITE_ID clearing below reaches Rows[0] only, so with
        /// several employees loaded the others keep their value.
        /// </summary>
        public DataRow NewEmployeeSiteRow(string employeeID, string siteID)
        {
            DataRow row = (DataRow)this.Tables["EMPLOYEE_SITE"].NewRow();
            row["EMPLOYEE_ID"] = employeeID;
            row["SITE_ID"] = siteID;
            this.Tables["EMPLOYEE_SITE"].Rows.Add(row);

            // clear reference to employee on _SITE_ID prior to save or vm500 will not
            // resolve this table
            ((DataRow)(this.Tables["EMPLOYEE"].Rows[0]))["_SITE_ID"] = DBNull.Value;

            return row;
        }

        /// <summary>
        /// Adds an EMPLOYEE_BINARY row holding the given bytes in BITS with TYPE B. Unlike the site
        /// helper, it leaves the EMPLOYEE row untouched.
        /// </summary>
        public DataRow NewEmployeeBinaryRow(string employeeID, byte[] imageBinary)
        {
            DataRow row = (DataRow)this.Tables["EMPLOYEE_BINARY"].NewRow();
            row["EMPLOYEE_ID"] = employeeID;
            row["TYPE"] = "B";
            row["BITS"] = imageBinary;
            this.Tables["EMPLOYEE_BINARY"].Rows.Add(row);

            return row;
        }
        #endregion

        #endregion
    } // class
    
    public class EmployeesServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            // Returns the same data document type as Employee.DataObjectType.
            get { return typeof(EmployeesDataDocument); }
        }

        public EmployeesServicedComponent()
            : base()
        {
        }
    }
    
}
