using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    /// <summary>
    /// Action applied to a task; zero, the default, means do nothing.
    /// </summary>
    public enum TaskAction
    {
        // Summary:
        //     Do nothing
        DoNothing = 0,
        // Summary:
        //     Close task
        Close = 1,
        // Other names callers use for the same values.
        NoAction = DoNothing,
        CloseTask = Close,
        ChangeStatus = Close,
    }
}
