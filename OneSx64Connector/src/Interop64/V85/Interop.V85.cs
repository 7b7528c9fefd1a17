// ReSharper disable All
namespace Interop64.V85
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Shares its GUID with the V83 declaration, so both name one COM interface.
    /// </summary>
    [ComImport]
    [Guid("2FF2245E-C604-45BD-AC16-19B1F64BD9A4")]
    [TypeIdentifier]
    public interface IV8COMConnector3 : IV8COMConnector2
    {
        /// <summary>
        /// Connect is reached through dispatch ID 11, and its IDispatch result becomes the dynamic
        /// Connection in OneSx64Connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(11)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Connect([In][MarshalAs(UnmanagedType.BStr)] string connectString);
    }
}
