/*
 * Registers a COM drop target on a native window, so OS file drags anywhere over it are accepted
 * as copies and their paths are passed to the static FilesDropped event. Register initialises OLE
 * and hands one DropTarget instance to RegisterDragDrop, keeping it in a static field. OLE then
 * calls DragEnter, DragOver and Drop on that object. Drop asks the data object for a CF_HDROP
 * handle in global memory, reads each path with DragQueryFile, raises the event and releases the
 * storage medium.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Jalderia.App;

/// <summary>
/// Window-wide file drag & drop via OLE drag-drop on the app window: accepts a
/// dragged OS file list (CF_HDROP) anywhere over the app — including the RichEdit
/// composer, which handles its own text drops and wouldn't otherwise see files —
/// and forwards the paths to <see cref="FilesDropped"/>.
/// </summary>
internal static class FileDropTarget
{
    [DllImport("ole32.dll")]
    private static extern int OleInitialize(nint reserved);

    [DllImport("ole32.dll")]
    private static extern int RegisterDragDrop(nint hWnd, IDropTarget target);

    [DllImport("ole32.dll")]
    private static extern int ReleaseStgMedium(ref STGMEDIUM medium);

    [DllImport("shell32.dll", EntryPoint = "DragQueryFileW", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(nint hDrop, uint index, StringBuilder? file, uint cch);

    public static event Action<IReadOnlyList<string>>? FilesDropped;

    private static DropTarget? _target;

    public static bool Register(nint hwnd)
    {
        // A second call returns true without registering again, because a target is already held.
        if (_target != null) return true;
        try
        {
            OleInitialize(nint.Zero);
            _target = new DropTarget();
            // RegisterDragDrop returns 0 (S_OK) on success; any other HRESULT, or an exception
            // from the interop calls, makes Register return false.
            return RegisterDragDrop(hwnd, _target) == 0;
        }
        catch
        {
            return false;
        }
    }

    private const int CF_HDROP = 15;
    private const int DVASPECT_CONTENT = 1;
    private const int TYMED_HGLOBAL = 1;
    private const uint DROPEFFECT_COPY = 1;
    private const uint DROPEFFECT_NONE = 0;

    /// <summary>
    /// Describes the one accepted format: a file list (CF_HDROP) as content, for all items (lindex
    /// -1), delivered in global memory.
    /// </summary>
    private static FORMATETC FileFormat() => new()
    {
        cfFormat = CF_HDROP,
        dwAspect = DVASPECT.DVASPECT_CONTENT,
        lindex = -1,
        tymed = TYMED.TYMED_HGLOBAL,
    };

    [ComImport]
    [Guid("00000122-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDropTarget
    {
        [PreserveSig] int DragEnter(IDataObject data, uint keyState, POINTL pt, ref uint effect);
        [PreserveSig] int DragOver(uint keyState, POINTL pt, ref uint effect);
        [PreserveSig] int DragLeave();
        [PreserveSig] int Drop(IDataObject data, uint keyState, POINTL pt, ref uint effect);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINTL
    {
        public int x;
        public int y;
    }

    [ComVisible(true)]
    private sealed class DropTarget : IDropTarget
    {
        public int DragEnter(IDataObject data, uint keyState, POINTL pt, ref uint effect)
        {
            var format = FileDropTarget.FileFormat();
            // QueryGetData returns 0 when the dragged data offers that format, so a file drag gets
            // the copy effect on entry and other data gets none.
            effect = data.QueryGetData(ref format) == 0 ? FileDropTarget.DROPEFFECT_COPY : FileDropTarget.DROPEFFECT_NONE;
            return 0;
        }

        public int DragOver(uint keyState, POINTL pt, ref uint effect)
        {
            effect = FileDropTarget.DROPEFFECT_COPY;
            return 0;
        }

        public int DragLeave() => 0;

        public int Drop(IDataObject data, uint keyState, POINTL pt, ref uint effect)
        {
            var format = FileDropTarget.FileFormat();
            try
            {
                data.GetData(ref format, out var medium);
                try
                {
                    if (medium.unionmember != nint.Zero)
                    {
                        // Index 0xFFFFFFFF asks DragQueryFile for the number of files instead of a
                        // name.
                        var count = FileDropTarget.DragQueryFile(medium.unionmember, 0xFFFFFFFF, null, 0);
                        var paths = new List<string>();
                        for (uint i = 0; i < count; i++)
                        {
                            // With a null buffer, DragQueryFile returns the name length without
                            // the terminator, so one character is added for it.
                            var name = new StringBuilder((int)FileDropTarget.DragQueryFile(medium.unionmember, i, null, 0) + 1);
                            if (FileDropTarget.DragQueryFile(medium.unionmember, i, name, (uint)name.Capacity) > 0)
                            {
                                paths.Add(name.ToString());
                            }
                        }
                        if (paths.Count > 0)
                        {
                            FileDropTarget.FilesDropped?.Invoke(paths);
                        }
                    }
                }
                finally
                {
                    // Releasing in finally frees the medium even when reading the names or an
                    // event handler throws.
                    FileDropTarget.ReleaseStgMedium(ref medium);
                }
                effect = FileDropTarget.DROPEFFECT_COPY;
            }
            catch
            {
                // Any failure, including a throwing FilesDropped handler, reports no effect back
                // to the drag source.
                effect = FileDropTarget.DROPEFFECT_NONE;
            }
            return 0;
        }
    }
}
