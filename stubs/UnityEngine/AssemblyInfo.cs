// Stand-in for Unity's UnityEngine assembly: lets the editor stand-in, the tests and the example host
// reach the internal host hooks (HostLoop, HostInput, TextSerializer).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityEditor")]
[assembly: InternalsVisibleTo("Dalnedex.Tests")]
[assembly: InternalsVisibleTo("dalnedex-editor")]
