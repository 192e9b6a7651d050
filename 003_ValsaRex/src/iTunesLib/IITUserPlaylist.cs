/*
 * Declares for COM interop a user-defined playlist that extends IITPlaylist with its track
 * collection and a method for adding a file. That method returns an IITOperationStatus, whose
 * Tracks list the tracks the add produced and may be empty. The interface is embedded and matched
 * by GUID and type identifier.
 */
namespace iTunesLib {
    
    
    /// <summary>
    /// An IITUserPlaylist object represents a user-defined playlist.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("0A504DED-A0B5-465A-8A94-50E20D7DF692")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITUserPlaylist")]
    public interface IITUserPlaylist : IITPlaylist {
        
        /// <summary>
        /// Only a getter is declared, so the property is read-only, and each read is a call to the
        /// COM object that returns a collection to be indexed or enumerated.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809358)]
        IITTrackCollection Tracks {
            // The result comes back as an interface pointer, which the runtime wraps; InternalCall
            // means there is no managed body.
            [System.Runtime.InteropServices.DispIdAttribute(1610809358)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Adds a file (i.e. "C:\My Documents\My Song.mp3") to the user playlist and returns the track that was created.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610874880)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        IITOperationStatus AddFile([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string filePath);
    }
}
