// Lets the test project (tests/Tests.csproj, assembly "Tests") reach the module's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
