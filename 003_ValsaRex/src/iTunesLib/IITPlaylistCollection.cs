namespace iTunesLib {
    
    
    /// <summary>
    /// An IITPlaylistCollection object is a group of IITPlaylist objects, returned by the Playlists property of IITSource.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("FF194254-909D-4437-9C50-3AAC2AE6305C")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITPlaylistCollection")]
    public interface IITPlaylistCollection : System.Collections.IEnumerable {
        
        /// <summary>
        /// The number of elements in the collection.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
        int Count {
            // The count can change between reads as playlists are added or removed.
            [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Returns the IITPlaylist object at the specified index. Since the index can change as playlists are added and deleted, it's best to use the index only to cycle through IITPlaylistCollection members, not to identify any particular one.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        IITPlaylist this[[System.Runtime.InteropServices.InAttribute()] int Index] {
            // DispID 0 makes this the default member. The index base is set by the COM server, not
            // by .NET, and the item at an index can change, so use it only for iteration.
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
