using System.Runtime.CompilerServices;

// The tests reach the library's internal classes (the colour file manager and others) as the library does.
[assembly: InternalsVisibleTo("DentalHelperLib.Tests")]
