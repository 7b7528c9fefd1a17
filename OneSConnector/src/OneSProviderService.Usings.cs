using System.Linq.Expressions;
using Connector;
using Connector.Interfaces;
using DateTimeTools = OneSConnector.Tools.DateTimeTools;



namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
    }
}
