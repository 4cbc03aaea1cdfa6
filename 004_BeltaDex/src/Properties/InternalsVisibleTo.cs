using System.Runtime.CompilerServices;

// The tests build the container with Program.BuildContainer() and point Properties.Settings at the stand-in.
[assembly: InternalsVisibleTo("Tests")]
