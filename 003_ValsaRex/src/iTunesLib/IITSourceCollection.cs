namespace iTunesLib {
    
    
    /// <summary>
    /// An IITSourceCollection object is a group of IITSource objects, returned by the Sources property of IITObject.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("2FF6CE20-FF87-4183-B0B3-F323D047AF41")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITSourceCollection")]
    public interface IITSourceCollection : System.Collections.IEnumerable {
        
        /// <summary>
        /// The number of elements in the collection.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
        int Count {
            // Read each time; it is not cached on the .NET side.
            [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Returns the IITSource object at the specified index. Since the index can change as sources are added or deleted, it's best to use the index only to cycle through IITSourceCollection members, not to identify any particular one.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        IITSource this[[System.Runtime.InteropServices.InAttribute()] int Index] {
            // The default member (DispID 0). Index values are not stable identifiers for a source.
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
