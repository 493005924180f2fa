/*
 * Holds the assembly version string that the assembly attribute applies, plus a client version of
 * zero.
 */
using System;
using System.Runtime.InteropServices;

[assembly: System.Reflection.AssemblyVersion(AlroNix.ultVersion.strAssemblyVersion)]

namespace AlroNix
{
    [ComVisibleAttribute(false)]
    public class ultVersion
    {
        public const string strAssemblyVersion = "7.0.1.0";
        public const Int32 ClientVersion = 0;
    }
}
