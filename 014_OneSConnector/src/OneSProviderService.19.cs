using System.Linq.Expressions;
using Connector;
using Connector.Interfaces;
using Connector.Interfaces.DTO;
using Connector.Interfaces.HRM.DTO;
using Connector.Models;
using DateTimeTools = OneSConnector.Tools.DateTimeTools;



namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
    }
}
