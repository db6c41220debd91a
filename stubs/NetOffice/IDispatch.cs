// Stand-in for NetOffice's IDispatch, which ComUtils.ComHelper casts a COM object to: the
// standard OLE Automation interface as a COM import, declared up to GetTypeInfo, the one
// member ComHelper calls.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetOffice
{
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDispatch
    {
        void GetTypeInfoCount(out int count);

        void GetTypeInfo(int iTInfo, int lcid, out ITypeInfo typeInfo);
    }
}
