namespace OneSConnector.HRM
{
    public static partial class OneSHRM
    {
    }
}
