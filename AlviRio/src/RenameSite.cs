/*
 * Client-side entry point for renaming a site ID. Its type properties tie it to
 * RenameSiteDataTransaction and RenameSiteServicedComponent. A caller adds input rows with
 * NewInputRow and then calls Save.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using System.ComponentModel;


namespace AlviRio
{
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RenameSite : Bridevel.BusinessLogic.BusinessTransaction
    {
        public RenameSite()
        {
        }

        public RenameSite(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        public override System.Type DataObjectType
        {
            get { return typeof(RenameSiteDataTransaction); }
        }

        public override System.Type ServicedComponentType
        {
            get { return typeof(RenameSiteServicedComponent); }
        }

        public virtual void Prepare()
        {
            base.InvokePrepare();
        }

        public virtual void Save()
        {
            base.InvokeSave();
        }

        /// <summary>
        /// The data side takes the instance name and type from the first RENAME_SITE row only, so
        /// every row in one save should name the same instance.
        /// </summary>
        public virtual DataRow NewInputRow(
            string oldSiteID, string newSiteID, string dbInstanceName, string dbInstanceType)
        {
            DataRow result = (DataRow)this.Tables["RENAME_SITE"].NewRow();
            result["OLD_SITE_ID"] = oldSiteID;
            result["NEW_SITE_ID"] = newSiteID;
            result["DATABASE_INSTANCE_NAME"] = dbInstanceName;
            result["DATABASE_INSTANCE_TYPE"] = dbInstanceType;
            this.Tables["RENAME_SITE"].Rows.Add(result);

            return result;
        }

    }
}
