namespace iTunesLib {
    
    
    /// <summary>
    /// An IITLibraryPlaylist object represents the music library playlist.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("53AE1704-491C-4289-94A0-958815675A3D")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITLibraryPlaylist")]
    public interface IITLibraryPlaylist : IITPlaylist {
        
        /// <summary>
        /// Adds a file (i.e. "C:\My Documents\My Song.mp3") to the library and returns the track that was created.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610874880)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        IITOperationStatus AddFile([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string filePath);
    }
}
