namespace iTunesLib {
    
    
    /// <summary>
    /// The music player's application object, created through COM from its class id. Only the
    /// members the import calls are declared.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("9DD6680B-3EDC-40DB-A771-E6FE4832E34A")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.iTunesApp")]
    public interface iTunesApp {
        
        /// <summary>
        /// Returns a collection of music sources (music library, CD, device, etc.).
        /// </summary>
        IITSourceCollection Sources {
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Creates a new playlist in the main library.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        IITPlaylist CreatePlaylist([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string playlistName);
        
        /// <summary>
        /// Returns the main library playlist in the main library source.
        /// </summary>
        IITLibraryPlaylist LibraryPlaylist {
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
