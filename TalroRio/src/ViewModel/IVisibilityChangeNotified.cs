using System.Threading.Tasks;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// A VM that needs to be notified when it's shown from the parent VM.
    /// </summary>
    interface IVisibilityChangeNotified
    {
        /// <summary>
        /// The VM has been activated.
        /// </summary>
        Task ActivateAsync();
    }
}
