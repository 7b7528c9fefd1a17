/*
 * Runs a free-form SQL command and keeps the result set for browsing. BrowseQuery holds the
 * command text, start record and maximum record count. Setting any of these, or a new database
 * instance name, reruns the query at once unless execution is suspended. Execute gets a data
 * service, either locally through DataObject.Create or a RemoteQueryServicer when remoting is
 * requested. It passes the session instance name and the command to that service, replaces the
 * held dataset and raises the view-changed event. BrowseQueryDataService fills a single "BROWSE"
 * table and supports only the unparameterized call.
 */
using System;
using System.Data;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace AlviRio
{
  [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
  public class BrowseQuery : Bridevel.BusinessLogic.BusinessService
  {
    string commandText;
    int startRecord;
    int maxRecords;
    /// <summary>
    /// While true, the property setters store their values without running the query.
    /// </summary>
    bool suspendExecute;

    // *** Construction ***
    public BrowseQuery() {
    }

    public BrowseQuery(string databaseInstanceName) : base(databaseInstanceName) {
    }

    // *** Polymorphism ***

    public override Type DataObjectType {
      get { return typeof(BrowseQueryDataService); }
    }

    public override IDataService CreateDataObject() {

      if (!BusinessObject.RemotingRequested)
        return (IDataService)DataObject.Create(DataObjectType);
      else
        return (IDataService)new RemoteQueryServicer();
    }

    public void SuspendExecute() {
      suspendExecute = true;
    }

    /// <summary>
    /// Pair this with SuspendExecute so that several properties can be set with a single run at the
    /// end. This method always runs Execute, even if nothing changed.
    /// </summary>
    public void ResumeExecute() {
      suspendExecute = false;
      Execute();
    }

    [DefaultValue(null)]
    public virtual string CommandText {
      get { return commandText; }
      set {
        commandText = value;
        if (!suspendExecute)
          Execute();
      }
    }

    // *** Attributes ***

    public override string DatabaseInstanceName {
      get { return base.DatabaseInstanceName; }
      set { 
        // Unlike the other setters, this one reruns the query only when the value actually
        // differs.
        if (base.DatabaseInstanceName != value) {
          base.DatabaseInstanceName = value;
          if (!suspendExecute)
            Execute();
        }
      }
    }

    [DefaultValue(0)]
    public virtual int StartRecord {
      get { return startRecord; }
      set {
        startRecord = value;
        if (!suspendExecute)
          Execute();
      }
    }

    [DefaultValue(0)]
    public virtual int MaxRecords {
      get { return maxRecords; }
      set {
        maxRecords = value;
        if (!suspendExecute)
          Execute();
      }
    }

    // *** Methods ***

    public virtual void Execute(string commandText, int startRecord, int maxRecords) {

      // The fields are written directly, bypassing the setters, so the query runs exactly once
      // whatever the suspend state.
      this.commandText = commandText;
      this.startRecord = startRecord;
      this.maxRecords = maxRecords;
      Execute();
    }

    public virtual void Execute() {

      // Returns without doing anything when the command or the instance name is null or empty, and
      // the previous dataset is kept.
      if (commandText == null || commandText.Length == 0 || databaseInstanceName == null || databaseInstanceName.Length == 0)
        return;
      // At design time the database is opened locally, with the instance name passed for all three
      // arguments.
      if (DesignMode)
        Bridevel.Data.Dbms.OpenLocal(databaseInstanceName, databaseInstanceName, databaseInstanceName);
      Bridevel.Data.DataSet dataSet = ((IDataQueryService)CreateDataObject()).Execute(SessionInstanceName(databaseInstanceName), commandText, startRecord, maxRecords);
      // The old dataset is disposed only after a new one has been returned, so an Execute that
      // throws leaves the previous result in place.
      if (this.dataSet != null)
        this.dataSet.Dispose();
      this.dataSet = dataSet;
      OnViewChanged(EventArgs.Empty);
    }

    /// <summary>
    /// The body is empty, so no schema is loaded up front and the data comes only from Execute.
    /// </summary>
    protected override void LoadDefaultSchema() {
    }

  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public class BrowseQueryDataService : DataService, IDataQueryService
  {
    public BrowseQueryDataService() {
    }

    // IDataQueryService methods

    public Bridevel.Data.DataSet Execute(string databaseInstanceName, string sqlCommand, int startRecord, int maxRecords) {

      Bridevel.Data.DataSet dataSet = new Bridevel.Data.DataSet();

      // The instance name is stored on the service before the query is created.
      this.databaseInstanceName = databaseInstanceName;

      Bridevel.Data.Query query = NewQuery();

      try {
        query.Prepare(sqlCommand);
        // The start and maximum record values are passed through unchanged to FillDataSet.
        query.FillDataSet(dataSet, "BROWSE", startRecord, maxRecords);
      }
      finally {
        query.Dispose();
      }

      return dataSet;
    }

    /// <summary>
    /// The parameterized form is not supported and always throws NotSupportedException.
    /// </summary>
    Bridevel.Data.DataSet IDataQueryService.Execute(string databaseInstanceName, Bridevel.Data.DataSet dataSet, string tableName
      , string sqlCommand, object[] parameterValues, int startRecord, int maxRecords) {
      throw new NotSupportedException();
    }

  }
}
