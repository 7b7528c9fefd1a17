/*
 * Provides a business service and its data service for fetching the script attached to a class and
 * event. As with GetAuditData, a caller calls Prepare, adds an input row, then calls Execute, and
 * the data service's OnExecuteRow fills the SCRIPT child table. When SCRIPT_NAME is given, a
 * script embedded in the assembly is loaded by that name. Otherwise the stored script is read from
 * BRIDEVEL.SETTINGS, preferring a per-user setting over a shared one, other users' private copies
 * are counted, and the built-in default script for the class family is attached unless
 * LOAD_DEFAULT is false.
 */
namespace AlviRio
{
    using System;
    using System.Data;
    using System.Reflection;
    using System.ComponentModel;
    using System.IO;
    
    using Bridevel.Data;
    using Bridevel.BusinessLogic;
    using Bridevel.DataLogic;

    /// <summary>
    /// DataObjectType and ServicedComponentType name the classes that do the work, while Prepare
    /// and Execute hand off to the base InvokePrepare and InvokeExecute.
    /// </summary>
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetScript : BusinessService
    {
        public GetScript()
        {
        }

        public GetScript(string databaseInstanceName) 
            : base(databaseInstanceName)
        {
        }


        public override Type DataObjectType { get { return typeof(GetScriptDataService); } }


        public override Type ServicedComponentType { get { return typeof(GetScriptServicedComponent); } }


        public virtual void Prepare()
        {
            this.InvokePrepare();
        }


        public virtual void Execute()
        {
            this.InvokeExecute();
        }


        /// <summary>
        /// Adds one GET_SCRIPT row with only class, event and user set. SCRIPT_NAME and
        /// LOAD_DEFAULT stay null, so the data service takes the stored-script path and also loads
        /// the default script.
        /// </summary>
        public virtual Bridevel.Data.DataRow NewInputRow(string className, string eventName, string userID)
        {
            System.Data.DataRow inputRow;

            inputRow = this.Tables["GET_SCRIPT"].NewRow();

            inputRow["CLASS_NAME"]	= className;
			inputRow["EVENT_NAME"]	= eventName;
			inputRow["USER_ID"]		= userID;

            this.Tables["GET_SCRIPT"].Rows.Add(inputRow);

            return (Bridevel.Data.DataRow)inputRow;
        }
    }



