/*
 * Declares, in four versioned namespaces, a COM interface that extends IV8COMConnector2 and hides
 * its Connect with one that takes the connection string as a BSTR and returns the connection as an
 * IDispatch object. The V85, V83 and V82 copies share one interface GUID and V81 has its own.
 * TypeIdentifier with the Guid makes each local declaration type-equivalent to the registered
 * interface that has that GUID.
 */
using System.Runtime.InteropServices;

namespace Interop86.V85
{
    [ComImport()]
    [TypeIdentifier()]
    [Guid("2FF2245E-C604-45BD-AC16-19B1F64BD9A4")]
    public interface IV8COMConnector3 : IV8COMConnector2
    {
        /// <summary>
        /// DispId 11 fixes the dispatch identifier that late-bound calls to Connect use.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(11)]
        new object Connect([MarshalAs(UnmanagedType.BStr), In] string connectString);
    }
}

namespace Interop86.V83
{
    [ComImport()]
    [TypeIdentifier()]
    [Guid("2FF2245E-C604-45BD-AC16-19B1F64BD9A4")]
    public interface IV8COMConnector3 : IV8COMConnector2
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(11)]
        new object Connect([MarshalAs(UnmanagedType.BStr), In] string connectString);
    }
}

namespace Interop86.V82
{
    [ComImport()]
    [TypeIdentifier()]
    [Guid("2FF2245E-C604-45BD-AC16-19B1F64BD9A4")]
    public interface IV8COMConnector3 : IV8COMConnector2
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(11)]
        new object Connect([MarshalAs(UnmanagedType.BStr), In] string connectString);
    }
}

namespace Interop86.V81
{
    [ComImport]
    [TypeIdentifier]
    [Guid("34F0C2E4-7145-47C1-A49E-2D0A5B4139B8")]
    public interface IV8COMConnector3 : IV8COMConnector2
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(11)]
        new object Connect([In, MarshalAs(UnmanagedType.BStr)] string connectString);
    }
}
