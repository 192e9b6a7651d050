/*
 * Declares for COM interop the basic playlist interface, with one read-write string property
 * holding the playlist name. IITUserPlaylist and IITLibraryPlaylist both derive from it. As an
 * embedded interop type, it is matched to the COM interface by its GUID and type identifier.
 */
namespace iTunesLib {
    
    
    /// <summary>
    /// An IITPlaylist object represents the basic properties of a playlist in iTunes.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("3D5E072F-2A77-4B17-9E73-E03B77CCCCA9")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITPlaylist")]
    public interface IITPlaylist : IITObject {
        
        /// <summary>
        /// The name of the playlist.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
        string Name {
            // The name comes back as a BSTR under dispatch ID 1610743809, the same ID that
            // IITFileOrCDTrack gives its own Name.
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            // Setting the name passes a BSTR into the COM object, and the runtime supplies the
            // body.
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
    }
}
