using System;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using AlviRio;

namespace AlviRio
{
    /// <summary>
    /// Business document for reading and saving a single named setting through BRIDEVEL_SETTING.
    /// </summary>
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class Setting : Bridevel.BusinessLogic.BusinessDocument, AlviRio.ISetting
    {
        public Setting()
        {
        }

        public Setting(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        public override System.Type DataObjectType
        {
            get { return typeof(SettingDataDocument); }
        }

        public override System.Type ServicedComponentType
        {
            get { return typeof(SettingServicedComponent); }
        }

        /// <summary>
        /// The setting name is used as the key to load.
        /// </summary>
        public virtual void Load(string name)
        {
            base.InvokeLoad(name);
        }

        public virtual void Save()
        {
            base.InvokeSave();
        }

        /// <summary>
        /// Adds a name/value row to BRIDEVEL_SETTING. It is stored in the database only when Save
        /// is called.
        /// </summary>
        public virtual DataRow NewSettingRow(string name, string setting)
        {
            DataRow result = (DataRow)this.Tables["BRIDEVEL_SETTING"].NewRow();
            result["NAME"] = name;
            result["SETTING"] = setting;
            this.Tables["BRIDEVEL_SETTING"].Rows.Add(result);

            return result;
        }

    }
}
