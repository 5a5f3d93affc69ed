/*
 * COM desktop interop that creates a capture item from a window handle or a monitor handle.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.Devices.Display;

namespace MelneVia.Interop;

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// Returns a raw pointer for the given iid; the caller wraps it, then releases it.
        /// </summary>
        IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
        IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
    }
