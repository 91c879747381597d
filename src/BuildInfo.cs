/*
 * Stamps the assembly and file version from one shared constant and hides the assembly's types
 * from COM.
 */
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: ComVisible(false)]

[assembly: AssemblyVersion(BelviNo.BuildInfo.Version)]
[assembly: AssemblyFileVersion(BelviNo.BuildInfo.Version)]

namespace BelviNo
{
    internal static class BuildInfo
    {
        public const string Version = "0.3.2";
    }
}
