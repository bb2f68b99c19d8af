// Stand-in for COM class activation, which this platform lacks: GetTypeFromCLSID finds the class
// of this library that carries the CLSID as its [Guid] (the COM classes the code creates are
// stood in for here), so Activator.CreateInstance makes it. It is declared in its callers'
// namespace so that it is found before System.Runtime.InteropServices.Marshal.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyneZo
{
    internal static class Marshal
    {
        public static Type GetTypeFromCLSID(Guid clsid)
        {
            return typeof(Marshal).Assembly.GetTypes().First(t => t.IsClass &&
                t.GetCustomAttributes(typeof(GuidAttribute), false).Cast<GuidAttribute>().Any(g => new Guid(g.Value) == clsid));
        }
    }
}
