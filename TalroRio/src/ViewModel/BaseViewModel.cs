/*
 * Adds a Parent of type P, set only through the constructor, to the notifying base.
 */
namespace TalroRio.ViewModel
{
    internal class BaseViewModel<P> : NoParentBaseViewModel
    {
        public P Parent { get; private set; }

        public BaseViewModel(P parent)
        {
            Parent = parent;
        }

        public BaseViewModel()
        {
        }
    }
}
