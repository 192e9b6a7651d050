/*
 * Declares for COM interop the string properties of a track that is backed by a file or an audio
 * CD, each readable and writable. ComImport together with TypeIdentifier makes it an embedded
 * interop type, matched to the COM interface by scope GUID and type name, while the Guid attribute
 * gives the interface ID. No managed code implements these members; each call goes to the COM
 * object, and strings cross that boundary as BSTRs.
 */
namespace iTunesLib {
    
    
    /// <summary>
    /// An IITFileOrCDTrack object corresponds to a track associated with an audio file or an audio CD. It contains properties specific to file and CD tracks.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("00D7FE99-7868-4CC7-AD9E-ACFD70D09566")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib.IITFileOrCDTrack")]
    public interface IITFileOrCDTrack : IITTrack {
        
        /// <summary>
        /// The name of the track.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
        string Name {
            // The getter's result is marshaled back as a BSTR, and InternalCall means the runtime,
            // not managed code, supplies the body.
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            // InAttribute marks the new value as flowing only into the COM object; the value is
            // passed as a BSTR.
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
        
        /// <summary>
        /// Late-bound IDispatch callers find a member by its dispatch ID. Each accessor repeats its
        /// property's ID, so a change to that ID has to be made in all three places.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809349)]
        string Album {
            [System.Runtime.InteropServices.DispIdAttribute(1610809349)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(1610809349)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
        
        /// <summary>
        /// Early-bound calls through a dual interface use vtable slots assigned in declaration
        /// order, so inserting, removing or reordering properties or accessors shifts later calls
        /// onto the wrong native methods.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809351)]
        string Artist {
            [System.Runtime.InteropServices.DispIdAttribute(1610809351)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(1610809351)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
        
        /// <summary>
        /// Location uses the same dispatch ID as AddFile in IITLibraryPlaylist. Dispatch IDs are
        /// scoped to each interface, so the match causes no clash.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610874880)]
        string Location {
            [System.Runtime.InteropServices.DispIdAttribute(1610874880)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(1610874880)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
        
        /// <summary>
        /// AlbumArtist holds the last slot here, so a property added later goes after it to leave
        /// every earlier slot in place.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610874906)]
        string AlbumArtist {
            [System.Runtime.InteropServices.DispIdAttribute(1610874906)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(1610874906)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
    }
}
