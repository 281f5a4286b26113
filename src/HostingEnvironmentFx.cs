/*
 * Builds a runtime description string from two sources. The first is the leading words of
 * RuntimeInformation.FrameworkDescription, up to the first word that starts with a digit. The
 * second is the shared-framework version, read from the file path of the assembly that defines
 * GCSettings. GetNetCoreVersion returns null when that path has no Microsoft.NETCore.App segment
 * followed by a version segment and a file name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;

namespace syntax.ObjectFx
{
    public static class HostingEnvironmentFx
    {
        public static string GetFrameworkDescription()
        {
            string[] frameworkDescriptionParts = RuntimeInformation.FrameworkDescription.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            for (; i < frameworkDescriptionParts.Length; i++)
            {
                // Stops at the first word starting with a digit, so for ".NET Core 4.6.27" i ends
                // at 2 and only ".NET Core" is kept.
                if (char.IsDigit(frameworkDescriptionParts[i][0]))
                {
                    break;
                }
            }
            string frameworkName = string.Join(" ", frameworkDescriptionParts, 0, i);
            // string.Join treats a null version as an empty string, so the result then ends with
            // the name followed by a single space.
            return string.Join(" ", new[] { frameworkName.Trim(), GetNetCoreVersion() });
        }

        public static string GetNetCoreVersion()
        {
            // Gets the path of the System.Runtime assembly, which should be something like:
            //	Windows: C:\Program Files\dotnet\shared\Microsoft.NETCore.App\2.0.0\System.Private.CoreLib.dll
            //	Unix: /usr/share/dotnet/shared/Microsoft.NETCore.App/2.0.0/System.Private.CoreLib.dll
            string[] assemblyPath = typeof(GCSettings).GetTypeInfo().Assembly.CodeBase.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

            // Find the shared framework version by looking for the directory under Microsoft.NETCore.App,
            // then taking the next segment as the version.
            int netCoreAppIndex = Array.IndexOf(assemblyPath, "Microsoft.NETCore.App");

            // The segment must not be first and must be followed by at least two more segments
            // (the version and the file name); for [..., "Microsoft.NETCore.App", "2.0.0",
            // "System.Private.CoreLib.dll"] this returns "2.0.0".
            if (netCoreAppIndex > 0 && netCoreAppIndex < assemblyPath.Length - 2)
            {
                return assemblyPath[netCoreAppIndex + 1].Trim();
            }

            // Reached for any path without that layout.
            return null;
        }
    }
}
