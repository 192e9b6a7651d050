namespace iTunesLib {
    
    
    /// <summary>
    /// An IITSource object contains properties and methods that apply to a music source.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("AEC1C4D3-AEF1-4255-B892-3E3D13ADFDF9")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITSource")]
    public interface IITSource : IITObject {
        
        /// <summary>
        /// The collection of playlists associated with this source.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809347)]
        IITPlaylistCollection Playlists {
            // Returns a COM collection; each access may give a new wrapper object.
            [System.Runtime.InteropServices.DispIdAttribute(1610809347)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
