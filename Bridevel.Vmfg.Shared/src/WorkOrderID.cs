/*
 * Builds readable, labelled key strings for work order, operation and requirement rows. One
 * DisplayKey overload picks its format from the row's own table name, and the other from a table
 * name the caller passes. DisplayOrigKey reads original rather than current values. A table name
 * that matches no case yields an empty string.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using System.Text;


namespace Bridevel.Vmfg.Shared 
{
	internal class WorkOrderID 
	{
		#region Methods
		public String DisplayKey(DataRow inputRow)
		{
			StringBuilder builder = new StringBuilder();
			String tableName = inputRow.Table.TableName;

			// The WORK_ORDER format here includes TYPE and leaves out SUB_ID, unlike the other two
			// methods. For example, TYPE W, BASE_ID A100, LOT_ID 1 and SPLIT_ID 0 give "Type:W
			// BaseID:A100 LotID:1 SplitID:0".
			switch (tableName)
			{
				case "WORK_ORDER":
					builder.AppendFormat(
						"Type:{0} BaseID:{1} LotID:{2} SplitID:{3}", 
						inputRow.ToString("TYPE"),
						inputRow.ToString("BASE_ID"),
						inputRow.ToString("LOT_ID"),
						inputRow.ToString("SPLIT_ID"));
					break;

				case "GET_WORKORDER_SUMMARY":
					builder.AppendFormat(
						"BaseID:{0} LotID:{1} SplitID:{2} ", 
						inputRow.ToString("BASE_ID"),
						inputRow.ToString("LOT_ID"),
						inputRow.ToString("SPLIT_ID"));
					break;

				case "OPERATION":
					builder.AppendFormat(
						"BaseID:{0} LotID:{1} SplitID:{2} SubID:{3} SeqNo:{4}", 
						inputRow.ToString("WORKORDER_BASE_ID"),
						inputRow.ToString("WORKORDER_LOT_ID"),
						inputRow.ToString("WORKORDER_SPLIT_ID"),
						inputRow.ToString("WORKORDER_SUB_ID"),
						inputRow.ToString("SEQUENCE_NO"));
					break;

				case "REQUIREMENT":
					builder.AppendFormat(
						"BaseID:{0} LotID:{1} SplitID:{2} SubID:{3} SeqNo:{4} PieceNo:{5}", 
						inputRow.ToString("WORKORDER_BASE_ID"),
						inputRow.ToString("WORKORDER_LOT_ID"),
						inputRow.ToString("WORKORDER_SPLIT_ID"),
						inputRow.ToString("WORKORDER_SUB_ID"),
						inputRow.ToString("OPERATION_SEQ_NO"),
						inputRow.ToString("PIECE_NO"));
					break;
				}
			return builder.ToString();
		}

		public String DisplayKey(DataRow inputRow, string tableName)
		{
			StringBuilder builder = new StringBuilder();

			// For WORK_ORDER, OPERATION and REQUIREMENT the values are taken by column position,
			// so the row's first four, five or six columns must be the key columns in label order.
			// The _OTHER cases read named columns instead.
			switch (tableName)
			{
				case "WORK_ORDER":
				builder.AppendFormat("BaseID:{0} LotID:{1} SplitID:{2} SubID:{3}", inputRow[0].ToString(),inputRow[1].ToString(),inputRow[2].ToString(),inputRow[3].ToString());
					break;

				case "OPERATION":
				builder.AppendFormat("BaseID:{0} LotID:{1} SplitID:{2} SubID:{3} SeqNo:{4}", inputRow[0].ToString(),inputRow[1].ToString(),inputRow[2].ToString(),inputRow[3].ToString(), inputRow[4].ToString());
					break;

				case "OPERATION_OTHER":
				builder.AppendFormat("BaseID:{0} LotID:{1} SplitID:{2} SubID:{3} SeqNo:{4} ", inputRow.ToString("WORKORDER_BASE_ID"), inputRow.ToString("WORKORDER_LOT_ID"), inputRow.ToString("WORKORDER_SPLIT_ID"), inputRow.ToString("WORKORDER_SUB_ID"), inputRow.ToString("OPERATION_SEQ_NO"));
						break;

				case "REQUIREMENT":
				builder.AppendFormat("BaseID:{0} LotID:{1} SplitID:{2} SubID:{3} SeqNo:{4} PieceNo:{5}", inputRow[0].ToString(),inputRow[1].ToString(),inputRow[2].ToString(),inputRow[3].ToString(), inputRow[4].ToString(), inputRow[5].ToString());
					break;

				case "REQUIREMENT_OTHER":
				builder.AppendFormat("BaseID:{0} LotID:{1} SplitID:{2} SubID:{3} SeqNo:{4} PieceNo:{5}", inputRow.ToString("WORKORDER_BASE_ID"),inputRow.ToString("WORKORDER_LOT_ID"),inputRow.ToString("WORKORDER_SPLIT_ID"),inputRow.ToString("WORKORDER_SUB_ID"), inputRow.ToString("OPERATION_SEQ_NO"), inputRow.ToString("PIECE_NO"));
					break;
				}
			return builder.ToString();
		}

		/// <summary>
		/// Original values show the key of a modified or deleted row as it was when loaded, before
		/// any edits; for a deleted row they are the only values available.
		/// </summary>
		public String DisplayOrigKey(DataRow inputRow)
		{
			StringBuilder builder = new StringBuilder();
			String tableName = inputRow.Table.TableName;

			switch (tableName)
			{
				case "WORK_ORDER":
					builder.AppendFormat("BaseID:{0} LotID:{1} SplitID:{2} SubID:{3}", inputRow.ToOrigString("BASE_ID"),inputRow.ToOrigString("LOT_ID"),inputRow.ToOrigString("SPLIT_ID"),inputRow.ToOrigString("SUB_ID"));
					break;

				case "OPERATION":
					builder.AppendFormat("BaseID:{0} LotID:{1} SplitID:{2} SubID:{3} SeqNo:{4}", inputRow.ToOrigString("WORKORDER_BASE_ID"),inputRow.ToOrigString("WORKORDER_LOT_ID"),inputRow.ToOrigString("WORKORDER_SPLIT_ID"),inputRow.ToOrigString("WORKORDER_SUB_ID"),inputRow.ToOrigString("SEQUENCE_NO"));
					break;

				case "REQUIREMENT":
					builder.AppendFormat("BaseID:{0} LotID:{1} SplitID:{2} SubID:{3} SeqNo:{4} PieceNo:{5}", inputRow.ToOrigString("WORKORDER_BASE_ID"),inputRow.ToOrigString("WORKORDER_LOT_ID"),inputRow.ToOrigString("WORKORDER_SPLIT_ID"),inputRow.ToOrigString("WORKORDER_SUB_ID"), inputRow.ToOrigString("OPERATION_SEQ_NO"), inputRow.ToOrigString("PIECE_NO"));
					break;
			}
			return builder.ToString();
		}
		#endregion
	}

}
