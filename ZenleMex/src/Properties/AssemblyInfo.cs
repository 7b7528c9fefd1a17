using System.Runtime.CompilerServices;

// The test project checks the rules of the service's internal managers.
[assembly: InternalsVisibleTo("Tests")]
