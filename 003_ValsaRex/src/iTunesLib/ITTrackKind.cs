namespace iTunesLib {
    
    
    /// <summary>
    /// The values that may be returned by the Kind property of IITTrack.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("ACA133C5-4697-4D5F-98B1-D9881B85FE98")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.ITTrackKind")]
    public enum ITTrackKind {
        
        /// <summary>
        /// The values must match the numbers in the COM type library, because the enum is marshaled
        /// as an integer.
        /// </summary>
        ITTrackKindUnknown = 0,
        
        /// <summary>
        /// File tracks, together with CD tracks, are the kinds that expose IITFileOrCDTrack.
        /// </summary>
        ITTrackKindFile = 1,
        
        ITTrackKindCD = 2,
        
        ITTrackKindURL = 3,

        ITTrackKindDevice = 4,

        ITTrackKindSharedLibrary = 5
    }
}
