// The client's WPF-free rules are tested from tests/ClientTests.cs.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