    /// <summary>
    /// This serviced counterpart points at the same GetScriptDataService, so both routes share one
    /// data service type.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetScriptServicedComponent : ServicedService
    {
        public override Type DataObjectType { get { return typeof(GetScriptDataService);} }

        public GetScriptServicedComponent()
        {
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetScriptDataService : DataService
    {
		#region Method(s)

		/// <summary>
		/// Holds the SCRIPT output table, captured from the first GET_SCRIPT row's DataSet and
		/// reused for later rows, so the Rows.Count checks in the default and sample loaders also
		/// see rows added for any earlier input row.
		/// </summary>
		private Bridevel.Data.DataTable detailsDataTable;

        public GetScriptDataService()
        {
            TableDefinition inputTableDefinition, scriptTableDefinition;

            #region GET_SCRIPT

            // Input is keyed by class and event, and OTHER_USER_COUNT is an output column that
            // GetOtherUserCount increments in place on the input row.
            inputTableDefinition = this.DeclareService("BRIDEVEL", "GET_SCRIPT", new string[] { "CLASS_NAME", "EVENT_NAME" });
            inputTableDefinition.AddColumn("CLASS_NAME", typeof(string));
			inputTableDefinition.AddColumn("EVENT_NAME", typeof(string));
			inputTableDefinition.AddColumn("USER_ID", typeof(string));
			inputTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));
			inputTableDefinition.AddColumn("LOAD_DEFAULT", typeof(bool));
			inputTableDefinition.AddColumn("SCRIPT_NAME", typeof(string));
			inputTableDefinition.AddColumn("OTHER_USER_COUNT", typeof(int));

            scriptTableDefinition = inputTableDefinition.AddChildTable("SCRIPT", new string[] { "CLASS_NAME", "EVENT_NAME", "SCRIPT_NAME" });
			scriptTableDefinition.AddColumn("CLASS_NAME", typeof(string));
			scriptTableDefinition.AddColumn("EVENT_NAME", typeof(string));
			scriptTableDefinition.AddColumn("SCRIPT_NAME", typeof(string));
			scriptTableDefinition.AddColumn("SCRIPT_TEXT", typeof(string));
			scriptTableDefinition.AddColumn("DEFAULT_SCRIPT_TEXT", typeof(string));
			scriptTableDefinition.AddColumn("IS_PRIVATE", typeof(bool));
			scriptTableDefinition.AddColumn("IS_DEFAULT", typeof(bool));
			scriptTableDefinition.AddColumn("IS_ACTIVATED", typeof(bool));

			this.InputLevelCount = 1;

            #endregion!
        }

        protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
			base.OnExecuteRow(tableName, dataRow);

			if(tableName == "GET_SCRIPT")
				{
				if(detailsDataTable == null)
					detailsDataTable	= (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["SCRIPT"];

				// A row that names a script loads only that embedded script and returns. Otherwise
				// the stored script is fetched first, so GetDefaultScript can see whether a row
				// already exists and either add the default as a new row or attach it to the
				// existing one. A null or true LOAD_DEFAULT both load the default.
				if(!dataRow.IsNull("SCRIPT_NAME")) { this.GetSampleScript(dataRow);		return; }
				else							   { this.GetScript(dataRow);

												 // Get the count of users who use the current script.
                                                 this.GetOtherUserCount(dataRow);

                                                 // Do not load default script if the LOAD_DEFAULT value of the row is FALSE.
												 if(dataRow.IsNull("LOAD_DEFAULT") || dataRow.ToBoolean("LOAD_DEFAULT"))
													this.GetDefaultScript(dataRow);
												}
				}
        }

        protected override void OnAfterExecute(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterExecute(dataSet);
        }


		/// <summary>
		/// Doubles each single quote so the value can sit inside a quoted SQL literal and turns
		/// null into an empty string; for example, it's becomes it''s.
		/// </summary>
		private static string QuoteSql(string value)
		{
			return (value == null) ? "" : value.Replace("'", "''");
		}

				
		/// <summary>
		/// Resolves the stored script with up to three lookups against BRIDEVEL.SETTINGS: the
		/// private setting for the user, then the global one, then the on/off status of whichever
		/// was found. Only a non-empty script value produces a SCRIPT row.
		/// </summary>
		private void GetScript(Bridevel.Data.DataRow dataRow)
		{
			string className	= dataRow.ToString("CLASS_NAME");
			string eventName	= dataRow.ToString("EVENT_NAME");
			string userId		= dataRow.ToString("USER_ID");

			string scriptName	= "";
			string scriptValue	= "";
			string scriptStatus	= "1";
			bool usePrivate		= false;

			// All setting keys derive from this name. For user u1, class A and event Load it is
			// A.Load, the private key is u1:A.Load, and the status key is u1:A.Load_Status or
			// A.Load_Status.
			string scriptPassName		= className + "." + eventName;

			// Get private script.
			#region PRIVATE_SCRIPT

			using (GeneralQuery businessObject = new GeneralQuery(dataRow.ToString("INSTANCE_NAME")))
			{
				try
				{
					// If several rows match, the loop keeps the last one, and any match marks the
					// script as private.
					businessObject.Prepare("BRIDEVEL_SETTINGS", "select NAME, SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = '" + QuoteSql(userId + ":" + scriptPassName) + "'");
					businessObject.Execute("BRIDEVEL_SETTINGS");

					foreach (Bridevel.Data.DataRow settingsRow in businessObject.Tables["BRIDEVEL_SETTINGS"].Rows)
					{
						scriptName		= settingsRow.ToString("NAME");
						scriptValue		= settingsRow.ToString("SETTING_VALUE");
						usePrivate		= true;
					}
				}
				catch(Exception ex)
				{
					throw ex;
				}
			}
			
			#endregion!

			// Get global script.
			#region GLOBAL_SCRIPT

			if(scriptName.Length == 0)
			{
				// The global lookup runs only when the private one returned no NAME, so a private
				// setting with an empty value still blocks it, and in that case no SCRIPT row is
				// added.
				using (GeneralQuery businessObject = new GeneralQuery(dataRow.ToString("INSTANCE_NAME")))
				{
					try
					{
						businessObject.Prepare("BRIDEVEL_SETTINGS", "select NAME, SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = '" + QuoteSql(scriptPassName) + "'");
						businessObject.Execute("BRIDEVEL_SETTINGS");

						foreach (Bridevel.Data.DataRow settingsRow in businessObject.Tables["BRIDEVEL_SETTINGS"].Rows)
						{
							scriptName		= settingsRow.ToString("NAME");
							scriptValue		= settingsRow.ToString("SETTING_VALUE");
						}
					}
					catch(Exception ex)
					{
						throw ex;
					}
				}
			}
			
			#endregion!

			// Get script on/off status.
			#region SCRIPT_ON_OFF

			if(scriptName.Length > 0)
			{
				using (GeneralQuery businessObject = new GeneralQuery(dataRow.ToString("INSTANCE_NAME")))
				{
					try
					{
						string settingName = "";

						// The status key follows the source of the script, so a private script is
						// switched on or off separately from the shared one.
						if(usePrivate)	settingName = userId + ":" + scriptPassName + "_Status";
						else			settingName = scriptPassName + "_Status";

						businessObject.Prepare("BRIDEVEL_SETTINGS", "select NAME, SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = '" + QuoteSql(settingName) + "'");
						businessObject.Execute("BRIDEVEL_SETTINGS");

						foreach (Bridevel.Data.DataRow settingsRow in businessObject.Tables["BRIDEVEL_SETTINGS"].Rows)
						{
							// When no status row exists, scriptStatus stays "1", so a found script
							// counts as activated unless a setting says otherwise.
							scriptStatus = settingsRow.ToString("SETTING_VALUE");
						}
					}
					catch(Exception ex)
					{
						throw ex;
					}
				}
			}
			
			#endregion!

			// IS_ACTIVATED is true only for the exact status text "1"; any other stored value,
			// such as "0" or "true", leaves it false.
			if(scriptValue.Length > 0)
			{
				Bridevel.Data.DataRow curScriptRow = (Bridevel.Data.DataRow)detailsDataTable.NewRow();
				curScriptRow["CLASS_NAME"]			= className;
				curScriptRow["EVENT_NAME"]			= eventName;
				curScriptRow["SCRIPT_NAME"]			= scriptPassName;
				curScriptRow["SCRIPT_TEXT"]			= scriptValue;
				curScriptRow["IS_PRIVATE"]			= usePrivate;
				curScriptRow["IS_DEFAULT"]			= false;
				curScriptRow["IS_ACTIVATED"]		= (scriptStatus == "1");
				detailsDataTable.Rows.Add(curScriptRow);
			}
		}



        /// <summary>
        /// Counts how many other users keep a private copy of this class.event script and adds that
        /// number to OTHER_USER_COUNT on the input row, on top of whatever value the row already
        /// holds.
        /// </summary>
        private void GetOtherUserCount(Bridevel.Data.DataRow dataRow)
        {
            string className = dataRow.ToString("CLASS_NAME");
            string eventName = dataRow.ToString("EVENT_NAME");
            string userId    = dataRow.ToString("USER_ID");

            string scriptPassName = className + "." + eventName;

            #region GLOBAL_SCRIPT

            using (GeneralQuery businessObject = new GeneralQuery(dataRow.ToString("INSTANCE_NAME")))
            {
                try
                {
                    // The LIKE pattern matches names ending in :Class.Event, which picks up
                    // private script keys and leaves out their _Status keys, since those end in
                    // _Status.
                    businessObject.Prepare("BRIDEVEL_SETTINGS", "select NAME, SETTING_VALUE from BRIDEVEL.SETTINGS where NAME LIKE '%:" + QuoteSql(scriptPassName) + "'");
                    businessObject.Execute("BRIDEVEL_SETTINGS");

                    foreach (Bridevel.Data.DataRow settingsRow in businessObject.Tables["BRIDEVEL_SETTINGS"].Rows)
                    {
                        // Rows whose name starts with the current user ID are skipped, so with
                        // keys u1:A.Load and u2:A.Load and user u1, the count rises by one.
                        if (!settingsRow.ToString("NAME").StartsWith(userId))
                            dataRow["OTHER_USER_COUNT"] = dataRow.ToInt32("OTHER_USER_COUNT") + 1;
                    }
                }
                catch(Exception ex)
                {
                    throw ex;
                }
            }

            #endregion
            
        }


		/// <summary>
		/// Picks "Vfin_&lt;event&gt;.Py" for classes starting with "BRIDEVEL.VFIN" (any case) and
		/// "Vta_&lt;event&gt;.Py" otherwise, matching resource names without regard to case.
		/// </summary>
		private void GetDefaultScript(Bridevel.Data.DataRow inputRow)
		{
            System.Reflection.Assembly assembly;
            System.IO.Stream source = null;
            string txtScript = "";
            string relativeName = "";
            string className	= inputRow.ToString("CLASS_NAME");
            string eventName	= inputRow.ToString("EVENT_NAME");
            string scriptName = "";
            // For example, class bridevel.vfin.Ledger with event Load gives AlviRio.Vfin_Load.Py,
            // while any other class with event Load gives AlviRio.Vta_Load.Py.
            if (className.ToUpper().StartsWith("BRIDEVEL.VFIN"))
                scriptName = "AlviRio." + "Vfin" + "_" + eventName + ".Py";
            else
                scriptName = "AlviRio." + "Vta" + "_" + eventName + ".Py";
            try
            {
				assembly = Assembly.GetExecutingAssembly();
                // Every resource name is scanned and txtScript is reset on each pass, so the table
                // is touched only in the pass whose name matches.
                foreach (string resourceName in assembly.GetManifestResourceNames()) 
                {
                    txtScript = "";
                    if (resourceName.ToUpper() == scriptName.ToUpper())
                    {
                        relativeName = resourceName.Replace("AlviRio.", "");
                        // The name is loaded relative to this type's namespace, so the
                        // "AlviRio." prefix is removed first.
                        source = assembly.GetManifestResourceStream(this.GetType(), relativeName);
                        if (source != null)
                        {
                            source.Position = 0;
                            txtScript = new System.IO.StreamReader(source).ReadToEnd();
                        }

                    }
                    if (txtScript.Length > 0)
                    {
                        // An empty SCRIPT table means no stored script was found, so the default
                        // becomes the script itself, flagged as default and not activated;
                        // otherwise the default text is attached to the first row.
                        if (detailsDataTable.Rows.Count == 0)
                        {
                            Bridevel.Data.DataRow curScriptRow = (Bridevel.Data.DataRow)detailsDataTable.NewRow();
                            curScriptRow["CLASS_NAME"] = className;
                            curScriptRow["EVENT_NAME"] = eventName;
                            curScriptRow["SCRIPT_NAME"] = className + "." + eventName;
                            curScriptRow["SCRIPT_TEXT"] = txtScript;
                            curScriptRow["DEFAULT_SCRIPT_TEXT"] = txtScript;
                            curScriptRow["IS_PRIVATE"] = false;
                            curScriptRow["IS_DEFAULT"] = true;
                            curScriptRow["IS_ACTIVATED"] = false;
                            detailsDataTable.Rows.Add(curScriptRow);
                        }
                        else
                        {
                            detailsDataTable.Rows[0]["DEFAULT_SCRIPT_TEXT"] = txtScript;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

		}



		/// <summary>
		/// SCRIPT_NAME is a resource name under "AlviRio.", compared without regard to case; a
		/// row is added only when the SCRIPT table is still empty.
		/// </summary>
		private void GetSampleScript(Bridevel.Data.DataRow inputRow)
		{

            System.Reflection.Assembly assembly;
            System.IO.Stream source = null;
            
            // The requested name gets the AlviRio. prefix here, so a caller passes the bare
            // resource name, such as Sample.Py.
            string scriptName = "AlviRio." + inputRow.ToString("SCRIPT_NAME");
            string txtScript = "";
            try
            {
				assembly = Assembly.GetExecutingAssembly();

                foreach (string resourceName in assembly.GetManifestResourceNames())
                {
                    txtScript = "";
                    if (resourceName.ToUpper() == scriptName.ToUpper())
                    {
                        string relativeName = resourceName.Replace("AlviRio.", "");
                        source = assembly.GetManifestResourceStream(this.GetType(), relativeName);
                        if (source != null)
                        {
                            source.Position = 0;
                            txtScript = new System.IO.StreamReader(source).ReadToEnd();
                        }
                    }
                    if (txtScript.Length > 0 && detailsDataTable.Rows.Count == 0)
                    {
                        Bridevel.Data.DataRow curScriptRow = (Bridevel.Data.DataRow)detailsDataTable.NewRow();
                        // SCRIPT_NAME keeps the AlviRio. prefix, and CLASS_NAME and EVENT_NAME are
                        // left unset in this row.
                        curScriptRow["SCRIPT_NAME"] = scriptName;
                        curScriptRow["SCRIPT_TEXT"] = txtScript;
                        curScriptRow["DEFAULT_SCRIPT_TEXT"] = txtScript;
                        curScriptRow["IS_PRIVATE"] = false;
                        curScriptRow["IS_DEFAULT"] = true;
                        curScriptRow["IS_ACTIVATED"] = false;
                        detailsDataTable.Rows.Add(curScriptRow);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
		}


		#endregion!

    }

}
