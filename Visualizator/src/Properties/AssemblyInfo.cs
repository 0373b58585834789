using System.Reflection;

// The build and revision stars give the build date that the About window shows.
[assembly: AssemblyVersion("1.0.*")]
