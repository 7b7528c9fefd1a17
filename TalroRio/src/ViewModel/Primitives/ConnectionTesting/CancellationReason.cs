/*
 * Tells apart cancellation by the user from cancellation after a timeout.
 */
namespace TalroRio.ViewModel.Primitives.ConnectionTesting
{
    public enum CancellationReason
    {
        CancelledByUser,
        TimeoutExceeded
    }
}
