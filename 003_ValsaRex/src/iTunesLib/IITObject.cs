namespace iTunesLib {
    
    
    /// <summary>
    /// The IITObject interface is the base of the music player's sources, playlists and tracks.
    /// None of its own members is called here, so none is declared.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("9FAB0E27-70D7-4E3A-9965-B0C8B8869BB6")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITObject")]
    public interface IITObject {
    }
}
