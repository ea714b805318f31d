// Stand-in for Unity's UnityEditor assembly: lets the tests and the example host (dalnedex-editor)
// reach the internal host hooks listed at the top of each file.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Dalnedex.Tests")]
[assembly: InternalsVisibleTo("dalnedex-editor")]
