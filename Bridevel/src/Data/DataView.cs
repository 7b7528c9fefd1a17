using System;
using System.CodeDom;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Data;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using Bridevel.BusinessLogic;
namespace Bridevel.Data
{

/// <summary>
/// Design-time code generation goes through DataViewSerializer, which appends a RefreshData call
/// after the generated property assignments so the view is bound to its table when the form loads.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never), DesignerSerializer(typeof( DataViewSerializer ), typeof( CodeDomSerializer ))]
public class DataView : System.Data.DataView, ISupportInitialize
{
    object dataSource;
    string tableName;
    bool initializing;

    public DataView() : base()
    {
    }

    public DataView(DataTable dataTable) : base(dataTable)
    {

    }

	// This dispose function is intended to ensure that if the grid
	// is deleted, therefore deleting all of its children, that we
	// remove our event handler so that when the grid is deleted 
	// dangling references are not left to this view.
    protected override void Dispose(bool disposing)
    {
		// The base view is disposed first and the ViewChanged handler is removed afterwards; both
		// steps run only when disposing is true.
		base.Dispose( disposing );
        if ( disposing )
        {
            // Unhooking from the business object stops it from holding a reference to this view
            // after disposal.
            UnsetTable();
        }
    }

	// These functions are here so that setting of 
	// properties in code are deferred until after all
	// of the properties are set.  This is necessary as 
	// we need to set TableName and DataSource before
	// we can set the Table for the view.
	void ISupportInitialize.BeginInit()
	{
		this.initializing = true;
	}

    void ISupportInitialize.EndInit()
    {
		// EndInit without a matching BeginInit does nothing, so a second EndInit does not raise
		// Initialize again or rebind.
		if ( this.initializing )
		{
			this.initializing = false;
			// Initialize is raised before SetTable so handlers can prepare the business object
			// before its table is looked up.
			this.OnInitialize(new System.EventArgs());
			this.SetTable();
		}
    }

	// This event allows the user code to prepare the main object
	// immediately before the refresh.
	public event EventHandler Initialize;

	protected virtual void OnInitialize(EventArgs e)
	{
        if (Initialize != null)
            Initialize(this, e);
	}

	// Setting the table precisely is unsupported.  The
	// user must set DataSource and TableName for the grid.
    [Browsable (false)]
    public new System.Data.DataTable Table
    {
        get
        {
            return base.Table;
        }
        set
        {
            base.Table = value;
        }
    }

	// By setting this to the object that will be returned as the description,
	// a ListBox or ComboBox will not be filled with the table names.  Only
	// the datasource names will be filled in.
	[DefaultValue ((string) null),
	TypeConverter ("System.Windows.Forms.Design.DataSourceConverter, System.Design, System.Design, Version=1.0.3300.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"),
	Description ("Determines the source of the table to associate with the view."),
	Category ("Data")]
	public virtual object DataSource
	{
		get 
		{
			return this.dataSource;
		}
		set 
		{
			// Assigning the same reference again is a no-op and does not rebind.
			if ( this.dataSource != value )
			{
				this.UnsetTable();
				this.dataSource = value;

				// While inside BeginInit and EndInit the table is not resolved, because DataSource
				// and TableName may be assigned in either order.
				if ( !this.initializing )
				{
					this.SetTable();
				}
			}
		}
	}

    [ DefaultValue ((string) null),
    Description ("Table name within datasource that contains the data to be viewed."),
    Editor("System.Windows.Forms.Design.DataMemberListEditor, System.Design, Version=1.0.3300.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(UITypeEditor))]
    public string TableName
    {
        get
        {
            return this.tableName;
        }
        set
        {
            // Uses string equality, so assigning an equal name does not rebind.
            if ( this.tableName != value )
            {
                this.tableName = value;

                if ( !this.initializing )
                {
                    this.SetTable();
                }
            }
        }
    }

	// Even though the DataSet knows that a member has been 
	// modified, it doesn't communicate that to the view.  We need to
	// make sure that the table is reset, even if its the same
	// table.
	public void RefreshData()
	{
		// Rebinds even when the source and name are unchanged, because the base view does not pick
		// up a replaced table on its own.
		this.SetTable();
	}

	// Look for the table and configure it if possible
	void SetTable()
	{
		// The old subscription is always removed first, so repeated calls never add a second
		// handler.
		UnsetTable();

		// A null source, a null name or an empty name leaves the previous Table in place and
		// leaves the view unsubscribed.
		if ( this.dataSource != null && 
		         this.tableName != null &&
		         this.tableName.Length > 0 )
		{
		    // Only a BusinessObject source is resolved; any other source leaves Table unchanged.
		    if (this.dataSource is BusinessObject)
		    {
		        BusinessObject businessObject = (BusinessObject)this.dataSource;
		        DataTable table = (DataTable)businessObject.Tables[this.tableName];
		        // If the name is not found, the view keeps its previous table and does not
		        // subscribe.
		        if (table != null)
		        {
		            this.Table = table;
		            businessObject.ViewChanged += this.BusinessObject_ViewChanged;
		        }
		    }
		}
	}

	// Remove all attachments to a previous table
	void UnsetTable()
	{
	    if (this.dataSource is BusinessObject)
	    {
	        ((BusinessObject)this.dataSource).ViewChanged -= this.BusinessObject_ViewChanged;
	    }
	}

	// We need to set the table directly instead of through the
	// SetTable() method so that other attached objects don't
	// get confused.  In other words, if we are attached to a dataset and control
	// then the control may attach to the view causing a chain of events
	// to start and effectively removing the view's connection to the dataset
	void BusinessObject_ViewChanged(object sender, EventArgs e)
	{
	    // Assigns Table directly instead of calling SetTable so the subscription stays intact. The
	    // lookup may return null, which would clear the view's table.
	    DataTable table = (DataTable)((BusinessObject)this.dataSource).Tables[this.tableName];
	    this.Table = table;
	}
}

class DataViewSerializer : CodeDomSerializer
{
    public override object Serialize(IDesignerSerializationManager manager, object value)
    {
        // Serialization is delegated to the serializer registered for System.Data.DataView. This
        // one only adds a statement to its output.
        object baseValue = ((CodeDomSerializer)manager.GetSerializer(typeof(DataView).BaseType, typeof(CodeDomSerializer))).Serialize(manager, value);

		//set the table even as the base serialize thinks there is nothing to do
        if ( baseValue is CodeStatementCollection )
		{
            CodeStatementCollection statements = (CodeStatementCollection)baseValue;   

            // The expression refers to this view in generated code, and RefreshData is invoked on
            // it.
            CodeExpression expression = SerializeToExpression(manager, value);

            if ( expression != null)
			{
                CodeMethodInvokeExpression method = new CodeMethodInvokeExpression(expression, "RefreshData");                
                // Added even when the base output has no statements, so generated code always
                // binds the table at load time.
                statements.Add(method);
            }
        }
        return baseValue;
    }

    public override object Deserialize(IDesignerSerializationManager manager, object codeObject)
    {
        // Deserialization is left entirely to the base view's serializer; the added RefreshData
        // call comes back as an ordinary method call.
        return ((CodeDomSerializer)manager.GetSerializer(typeof(DataView).BaseType, typeof(CodeDomSerializer))).Deserialize(manager, codeObject);
    }
}


}
