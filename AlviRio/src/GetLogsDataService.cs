/*
 * Lists log files for each input row. It picks a directory from the instance type and stages
 * matching files, newest first, in LOG_FILES_TEMP. Those rows are then copied through the row's
 * FILTER expression into LOG_FILES. The input table and both child tables share one data set, and
 * each child row is keyed by instance name plus sequence number.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace AlviRio
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class GetLogsDataService : DataService
	{
	    public GetLogsDataService()
		{
		    // GET_LOG_FILES is the input table, keyed by INSTANCE_NAME. The service writes the
		    // resolved directory back into its PATH column.
		    TableDefinition tableDefinition = DeclareService("BRIDEVEL", "GET_LOG_FILES", "INSTANCE_NAME");

			tableDefinition.AddColumn("INSTANCE_NAME", typeof(String));
            tableDefinition.AddColumn("INSTANCE_TYPE", typeof(String));
            tableDefinition.AddColumn("FILTER", typeof(String));
            tableDefinition.AddColumn("PATH", typeof(String));

            // LOG_FILES holds the final result. FILE_SIZE is text because it stores a formatted
            // value such as "3 KB".
            TableDefinition detailTableDefinition = tableDefinition.AddChildTable("LOG_FILES", "INSTANCE_NAME", "SEQ_NO");
            detailTableDefinition.AddColumn("INSTANCE_NAME", typeof(String));
            detailTableDefinition.AddColumn("SEQ_NO", typeof(int));
            detailTableDefinition.AddColumn("FILE_NAME", typeof(String));
            detailTableDefinition.AddColumn("FILE_DATE", typeof(DateTime));
            detailTableDefinition.AddColumn("FILE_SIZE", typeof(String));

            // LOG_FILES_TEMP has the same columns as LOG_FILES. It receives every matching file
            // before FILTER is applied.
            TableDefinition detail2TableDefinition = tableDefinition.AddChildTable("LOG_FILES_TEMP", "INSTANCE_NAME", "SEQ_NO");
            detail2TableDefinition.AddColumn("INSTANCE_NAME", typeof(String));
            detail2TableDefinition.AddColumn("SEQ_NO", typeof(int));
            detail2TableDefinition.AddColumn("FILE_NAME", typeof(String));
            detail2TableDefinition.AddColumn("FILE_DATE", typeof(DateTime));
            detail2TableDefinition.AddColumn("FILE_SIZE", typeof(String));
		    
			InputLevelCount = 1;
		}

		#region OnBeforeExecute

		protected override void OnBeforeExecute(DataSet dataSet)
		{
			base.OnBeforeExecute(dataSet);
		}

		#endregion

        #region OnExecuteRow

		protected override void OnExecuteRow(string tableName, DataRow dataRow)
		{
			base.OnExecuteRow(tableName, dataRow);
            
			// Only input rows trigger a listing; rows of other tables are handled by the base
			// class alone.
			if (tableName == "GET_LOG_FILES")
			{
				GetLogs(dataRow);
			}
		}

		#endregion

		#region OnAfterExecute

		protected override void OnAfterExecute(DataSet dataSet)
		{
			base.OnAfterExecute(dataSet);
		}

		#endregion

		#region GetLogs

		private void GetLogs(DataRow inputRow)
		{
		    string instanceName = inputRow.ToString("INSTANCE_NAME");
		    string instanceType = inputRow.ToString("INSTANCE_TYPE");
            
            var bridevelLogfilePath = LogFilePaths.BRIDEVEL;
            var vtaLogfilePath = LogFilePaths.VTA;
            var finLogfilePath = LogFilePaths.VFIN;
            var filePath = "";

            DataTable detailTable = (DataTable)inputRow.Table.DataSet.Tables["LOG_FILES"];
            DataTable tempDetailTable = (DataTable)inputRow.Table.DataSet.Tables["LOG_FILES_TEMP"];

		    // VTA_SERVICE takes its directory from the row's own PATH, passed through
		    // LogFilePaths.TranslatePath. Every other type uses a fixed path from LogFilePaths,
		    // and any unlisted type falls back to BRIDEVEL.
		    switch (instanceType)
		    {
                case "VTA":
                    filePath = vtaLogfilePath;
                    break;
                case "VTA_SERVICE":
		            filePath = inputRow.ToString("PATH");
                    filePath = LogFilePaths.TranslatePath("VTA", filePath);
		            break;
                case "VFIN":
                    filePath = finLogfilePath;
                    break;
                case "BRIDEVEL":
                    filePath = bridevelLogfilePath;
                    break;
                default:
                    filePath = bridevelLogfilePath;
                    break;
		    }

		    // If no path is configured for the type, a UserException is thrown with the instance
		    // type before the directory is touched.
		    if (filePath.Length == 0)
		    {
                throw new UserException(this, "LogFilePathNotSet", instanceType);
		    }
            
            if (!Directory.Exists(filePath))
            {
                throw new UserException(this, "LogFilePathNotFound", filePath);
            }
            // The resolved directory is stored on the input row so the caller can see which folder
            // was listed.
            inputRow["PATH"] = filePath;

            try
            {

                var folder = new DirectoryInfo(filePath);
                // Only files directly in the folder are read, sorted by last write time with the
                // newest first.
                FileInfo[] files = folder.GetFiles().OrderByDescending(p => p.LastWriteTime).ToArray();

                int seqNo = 0;
                foreach (var file in files)
                {
                    // Service instances keep files whose name contains VTASERVICEACTION in any
                    // case and with any extension. Other types keep files whose extension contains
                    // .LOG, such as ".log" or ".Log".
                    if (instanceType == "VTA_SERVICE")
                    {
                        if (!file.Name.ToUpperInvariant().Contains("VTASERVICEACTION")) continue;
                    }
                    else
                    {
                        if (!file.Extension.ToUpperInvariant().Contains(".LOG")) continue;
                    }

                    var newRow = (DataRow)tempDetailTable.NewRow();

                    newRow["INSTANCE_NAME"] = instanceName;
                    // Numbering starts at 1 for each input row and counts only kept files, so
                    // SEQ_NO 1 is the newest matching file.
                    newRow["SEQ_NO"] = ++seqNo;
                    newRow["FILE_NAME"] = file.Name;
                    newRow["FILE_DATE"] = file.LastWriteTime;
                    // Integer division by 1024 plus one rounds up and never gives zero. For
                    // example, 500 bytes gives 0 + 1 = "1 KB", 2048 bytes gives "3 KB", and
                    // 1,500,000 bytes gives 1464 + 1 = "1,465 KB".
                    var fileSize = ((file.Length / 1024) + 1).ToString("#,0") + " KB";
                    if (fileSize.StartsWith("0"))
                    {
                        fileSize = fileSize.Replace("0", "1");
                    }
                    newRow["FILE_SIZE"] = fileSize;
                    
                    tempDetailTable.Rows.Add(newRow);
                }
                // Every row in the data set is marked unchanged before the filtered select,
                // including the PATH just written to the input row.
                tempDetailTable.DataSet.AcceptChanges();
                
                string filter = inputRow.ToString("FILTER");
                // The table is looked up by position rather than by the name used above, so this
                // line depends on the order of tables in the data set. Results come back sorted
                // newest first.
                foreach (var file in tempDetailTable.DataSet.Tables[2].Select(filter, "FILE_DATE DESC"))
                {
                    // The staging table is not cleared between input rows, so it can hold files of
                    // instances handled earlier. This check copies only rows of the current
                    // instance.
                    if (!Equals(file["INSTANCE_NAME"], instanceName)) continue;
                    var newRow = (DataRow)detailTable.NewRow();
                    newRow["INSTANCE_NAME"] = file["INSTANCE_NAME"];
                    newRow["SEQ_NO"] = file["SEQ_NO"];
                    newRow["FILE_NAME"] = file["FILE_NAME"];
                    newRow["FILE_DATE"] = file["FILE_DATE"];
                    newRow["FILE_SIZE"] = file["FILE_SIZE"];
                    detailTable.Rows.Add(newRow);
                }

                detailTable.DataSet.AcceptChanges();

            }
            catch (Exception e)
            {
                throw e;
            }

		}

        #endregion
    }
}
