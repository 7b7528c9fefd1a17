using System.Runtime.CompilerServices;
using Connector;
using Connector.Entities;
using Connector.Exceptions;
using Connector.Interfaces;
using OneSConnector.General;
using OneSConnector.HRM;

namespace OneSConnector.Tools
{
    public partial class TestCommands
    {
    }
}
