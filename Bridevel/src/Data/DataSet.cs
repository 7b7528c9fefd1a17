	using System;
	using System.Data;
	using System.Text;
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using System.Collections;
	using System.IO;
	using System.Xml;
	using System.Xml.Schema;
	using System.Globalization;
	using System.Collections.Specialized;
	using Oracle.ManagedDataAccess.Client;

	namespace Bridevel.Data
	{
        [Serializable,EditorBrowsable(EditorBrowsableState.Never)]
        [Designer("System.ComponentModel.Design.ComponentDesigner, System.Design")]
        public class DataSet: System.Data.DataSet, ISerializable
        {
            #region Private fields

            private ForeignDataRelations foreignDataRelations = new ForeignDataRelations();

            /// <summary>
            /// Only used during data deserialization, created new values being inserted
            /// </summary>
            private object[] newKeyValues = null;

            /// <summary>
            /// Only used during data deserialization, a list of key columns
            /// </summary>
            private ArrayList keys;

            private string dataspaceName;
            private string dataspaceVersion;

            #endregion

            #region Constructors
    
            public DataSet() : base()
            {
                // The basis of Bridevel is case sensitive identifiers
                this.CaseSensitive = true;
            }

            public DataSet(string databaseInstanceName) : base()
            {
                // Case sensitivity follows the named instance. When the instance is not found,
                // comparisons are case-insensitive, while the default constructor uses
                // case-sensitive comparisons.
                Instance instance = Dbms.GetInstanceInfo(databaseInstanceName);
                if (instance != null)
                    this.CaseSensitive = instance.IsCaseSensitive;
                else
                    this.CaseSensitive = false;
            }
            
           // The Bridevel DataSet requires that it be serializable.
            protected DataSet(SerializationInfo info, StreamingContext context)
            {
                // Base construction gives an empty dataset, so ReadBridevelSchema's check for
                // empty tables passes and the schema gets loaded.
                InitFromSerialization(info, context);
            }

            #endregion

            #region Private methods

            /// <summary>
            /// Used to release all resources used by the Data Table object
            /// </summary>
            /// <param name="disposing"></param>
            protected override void Dispose(bool disposing)
            {
                if (disposing) 
                {
                    foreach (DataTable bridevelDataTable in this.Tables)
                        bridevelDataTable.Dispose();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// This is empty.
            /// </summary>
            private void InitializeComponent()
            {
            }

            /// <summary>
            /// Write the serialization information into the info record
            /// </summary>
            /// <param name="info"></param>
            /// <param name="context"></param>
            /// 
            public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                // The schema and the data are stored as two separate XML strings.
                // InitFromSerialization reads the schema first because the data reader needs the
                // tables to exist.
                StringBuilder sb = new StringBuilder();
                XmlTextWriter writer = new XmlTextWriter(new StringWriter(sb));
                WriteBridevelSchema(writer);
                info.AddValue("BridevelSchema", sb.ToString());
                writer.Close();

                sb = new StringBuilder();
                writer = new XmlTextWriter(new StringWriter(sb));
                WriteBridevelData(writer);
                info.AddValue("BridevelData", sb.ToString());
                writer.Close();
            }

            /// <summary>
            /// Init the dataset contents from the serialization record
            /// </summary>
            /// <param name="info"></param>
            /// <param name="context"></param>
            /// 
            protected virtual void InitFromSerialization(SerializationInfo info, StreamingContext context)
            {
                XmlTextReader schemaReader = new XmlTextReader(new StringReader((string)info.GetValue("BridevelSchema", typeof(string))));
                // With the resolver set to null, no external entities or DTDs are fetched while
                // the serialized XML is parsed.
                schemaReader.XmlResolver = null;
                ReadBridevelSchema(schemaReader);
                schemaReader.Close();
                XmlTextReader dataReader = new XmlTextReader(new StringReader((string)info.GetValue("BridevelData", typeof(string))));
                dataReader.XmlResolver = null;
                // Deleted rows come back too, children of deleted parents among them, so
                // foreign keys are checked only once all rows are in.
                this.EnforceConstraints = false;
                ReadBridevelData(dataReader);
                this.EnforceConstraints = true;
                dataReader.Close();
            }

            /// <summary>
            /// Write out the dataset schema in Bridevel XML format
            /// </summary>
            /// <param name="writer"></param>
            /// 
            public void WriteBridevelSchema(XmlWriter writer)
            {
                writer.WriteStartDocument();

                writer.WriteStartElement("DataSet");
                writer.WriteAttributeString("Name", DataSetName);
                writer.WriteAttributeString("DataspaceName", dataspaceName);
                writer.WriteAttributeString("DataspaceVersion", dataspaceVersion);

                foreach (DataTable bridevelDataTable in this.Tables)
                {
                    writer.WriteStartElement("Table");
                    writer.WriteAttributeString("Name", bridevelDataTable.TableName);

                    foreach (DataColumn bridevelDataColumn in bridevelDataTable.Columns)
                    {
                        writer.WriteStartElement("Column");
                        writer.WriteAttributeString("Name", bridevelDataColumn.ColumnName);
                        writer.WriteAttributeString("ColumnNo", bridevelDataColumn.ColumnNo.ToString());
                        writer.WriteAttributeString("PrimaryKey", bridevelDataColumn.PrimaryKey.ToString());
                        writer.WriteAttributeString("RangeList", bridevelDataColumn.RangeList);
                        writer.WriteAttributeString("RangeLow", bridevelDataColumn.RangeLow);
                        writer.WriteAttributeString("RangeHigh", bridevelDataColumn.RangeHigh);
                        writer.WriteAttributeString("NotNull", bridevelDataColumn.NotNull.ToString());
                        writer.WriteAttributeString("Caption", bridevelDataColumn.Caption);
                        writer.WriteAttributeString("NumericScale", bridevelDataColumn.NumericScale.ToString());
                        writer.WriteAttributeString("NumericPrecision", bridevelDataColumn.NumericPrecision.ToString());
                        writer.WriteAttributeString("IsMetaData",(bridevelDataColumn.IsMetaData).ToString());
                        writer.WriteAttributeString("IsForeignKey", bridevelDataColumn.IsForeignKey.ToString());
                        writer.WriteAttributeString("ColumnDataType", bridevelDataColumn.ColumnDataType.ToString());

                        // The default is written only when it is set and not null. Expression and
                        // MaxLength are also optional, and the reader treats each as absent when
                        // missing.
                        if (bridevelDataColumn.DefaultValue != null && bridevelDataColumn.DefaultValue != Convert.DBNull)
                            writer.WriteAttributeString("DefaultValue", bridevelDataColumn.DefaultValue.ToString());
                        if (bridevelDataColumn.Expression != null && bridevelDataColumn.Expression.Length > 0)
                            writer.WriteAttributeString("Expression", bridevelDataColumn.Expression.ToString());
                        if (bridevelDataColumn.MaxLength > 0)
                            writer.WriteAttributeString("MaxLength", bridevelDataColumn.MaxLength.ToString());

                        writer.WriteEndElement();

                        // The ColumnExtend element is written after its Column and inside the
                        // Table, which is where ReadBridevelSchemaTable looks for it.
                        if (bridevelDataColumn.ExtendedProperties.Count > 0)
                            WriteBridevelExtendedProperties(writer, "Column", bridevelDataColumn.ColumnName, bridevelDataColumn.ExtendedProperties);
                    }

                    // Only unique and primary key constraints are written. Foreign key constraints
                    // come back from the Relation elements instead.
                    foreach (Constraint bridevelConstraint in bridevelDataTable.Constraints)
                        if (bridevelConstraint is UniqueConstraint)
                        {
                            UniqueConstraint uniqueConstraint = (UniqueConstraint)bridevelConstraint;
                            writer.WriteStartElement("Constraint");
                            writer.WriteAttributeString("Name", uniqueConstraint.ConstraintName);
                            writer.WriteAttributeString("IsPrimaryKey", uniqueConstraint.IsPrimaryKey.ToString());
                            
                            foreach (DataColumn bridevelDataColumn in uniqueConstraint.Columns)
                                writer.WriteElementString("ColumnName", bridevelDataColumn.ColumnName);

                            writer.WriteEndElement();
                        }
                    
                    writer.WriteEndElement();
                    
                    if (bridevelDataTable.ExtendedProperties.Count > 0)
                        WriteBridevelExtendedProperties(writer, "Table", bridevelDataTable.TableName, bridevelDataTable.ExtendedProperties);
                }

                foreach (System.Data.DataRelation bridevelDataRelation in this.Relations)
                {
                    writer.WriteStartElement("Relation");
                    writer.WriteAttributeString("Name", bridevelDataRelation.RelationName);
                    writer.WriteAttributeString("ParentTable", bridevelDataRelation.ParentTable.TableName);
                    writer.WriteAttributeString("ChildTable", bridevelDataRelation.ChildTable.TableName);

                    writer.WriteStartElement("ParentColumns");
                    foreach (DataColumn bridevelDataColumn in bridevelDataRelation.ParentColumns)
                        writer.WriteElementString("ColumnName", bridevelDataColumn.ColumnName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("ChildColumns");
                    foreach (DataColumn bridevelDataColumn in bridevelDataRelation.ChildColumns)
                        writer.WriteElementString("ColumnName", bridevelDataColumn.ColumnName);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                    
                    if (bridevelDataRelation.ExtendedProperties.Count > 0)
                        WriteBridevelExtendedProperties(writer, "Relation", bridevelDataRelation.RelationName, bridevelDataRelation.ExtendedProperties);
                }

                // ForeignDataRelation elements are written after the tables and relations, so they
                // are read last.
                foreach (ForeignDataRelation foreignDataRelation in foreignDataRelations)
                {
                    writer.WriteStartElement("ForeignDataRelation");

                    writer.WriteAttributeString("ParentTableName", foreignDataRelation.ParentTableName);
                    writer.WriteAttributeString("RelationshipName", foreignDataRelation.RelationshipName);
                    writer.WriteAttributeString("DataspaceName", foreignDataRelation.DataspaceName);
                    writer.WriteAttributeString("TableName", foreignDataRelation.TableName);
                    writer.WriteAttributeString("NotAvailableErrorMessageName", foreignDataRelation.NotAvailableErrorMessageName);
                    writer.WriteAttributeString("NotFoundErrorMessageName", foreignDataRelation.NotFoundErrorMessageName);
                    writer.WriteAttributeString("EnableVerify", foreignDataRelation.EnableVerify.ToString());
                    writer.WriteAttributeString("ClearRightKeys", foreignDataRelation.ClearRightKeys.ToString());
                    writer.WriteAttributeString("AdditionalWhereClause", foreignDataRelation.AdditionalWhereClause);

                    writer.WriteStartElement("ParentColumnNames");
                    foreach (string columnName in foreignDataRelation.ParentColumnNames)
                        writer.WriteElementString("ColumnName", columnName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("KeyColumnNames");
                    foreach (string columnName in foreignDataRelation.KeyColumnNames)
                        writer.WriteElementString("ColumnName", columnName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("DataColumnNames");
                    foreach (string columnName in foreignDataRelation.DataColumnNames)
                        writer.WriteElementString("ColumnName", columnName);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();

                writer.WriteEndDocument();
            }

            /// <summary>
            /// Write out any extended properties for the passed collection
            /// </summary>
            /// <param name="writer"></param>
            /// <param name="codeName"></param>
            /// <param name="itemName"></param>
            /// <param name="properties"></param>
            /// 
            private void WriteBridevelExtendedProperties(XmlWriter writer, string codeName, string itemName, PropertyCollection properties)
            {
                // The element name is the kind of item plus "Extend", for example TableExtend,
                // ColumnExtend or RelationExtend, which are the names the readers switch on.
                writer.WriteStartElement(codeName + "Extend");
                writer.WriteAttributeString("Name", itemName);

                // Every extended property value is written as text, and the reader adds it back as
                // a string, so non-string values do not keep their type.
                foreach (string propertyName in properties.Keys)
                {
                    // Encode the property name as XML can't handle reserved characters like hyphens.
                    // Store the values as text data

                    writer.WriteAttributeString(XmlConvert.EncodeLocalName(propertyName), "extprop", properties[propertyName].ToString());
                }

                writer.WriteEndElement();

            }

            /// <summary>
            /// Read in the dataset schema from the xml reader
            /// </summary>
            /// <param name="reader"></param>
            /// 
            public void ReadBridevelSchema(XmlReader reader)
            {
                // The schema is read only into an empty dataset. If any table already exists, the
                // whole call does nothing.
                if (this.Tables.Count > 0)
                    return;

                XmlDocument doc = new XmlDocument();
                doc.Load(reader);

                if (doc.DocumentElement.Name == "DataSet")
                {
                    DataSetName = doc.DocumentElement.Attributes["Name"].Value;
                    dataspaceName = doc.DocumentElement.Attributes["DataspaceName"].Value;
                    dataspaceVersion = doc.DocumentElement.Attributes["DataspaceVersion"].Value;
                    
                    // Elements are applied in document order. A TableExtend or RelationExtend has
                    // to come after the item it names, and WriteBridevelSchema writes them in that
                    // order.
                    foreach (XmlElement xmlElement in doc.DocumentElement.ChildNodes)
                        switch (xmlElement.Name)
                        {
                            case "Table":
                                ReadBridevelSchemaTable(xmlElement);
                                break;
                            // ColumnExtend elements are handled inside ReadBridevelSchemaTable,
                            // because a column has to be looked up within its own table.
                            case "TableExtend":
                                ReadBridevelExtendedProperties(xmlElement);
                                break;
                            case "Relation":
                                ReadBridevelSchemaRelation(xmlElement);
                                break;
                            case "RelationExtend":
                                ReadBridevelExtendedProperties(xmlElement);
                                break;
                            case "ForeignDataRelation":
                                ReadBridevelSchemaForeignDataRelation(xmlElement);
                                break;
                    }
                }

            }

            /// <summary>
            /// Read in a table from the passed xml element
            /// </summary>
            /// <param name="parentElement"></param>
            /// 
            private void ReadBridevelSchemaTable(XmlElement parentElement)
            {
                DataTable dataTable = new DataTable(parentElement.Attributes["Name"].Value);
                this.Tables.Add(dataTable);

                foreach (XmlElement xmlElement in parentElement.ChildNodes)
                {
                    switch (xmlElement.Name)
                    {
                        case "Column":
                            string columnName = xmlElement.Attributes["Name"].Value;
                            string columnNo = xmlElement.Attributes["ColumnNo"].Value;
                            string primaryKey = xmlElement.Attributes["PrimaryKey"].Value;
                            string rangeList = xmlElement.Attributes["RangeList"].Value;
                            string rangeLow = xmlElement.Attributes["RangeLow"].Value;
                            string rangeHigh = xmlElement.Attributes["RangeHigh"].Value;
                            string notNull = xmlElement.Attributes["NotNull"].Value;
                            string caption = xmlElement.Attributes["Caption"].Value;
                            string numericScale = xmlElement.Attributes["NumericScale"].Value;
                            string numericPrecision = xmlElement.Attributes["NumericPrecision"].Value;
                            string isMetadata = xmlElement.Attributes["IsMetaData"].Value;
                            string isForeignKey = xmlElement.Attributes["IsForeignKey"].Value;
                            string columnDataType = xmlElement.Attributes["ColumnDataType"].Value;
                            XmlAttribute defaultValueNode = xmlElement.Attributes["DefaultValue"];
                            string defaultValue = defaultValueNode == null ? null : defaultValueNode.Value;
                            XmlAttribute expressionNode = xmlElement.Attributes["Expression"];
                            string expression = expressionNode == null ? null : expressionNode.Value;
                            XmlAttribute maxLengthNode = xmlElement.Attributes["MaxLength"];
                            string maxLength = maxLengthNode == null ? null : maxLengthNode.Value;

                            // The parse ignores case, so the enum names written by ToString() read
                            // back however they are cased.
                            DataType dataType = (DataType)Enum.Parse(typeof(DataType), columnDataType, true);

                            DataColumn column = new DataColumn(columnName, dataType);
                            column.ColumnDataType = dataType;
                            column.ColumnNo = Convert.ToInt32(columnNo);
                            column.PrimaryKey = Convert.ToInt32(primaryKey);
                            column.RangeList = rangeList;
                            column.RangeLow = rangeLow;
                            column.RangeHigh = rangeHigh;
                            column.NotNull = Convert.ToBoolean(notNull);
                            column.Caption = caption;
                            column.NumericScale = Convert.ToInt32(numericScale);
                            column.NumericPrecision = Convert.ToInt32(numericPrecision);
                            column.IsMetaData = Convert.ToBoolean(isMetadata);
                            column.IsForeignKey = Convert.ToBoolean(isForeignKey);
                            // A default written from DefaultValue.ToString() comes back as a
                            // string. The column type then has to convert it.
                            if (defaultValue != null && defaultValue.Length > 0)
                                column.DefaultValue = defaultValue;
                            if (expression != null && expression.Length > 0)
                                column.Expression = expression;
                            if (maxLength != null && maxLength.Length > 0)
                                column.MaxLength = Convert.ToInt32(maxLength);

                            dataTable.Columns.Add(column);
                            break;
                        
                        case "Constraint":
                            string constraintName = xmlElement.Attributes["Name"].Value;
                            string isPrimaryKey = xmlElement.Attributes["IsPrimaryKey"].Value;
                            int index = 0;
                            // The array is sized from all child nodes. A non-element node such as
                            // a comment would break the XmlElement cast in the loop.
                            DataColumn[] columns = new DataColumn[xmlElement.ChildNodes.Count];
                            foreach (XmlElement xmlConstraintColumn in xmlElement.ChildNodes)
                                columns[index++] = (DataColumn)dataTable.Columns[xmlConstraintColumn.InnerText];

                            // Columns must be read before their constraint, and the writer puts
                            // every Column before any Constraint. An unknown column name leaves a
                            // null entry in the array.
                            dataTable.Constraints.Add(constraintName, columns, Convert.ToBoolean(isPrimaryKey));
                            break;

                        case "ColumnExtend":
                            ReadBridevelExtendedPropertiesColumn(dataTable, xmlElement);
                            break;

                    }
                }
            }

            /// <summary>
            /// Read in a table relation from the passed xml element
            /// </summary>
            /// <param name="parentElement"></param>
            /// 
            private void ReadBridevelSchemaRelation(XmlElement parentElement)
            {
                string name = parentElement.Attributes["Name"].Value;
                DataTable parentTable = (DataTable)this.Tables[parentElement.Attributes["ParentTable"].Value];
                DataTable childTable = (DataTable)this.Tables[parentElement.Attributes["ChildTable"].Value];
                StringCollection parentColumnNames = new StringCollection();
                StringCollection childColumnNames = new StringCollection();

                foreach (XmlElement xmlElement in parentElement.ChildNodes)
                {
                    if (xmlElement.Name == "ParentColumns")
                    {
                        foreach (XmlElement columnElement in xmlElement.ChildNodes)
                            parentColumnNames.Add(columnElement.InnerText);
                    }

                    if (xmlElement.Name == "ChildColumns")
                    {
                        foreach (XmlElement columnElement in xmlElement.ChildNodes)
                            childColumnNames.Add(columnElement.InnerText);
                    }
                }

                DataColumn[] parentColumns = new DataColumn[parentColumnNames.Count];
                for (int i = 0; i < parentColumnNames.Count; i++)
                    parentColumns[i] = (DataColumn)parentTable.Columns[parentColumnNames[i]];

                DataColumn[] childColumns = new DataColumn[childColumnNames.Count];
                for (int i = 0; i < childColumnNames.Count; i++)
                    childColumns[i] = (DataColumn)childTable.Columns[childColumnNames[i]];

                // Passing true creates the matching constraints, so child rows must match parent
                // keys. InitFromSerialization loads its data with constraints suspended.
                System.Data.DataRelation relation = new System.Data.DataRelation(name, parentColumns, childColumns, true);
                // Adding through the parent's ChildRelations also adds the relation to
                // this.Relations, which RelationExtend later looks up by name.
                parentTable.ChildRelations.Add(relation);
            }

            /// <summary>
            /// Read extended properties and apply to table or relation
            /// </summary>
            /// <param name="parentElement"></param>
            /// 
            private void ReadBridevelExtendedProperties(XmlElement parentElement)
            {
                PropertyCollection extendedProperties = null;
                string itemName = parentElement.Attributes["Name"].Value;

                switch (parentElement.Name)
                {
                    case "TableExtend": 
                        extendedProperties = this.Tables[itemName].ExtendedProperties;
                        break;
                    case "RelationExtend": 
                        extendedProperties = this.Relations[itemName].ExtendedProperties;
                        break;
                }
                
                foreach (XmlAttribute xmlAttribute in parentElement.Attributes)
                {
                    if (xmlAttribute.NamespaceURI == "extprop")
                    {
                        // Decode the property name stored in the XML

                        string propertyName = XmlConvert.DecodeName(xmlAttribute.LocalName);
                        string propertyValue = xmlAttribute.Value;
                        extendedProperties.Add(propertyName, propertyValue);
                    }
                }
            }

            /// <summary>
            /// Read in an extended property from the passed xml element
            /// </summary>
            /// <param name="dataTable"></param>
            /// <param name="parentElement"></param>
            /// 
            private void ReadBridevelExtendedPropertiesColumn(DataTable dataTable, XmlElement parentElement)
            {
                string itemName = parentElement.Attributes["Name"].Value;
                PropertyCollection extendedProperties = dataTable.Columns[itemName].ExtendedProperties;

                foreach (XmlAttribute xmlAttribute in parentElement.Attributes)
                {
                    if (xmlAttribute.NamespaceURI == "extprop")
                    {
                        // Decode the property name stored in the XML

                        string propertyName = XmlConvert.DecodeName(xmlAttribute.LocalName);
                        string propertyValue = xmlAttribute.Value;
                        extendedProperties.Add(propertyName, propertyValue);
                    }
                }
            }
            
            /// <summary>
            /// Read in a foreign data relation from the passed xml element
            /// </summary>
            /// <param name="parentElement"></param>
            /// 
            private void ReadBridevelSchemaForeignDataRelation(XmlElement parentElement)
            {
                string parentTableName = parentElement.Attributes["ParentTableName"].Value;
                string relationshipName = parentElement.Attributes["RelationshipName"].Value;
                string dataspaceName = parentElement.Attributes["DataspaceName"].Value;
                string tableName = parentElement.Attributes["TableName"].Value;
                string notAvailableErrorMessageName = parentElement.Attributes["NotAvailableErrorMessageName"].Value;
                string notFoundErrorMessageName = parentElement.Attributes["NotFoundErrorMessageName"].Value;
                string enableVerify = parentElement.Attributes["EnableVerify"].Value;
                string clearRightKeys = parentElement.Attributes["ClearRightKeys"].Value;
                string additionalWhereClause = parentElement.Attributes["AdditionalWhereClause"].Value;

                ForeignDataRelation foreignDataRelation = foreignDataRelations.Add(parentTableName, relationshipName, dataspaceName, tableName);
                
                foreach (XmlElement xmlElement in parentElement.ChildNodes)
                {
                    if (xmlElement.Name == "ParentColumnNames")
                    {
                        int index = 0;
                        string[] columnNames = new string[xmlElement.ChildNodes.Count];
                        foreach (XmlElement columnElement in xmlElement.ChildNodes)
                            columnNames[index++] = columnElement.InnerText;

                        foreignDataRelation.ParentColumnNames = columnNames;
                    }
                    else if (xmlElement.Name == "KeyColumnNames")
                    {
                        int index = 0;
                        string[] columnNames = new string[xmlElement.ChildNodes.Count];
                        foreach (XmlElement columnElement in xmlElement.ChildNodes)
                            columnNames[index++] = columnElement.InnerText;

                        foreignDataRelation.KeyColumnNames = columnNames;
                    }
                    else if (xmlElement.Name == "DataColumnNames")
                    {
                        int index = 0;
                        string[] columnNames = new string[xmlElement.ChildNodes.Count];
                        foreach (XmlElement columnElement in xmlElement.ChildNodes)
                            columnNames[index++] = columnElement.InnerText;

                        foreignDataRelation.DataColumnNames = columnNames;
                    }

                }

                foreignDataRelation.EnableVerify = Convert.ToBoolean(enableVerify);
                foreignDataRelation.ClearRightKeys = Convert.ToBoolean(clearRightKeys);
                foreignDataRelation.NotAvailableErrorMessageName = notAvailableErrorMessageName;
                foreignDataRelation.NotFoundErrorMessageName = notFoundErrorMessageName;
                foreignDataRelation.AdditionalWhereClause = additionalWhereClause;
        
            }
/// <summary>
/// Write out the dataset data in Bridevel XML format
/// </summary>
/// <param name="writer"></param>
/// 
public void WriteBridevelData(XmlWriter writer)
{
    writer.WriteStartDocument(true);
    writer.WriteStartElement("DataSet");

    foreach (DataTable bridevelDataTable in this.Tables)
    {
        writer.WriteStartElement("Table");
        writer.WriteAttributeString("Name", bridevelDataTable.TableName);

        int columnCount = bridevelDataTable.Columns.Count;
        DataType[] columnDataTypes = new DataType[columnCount];
        string[] columnNames = new string[columnCount];
        object[] columnDefaultValues = new object[columnCount];

        for (int index = 0; index < columnCount; index++)
        {
            DataColumn column = (DataColumn)bridevelDataTable.Columns[index];
            columnNames[index] = XmlConvert.EncodeLocalName(column.ColumnName);
            columnDefaultValues[index] = column.DefaultValue;
            columnDataTypes[index] = column.ColumnDataType;
        }

        for (int rowIndex = 0; rowIndex < bridevelDataTable.Rows.Count; rowIndex++)
        {
            DataRow bridevelDataRow = (DataRow)bridevelDataTable.Rows[rowIndex];
            writer.WriteStartElement("Row");

            // A Deleted row is written with an Original element only. The reader rebuilds it from
            // that and then deletes it.
            writer.WriteAttributeString("RowState", bridevelDataRow.RowState.ToString());

            // Added rows have no Original version, and reading it would throw, so they get only a
            // Current element.
            if (bridevelDataRow.RowState != DataRowState.Added)
            {
                writer.WriteStartElement("Original");
                for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                {
                    object dataValue = bridevelDataRow[columnIndex, DataRowVersion.Original];
                    // Original values equal to the column default are left out. The reader starts
                    // from NewRow(), which already holds the defaults, so the value comes back the
                    // same.
                    if (DataRow.Compare(dataValue, columnDefaultValues[columnIndex]) != 0)
                        WriteDataRowValue(writer, columnNames[columnIndex], dataValue, columnDataTypes[columnIndex]);
                }
                writer.WriteEndElement();
            }

            if (bridevelDataRow.RowState == DataRowState.Modified || bridevelDataRow.RowState == DataRowState.Added)
            {
                writer.WriteStartElement("Current");
                for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                {
                    object currentDataValue = Convert.DBNull;
                    object originalDataValue = Convert.DBNull;

                    if (bridevelDataRow.HasVersion(DataRowVersion.Current))
                        currentDataValue = bridevelDataRow[columnIndex, DataRowVersion.Current];
                    if (bridevelDataRow.HasVersion(DataRowVersion.Original))
                        originalDataValue = bridevelDataRow[columnIndex, DataRowVersion.Original];

                    // Only columns whose current value differs from the original are written. For
                    // an Added row there is no Original version, so the original counts as DBNull
                    // and every non-null column is written.
                    if (DataRow.Compare(currentDataValue, originalDataValue) != 0)
                        WriteDataRowValue(writer, columnNames[columnIndex], currentDataValue, columnDataTypes[columnIndex]);
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    writer.WriteEndDocument();
}


/// <summary>
/// Write out a data column value
/// </summary>
/// <param name="writer"></param>
/// <param name="columnName"></param>
/// <param name="dataValue"></param>
/// <param name="dataType"></param>
/// 
private void WriteDataRowValue(XmlWriter writer, string columnName, object dataValue, DataType dataType)
{
    // Always write out null values - this also makes the data type checking easier.
    // A null column is always empty

    if (dataValue == Convert.DBNull)
    {
        writer.WriteElementString(columnName, "");
        return;
    }

    switch (dataType)
    {
        case DataType.Boolean:
            // A Boolean is stored numerically here: 1 becomes True and any other value becomes
            // False. SetDataRowValue reads it back with bool.Parse.
            bool booleanValue = Convert.ToInt32(dataValue) == 1;
            writer.WriteElementString(columnName, booleanValue.ToString());
            break;

        case DataType.Character:
        case DataType.Text:
        case DataType.Enumerated:
            writer.WriteElementString(columnName, dataValue.ToString());
            break;

        case DataType.Decimal:
            // The custom format avoids exponent notation and trailing zeros and keeps up to 15
            // decimal places. For example, 12.5000m is written as "12.5".
            writer.WriteElementString(columnName, ((decimal)dataValue).ToString("#0.###############", CultureInfo.InvariantCulture));
            break;

        case DataType.Integer:
            writer.WriteElementString(columnName, ((int)dataValue).ToString());
            break;

        case DataType.Smallint:
            writer.WriteElementString(columnName, ((short)dataValue).ToString());
            break;

        case DataType.Datetime:
        case DataType.Date:
        case DataType.Time:

            // Note how the date is written out in a format that's easily and uniquely parsed when read back in
            // using the .NET date parsing function

            writer.WriteElementString(columnName, ((DateTime)dataValue).ToString("yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo));
            break;

        case DataType.Binary:

            // For binary data, we convert it to a base 64 string.

            byte[] bytes = (byte[])dataValue;
            writer.WriteElementString(columnName, System.Convert.ToBase64String(bytes, 0, bytes.Length));
            break;

        // These types write no element at all. SetDataRowValue also ignores them, so their values
        // are not carried through this format.
        case DataType.NVarchar:
        case DataType.Bigint:
        case DataType.NText:
            break;
    }

}


/// <summary>
/// Read in the difference dataset.
/// </summary>
/// <param name="reader">The XML reader.</param>
/// <param name="keyValues">An array of the key values - currently supporting a single key.
/// This is primarily used for inserting a new record with an autonumber field</param>
/// 
public void ReadBridevelData(XmlReader reader, object[] keyValues)
{
    // The key state is set only for the length of this one read and cleared afterwards, also
    // when the read throws.
    if (keyValues != null && keyValues.Length > 0)
    {
        newKeyValues = keyValues;
        keys = new ArrayList();
    }
    try
    {
        ReadBridevelData(reader);
    }
    finally
    {
        if (keyValues != null && keyValues.Length > 0)
        {
            newKeyValues = null;
            keys = null;
        }
    }

}

/// <summary>
/// Read in the difference dataset
/// </summary>
/// <param name="reader"></param>
/// 
public void ReadBridevelData(XmlReader reader)
{
    XmlDocument doc = new XmlDocument();
    doc.Load(reader);

    if (doc.DocumentElement.Name == "DataSet")
        foreach (System.Xml.XmlElement xmlTable in doc.DocumentElement.ChildNodes)
            if (xmlTable.Name == "Table")
                ReadBridevelDataTable(xmlTable);
}

/// <summary>
/// Read in a table from the passed xml element
/// </summary>
/// <param name="parentElement"></param>
/// 
private void ReadBridevelDataTable(XmlElement parentElement)
{
    string tableName = parentElement.Attributes["Name"].Value;
    // Rows can only be loaded into tables the schema already has, so the schema must be read
    // before the data.
    DataTable dataTable = (DataTable)this.Tables[tableName];
    if (dataTable == null)
        throw new Exception("Table " + tableName + " does not exist in dataset");

    foreach (XmlElement xmlRow in parentElement.ChildNodes)
        if (xmlRow.Name == "Row")
            ReadBridevelDataRow(xmlRow, dataTable);
}

/// <summary>
/// Read in a data row from the passed xml element
/// </summary>
/// <param name="parentElement"></param>
/// 
private void ReadBridevelDataRow(XmlElement parentElement, DataTable dataTable)
{
    DataRowState rowState = (DataRowState)Enum.Parse(typeof(System.Data.DataRowState), parentElement.Attributes["RowState"].Value, true);
    DataRow bridevelDataRow = null;

    // Keep a list of the key value so wecan check whether they've been assigned in ReadBridevelDataRow()

    if (keys != null)
    {
        keys.Clear();
        foreach (DataColumn primaryKeyColumn in dataTable.PrimaryKey)
            keys.Add(primaryKeyColumn.ColumnName);
    }

    // If new key values are specified and the row is actually a deleted row, then we'll never use the data.
    // This fixes an issue with the Referential Actions project where, if you updated
    // the category description, then it always got rolled back after certain actions.
    // The issue was the update set the category to dirty, then did a delete with cascade,
    // then updated some other item the delete set to dirty, finally the diff was saved.
    // The diff included the delete, which discarded the first update, but also another delete workset,
    // which got used because the key change was allowed.
    // As a result the discarded update was still in the saved data because deletes AND dirty
    // include all dependent rows - not just ones directly dependent on the delete

    if (newKeyValues == null || rowState != DataRowState.Deleted)
        foreach (XmlElement xmlRowElement in parentElement.ChildNodes)
            switch (xmlRowElement.Name)
            {
                case "Original":
                    bridevelDataRow = ReadBridevelOriginalDataRow(xmlRowElement, dataTable);
                    break;

                // A row with no Original element is an Added row, so it is built from Current
                // alone. Otherwise Current overwrites the columns of the row that Original loaded.
                case "Current":
                    if (bridevelDataRow == null)
                    {
                        bridevelDataRow = (DataRow)dataTable.NewRow();
                        ReadBridevelCurrentDataRow(xmlRowElement, bridevelDataRow);
                        dataTable.Rows.Add(bridevelDataRow);
                    }
                    else
                    {
                        ReadBridevelCurrentDataRow(xmlRowElement, bridevelDataRow);
                    }
                    break;
            }

    // If new key values are specified and the row has been marked as deleted, use a different mechanism
    // to as we only really want to delete the matching row - not all rows with the same
    // origianal key values

    if (newKeyValues == null && rowState == DataRowState.Deleted)
        bridevelDataRow.Delete();
}


/// <summary>
/// Read in an original data row (i.e. a data row value that has not been modified)
/// </summary>
/// <param name="parentElement"></param>
/// <param name="dataTable"></param>
/// <returns></returns>
/// 
private DataRow ReadBridevelOriginalDataRow(XmlElement parentElement, DataTable dataTable)
{
    DataRow dataRow = (DataRow)dataTable.NewRow();

    foreach (XmlElement xmlDataColumn in parentElement.ChildNodes)
    {
        // Column names were encoded with EncodeLocalName when written, so names that are not valid
        // XML names come back here in their original form.
        string columnName = XmlConvert.DecodeName(xmlDataColumn.Name);
        string text = xmlDataColumn.InnerText;
        SetDataRowValue(dataRow, columnName, text);
    }

    // The row is added before AcceptChanges, because accepting changes on a row that is not in a
    // table has no effect.
    dataTable.Rows.Add(dataRow);

    // Only write rows after an accept changes. 
    // This is because the server temporarily writes out rows on occasion
    // and we don't want all other rows to be updated then.
    // See the Table Trigger class for more details.

    // Only do this is newKeyValues is null to allow rolledback data to be reloaded.

    if (newKeyValues == null)
        dataRow.AcceptChanges();

    return dataRow;
}

/// <summary>
/// Read in a current data row (i.e. one where the data row has been changed from its original value)
/// </summary>
/// <param name="parentElement"></param>
/// <param name="dataRow"></param>
/// 
private void ReadBridevelCurrentDataRow(XmlElement parentElement, DataRow dataRow)
{
    foreach (XmlElement xmlDataColumn in parentElement.ChildNodes)
    {
        string columnName = XmlConvert.DecodeName(xmlDataColumn.Name);
        string text = xmlDataColumn.InnerText;
        SetDataRowValue(dataRow, columnName, text);
    }
}

/// <summary>
/// Set a dataset value from a text value based on the datacolumn data type
/// </summary>
/// <param name="dataRow"></param>
/// <param name="columnName"></param>
/// <param name="text"></param>
/// 
private void SetDataRowValue(DataRow dataRow, string columnName, string text)
{
    // The column doesn't exist, just return

    if (!dataRow.Table.Columns.Contains(columnName))
        return;

    DataColumn dataColumn = (DataColumn)dataRow.Table.Columns[columnName];

    // If we passed in new key values, then only use the passed values for the key.
    // Set all other values back just to null (useful for inserting records with an autonumber primary key)

    if (newKeyValues != null)
    {
        // Global is a tricky one. It's a null field, which is normally immutable - but is mutable for a new record.
        // It's the only one of these that AcceptChanges() will regard as changed and return into the changed table.
        // We need to set it to null so it resets back to a new dataset otherwise the Accept Changes() command
        // will return it back to the global table even though we've already saved it.

        // The rest of these we just set to null (or zero for the version). 
        // It doesn't seem to matter, but we do this anyway in case there's some obscure case when somehow
        // they get set to an empty dataset. This might be because they are extended properties?

        if (columnName == "RECORD_IDENTITY" || 
            columnName == "RECORD_CREATED" || 
            columnName == "RECORD_MODIFIED" || 
            columnName == "RECORD_USER" ||
            columnName == "RECORD_MODIFY_USER" || 
            columnName == "RECORD_VERSION")
        {
            dataRow[columnName] = DBNull.Value;
            return;
        }

        // For the rest of the items, set the text according to the new key values passed in

        int index = keys.IndexOf(columnName);
        if (index != -1 && index < newKeyValues.Length)
        {
            dataRow[columnName] = newKeyValues[index];
            return;
        }
    }

    // If the text length is zero, then the data value is always null.

    if (text.Length == 0)
    {
        dataRow[columnName] = DBNull.Value;
        return;
    }
    
    // Convert text string into data row object based on data column type

    switch (dataColumn.ColumnDataType)
    {
        case DataType.Character:
        case DataType.Enumerated:
            dataRow[columnName] = text;
            break;

        case DataType.Decimal:
            // decimal.Parse uses the invariant culture, as the writer does. int.Parse and
            // short.Parse use the current culture, while the writer uses the current culture
            // for these types too.
            dataRow[columnName] = decimal.Parse(text, CultureInfo.InvariantCulture);
            break;

        case DataType.Boolean:
            dataRow[columnName] = bool.Parse(text);
            break;

        case DataType.Integer:
            dataRow[columnName] = int.Parse(text);
            break;

        case DataType.Smallint:
            dataRow[columnName] = short.Parse(text);
            break;

        case DataType.Text:
            dataRow[columnName] = text;
            break;

        case DataType.Datetime:
        case DataType.Date:
        case DataType.Time:
            dataRow[columnName] = DateTime.ParseExact(text, "yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo);
            break;

        case DataType.Binary:
            dataRow[columnName] = System.Convert.FromBase64String(text);
            break;

        case DataType.NVarchar:
        case DataType.Bigint:
        case DataType.NText:
            break;

    }

}

/// <summary>
/// This overrides the DataSet ReadXMLSerializable method to read in a dataset.
/// </summary>
/// <param name="reader"></param>
/// 
protected override void ReadXmlSerializable(XmlReader reader)
{
    // IgnoreSchema loads data only into tables that already exist. Elements that match no table
    // are dropped.
    ReadXml(reader, XmlReadMode.IgnoreSchema);
}
/// <summary>
/// This overrides the original DataSet GetSchemaSerializable method 
/// to return a valid XML schema for this serialized dataset.
/// </summary>
/// <returns></returns>
protected override XmlSchema GetSchemaSerializable()
{
    using (MemoryStream stream = new MemoryStream())
    {
        // The schema is written to the stream and then rewound so that XmlSchema.Read can parse it
        // from the start.
        WriteXmlSchema(new XmlTextWriter(stream, null));
        stream.Position = 0;
        return XmlSchema.Read(new XmlTextReader(stream), null);
    }
}

/// <summary>
/// Don't serialized table stuff - not required as serializing the schema too
/// </summary>
/// <returns></returns>
protected override bool ShouldSerializeTables()
{
    // Tables and relations are left out of the standard serialization, because GetObjectData
    // already carries them inside the schema XML.
    return false;
}
protected override bool ShouldSerializeRelations()
{
    return false;
}
#endregion

#region Public properties

[Browsable(false)]
public ForeignDataRelations ForeignDataRelations
{
    get { return foreignDataRelations; }
}
[Browsable(false)]
public string DataspaceName
{
    get { return dataspaceName; }
    set { dataspaceName = value; }
}

[Browsable(false)]
public string DataspaceVersion
{
    get { return dataspaceVersion; }
    set { dataspaceVersion = value; }
}
#endregion
}
}
