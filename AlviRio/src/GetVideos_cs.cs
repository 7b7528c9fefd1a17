/*
 * Business service for a GET_VIDEOS request, where DataObjectType and ServicedComponentType name
 * GetVideosDataService and GetVideosServicedComponent as the classes that carry it out. Prepare
 * and Execute hand off to the base invoke methods, and NewInputRow adds the request row.
 */
namespace AlviRio
{
    using System;
    using System.Data;
    using System.ComponentModel;
    
    using Bridevel.Data;
    using Bridevel.BusinessLogic;
    using Bridevel.DataLogic;

    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetVideos : BusinessService
    {
        public GetVideos()
        {
        }

        public GetVideos(string databaseInstanceName) 
            : base(databaseInstanceName)
        {
        }


        public override Type DataObjectType { get { return typeof(GetVideosDataService); } }


        public override Type ServicedComponentType { get { return typeof(GetVideosServicedComponent); } }


        public virtual void Prepare()
        {
            this.InvokePrepare();
        }


        public virtual void Execute()
        {
            this.InvokeExecute();
        }


        /// <summary>
        /// Adds one GET_VIDEOS row carrying only ENTRY_NO; calling it again adds another row rather
        /// than replacing the first.
        /// </summary>
        public virtual Bridevel.Data.DataRow NewInputRow(int entryNo)
        {
            System.Data.DataRow inputRow;

            inputRow = this.Tables["GET_VIDEOS"].NewRow();

            inputRow["ENTRY_NO"] = entryNo;

            this.Tables["GET_VIDEOS"].Rows.Add(inputRow);

            return (Bridevel.Data.DataRow)inputRow;
        }
    }



    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetVideosServicedComponent : ServicedService
    {
        /// <summary>
        /// The serviced route resolves to the same data service type as the business service.
        /// </summary>
        public override Type DataObjectType { get { return typeof(GetVideosDataService);} }

        public GetVideosServicedComponent()
        {
        }
    }
}
