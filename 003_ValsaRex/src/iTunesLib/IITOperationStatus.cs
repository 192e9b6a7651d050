namespace iTunesLib {
    
    
    /// <summary>
    /// The IITOperationStatus interface provides information about the result of commands that add tracks to a playlist. In the future, iTunes may choose to perform these operations asynchronously, so it is important to examine the contents of this object after the completion of the operation.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("206479C9-FE32-4F9B-A18A-475AC939B479")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITOperationStatus")]
    public interface IITOperationStatus {
        
        /// <summary>
        /// The tracks that are about to be added or have been added to the iTunes playlist. Note that this collection may be empty.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
        IITTrackCollection Tracks {
            // Read-only; it is exposed only through dispatch with interface marshaling.
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
