/*
 * Identifies a log source by type and id. Two senders are equal when both match, and every
 * instance returns the same hash code.
 */
namespace TalraVan.Logging
{
    public class LogSender
    {
        public SenderType Type { get; set; }
        public int Id { get; set; }

        public override bool Equals(object obj)
        {
            return Type == ((LogSender)obj).Type && Id == ((LogSender)obj).Id;
        }

        public override int GetHashCode()
        {
            return 1;
        }
    }
}
