using System;
using System.Runtime.InteropServices;

namespace JalraRio
{
    /// <summary>
    /// 弹出 Windows IFileDialog 文件（夹）选择框。
    /// </summary>
    internal static partial class FolderPicker
    {
        /// <summary>
        /// The COM interface's method order must match the native vtable exactly; reordering or
        /// removing an entry breaks every later call.
        /// </summary>
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig] int Show(IntPtr hwndOwner);          // 0=确定
            void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
            void SetFileTypeIndex(uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise(IntPtr pfde, out uint pdwCookie);
            void Unadvise(uint dwCookie);
            void SetOptions(FOS fos);
            void GetOptions(out FOS pfos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName(string pszName);
            void GetFileName(out IntPtr pszName);
            void SetTitle(string pszTitle);
            void SetOkButtonLabel(string pszText);
            void SetFileNameLabel(string pszLabel);
            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, int fdap);
            void SetDefaultExtension(string pszDefaultExtension);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr pFilter);
        }

        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            [PreserveSig] int BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            [PreserveSig] int GetParent(out IShellItem ppsi);
            [PreserveSig] int GetDisplayName(int sigdnName, out IntPtr ppszName);
            [PreserveSig] int GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            [PreserveSig] int Compare(IShellItem psi, uint hint, out int piOrder);
        }

        // Windows 文件打开对话框的 COM 类（CLSID_FileOpenDialog）
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
        private class FileOpenDialogRCW { }

        [Flags]
        private enum FOS : uint
        {
            PICKFOLDERS = 0x00000020,
            FORCEFILESYSTEM = 0x00000040,
            PATHMUSTEXIST = 0x00000800,
            FILEMUSTEXIST = 0x00001000,
        }

        /// <summary>
        /// SIGDN_FILESYSPATH exceeds int range, so unchecked is needed to keep its bit pattern as a
        /// negative int.
        /// </summary>
        private const int SIGDN_FILESYSPATH = unchecked((int)0x80058000);

        /// <summary>打开一个文件夹选择对话框。返回选中的绝对路径，取消返回 null。</summary>
        public static string PickFolder(IntPtr owner, string title)
        {
            var dlg = (IFileDialog)new FileOpenDialogRCW();
            FOS opts;
            // Existing options are read first so the dialog's own defaults are kept and only the
            // listed flags are added.
            dlg.GetOptions(out opts);
            dlg.SetOptions(opts | FOS.PICKFOLDERS | FOS.FORCEFILESYSTEM | FOS.PATHMUSTEXIST);
            dlg.SetTitle(title);
            dlg.SetOkButtonLabel("选择此文件夹");

            // Any nonzero HRESULT, cancel or error, is returned as null.
            if (dlg.Show(owner) != 0) return null;      // 用户点了取消
            IShellItem item;
            dlg.GetResult(out item);
            IntPtr p;
            item.GetDisplayName(SIGDN_FILESYSPATH, out p);
            // The string from GetDisplayName is allocated with CoTaskMem, so the caller frees it
            // after copying.
            var path = Marshal.PtrToStringUni(p);
            Marshal.FreeCoTaskMem(p);
            return path;
        }

        /// <summary>
        /// 文件选择对话框（可自定义过滤与确认按钮文字）。
        /// filterName/filterSpec：如 "PNG 图片" / "*.png"。返回绝对路径或 null（取消）。
        /// </summary>
        public static string PickFile(IntPtr owner, string title, string okLabel,
            string filterName, string filterSpec)
        {
            var dlg = (IFileDialog)new FileOpenDialogRCW();
            FOS opts;
            dlg.GetOptions(out opts);
            dlg.SetOptions(opts | FOS.FORCEFILESYSTEM | FOS.PATHMUSTEXIST | FOS.FILEMUSTEXIST);
            dlg.SetTitle(title);
            dlg.SetOkButtonLabel(okLabel);

            // The filter spec is two wide-string pointers, name then pattern; the dialog copies
            // them in SetFileTypes, so they are freed right after that call.
            var pName = Marshal.StringToCoTaskMemUni(filterName);
            var pSpec = Marshal.StringToCoTaskMemUni(filterSpec);
            var pFilter = Marshal.AllocCoTaskMem(IntPtr.Size * 2);
            try
            {
                Marshal.WriteIntPtr(pFilter, 0, pName);
                Marshal.WriteIntPtr(pFilter, IntPtr.Size, pSpec);
                dlg.SetFileTypes(1, pFilter);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pFilter);
                Marshal.FreeCoTaskMem(pSpec);
                Marshal.FreeCoTaskMem(pName);
            }

            if (dlg.Show(owner) != 0) return null;
            IShellItem item;
            dlg.GetResult(out item);
            IntPtr p;
            item.GetDisplayName(SIGDN_FILESYSPATH, out p);
            var path = Marshal.PtrToStringUni(p);
            Marshal.FreeCoTaskMem(p);
            return path;
        }

        /// <summary>打开一个 PNG 文件选择对话框。</summary>
        public static string PickFile(IntPtr owner, string title)
        {
            return PickFile(owner, title, "选择此图片", "PNG 图片", "*.png");
        }
    }
}
