namespace iTunesLib {
    
    
    /// <summary>
    /// An IITTrackCollection object is a group of IITTrack objects that appear in a playlist.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("755D76F1-6B85-4CE4-8F5F-F88D9743DCD8")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITTrackCollection")]
    public interface IITTrackCollection : System.Collections.IEnumerable {
        
        /// <summary>
        /// The number of elements in the collection.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
        int Count {
            // Can be zero, for example in the status after AddFile.
            [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Returns the IITTrack object at the specified index. Since the index can change as tracks are added and deleted, it's best to use the index only to cycle through IITTrackCollection members, not to identify any particular one.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        IITTrack this[[System.Runtime.InteropServices.InAttribute()] int Index] {
            // The default member. Indexes shift as tracks change, so use them only while
            // iterating.
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
