/*
 * Exposes the ole32 CoCreateGuid function, which fills the referenced Guid and returns an HRESULT
 * status code.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace Calsatec.AddIn
{
    internal static class NativeMethods
    {
        [DllImport("ole32.dll", SetLastError=true)]
        public static extern int CoCreateGuid(ref Guid pguid);
    }
}
