// The tests see the app's internals. (GenerateAssemblyInfo is off in Directory.Build.props, so the
// csproj's InternalsVisibleTo item is not emitted; this attribute stands in for it.)
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
