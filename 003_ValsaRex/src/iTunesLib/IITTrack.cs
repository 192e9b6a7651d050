namespace iTunesLib {
    
    
    /// <summary>
    /// An IITTrack object defines an individual track independent of the types of its source files or the playlists it may belong to. Properties and methods that are specific to file or CD types are defined in the IITFileOrCDTrack interface.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("4CB0915D-1E54-4727-BAF3-CE6CC9A225A1")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITTrack")]
    public interface IITTrack : IITObject {
        
        /// <summary>
        /// The kind of track (i.e. file, cd, etc).
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809347)]
        ITTrackKind Kind {
            // Check Kind before casting; only file and CD tracks support IITFileOrCDTrack.
            [System.Runtime.InteropServices.DispIdAttribute(1610809347)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
