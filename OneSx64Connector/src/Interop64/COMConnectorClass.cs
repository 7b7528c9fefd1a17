// The pieces of the V8x.COMConnector interop that the embedded (NoPIA) declarations lack: the
// base interface IV8COMConnector2, the coclass interface COMConnector that `new COMConnector()`
// and the casts name, and its coclass. In this build the coclass is the 1C connector stand-in
// (stubs/OneSCom, V8COMConnector.Connect); for a real 1C platform it is the registered COM class
// with the CLSID below ([ComImport] class), which is Windows-only.

namespace Interop64.V85
{
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("7E4810B0-296A-4EB2-9B76-6A066E94E7B7")]
    [TypeIdentifier]
    public interface IV8COMConnector2
    {
        [DispId(11)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Connect([In][MarshalAs(UnmanagedType.BStr)] string connectString);
    }

    [ComImport]
    [Guid("2FF2245E-C604-45BD-AC16-19B1F64BD9A4")]
    [CoClass(typeof(COMConnectorClass))]
    public interface COMConnector : IV8COMConnector3
    {
    }

    [Guid("BBAB44B3-6C80-43B1-AFEC-3094B12122BE")]
    public class COMConnectorClass : OneSCom.V8COMConnector, COMConnector
    {
    }
}

namespace Interop64.V83
{
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("3AE918E2-AAA7-4C0E-8B3A-4C6E1A694DB5")]
    [TypeIdentifier]
    public interface IV8COMConnector2
    {
        [DispId(11)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Connect([In][MarshalAs(UnmanagedType.BStr)] string connectString);
    }

    [ComImport]
    [Guid("2FF2245E-C604-45BD-AC16-19B1F64BD9A4")]
    [CoClass(typeof(COMConnectorClass))]
    public interface COMConnector : IV8COMConnector3
    {
    }

    [Guid("181E893D-73A4-4722-B61D-D604B3D67D47")]
    public class COMConnectorClass : OneSCom.V8COMConnector, COMConnector
    {
    }
}
