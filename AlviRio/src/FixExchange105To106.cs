/*
 * Client-side transaction that names FixExchange105To106DataTransaction as its data object and
 * FixExchange105To106ServicedComponent as its serviced component. Prepare and Save only forward to
 * the base class, so whatever the transaction does is carried out by those named types.
 */
namespace AlviRio
{
    using Bridevel.BusinessLogic;
    using System;
    using System.ComponentModel;

    [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
    public class FixExchange105To106 : BusinessTransaction
    {
        public FixExchange105To106()
        {
        }

        public FixExchange105To106(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override System.Type DataObjectType
        {
            get
            {
                return typeof(FixExchange105To106DataTransaction);
            }
        }

        public override System.Type ServicedComponentType
        {
            get
            {
                return typeof(FixExchange105To106ServicedComponent);
            }
        }

        public virtual void Prepare()
        {
            base.InvokePrepare();
        }

        public virtual void Save()
        {
            base.InvokeSave();
        }
    }
}
