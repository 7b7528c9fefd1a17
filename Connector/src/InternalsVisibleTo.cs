using System.Runtime.CompilerServices;

// ConnectorWorker.Run over given streams, for the protocol tests
[assembly: InternalsVisibleTo("Tests")]
