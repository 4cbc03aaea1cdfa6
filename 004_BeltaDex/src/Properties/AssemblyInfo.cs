using System.Runtime.CompilerServices;

// The tests build the program's container (Program.BuildContainer) and set its settings.
[assembly: InternalsVisibleTo("Tests")]
