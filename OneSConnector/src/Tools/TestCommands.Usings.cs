using System.Runtime.CompilerServices;
using Connector;
using Connector.Interfaces;
using OneSConnector.HRM;

namespace OneSConnector.Tools
{
    public partial class TestCommands
    {
    }
}
