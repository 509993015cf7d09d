/*
 * A single shell taskbar-list object is created on the first call and has HrInit run once before
 * any progress call goes through it, as the shell requires. That object is then reused for every
 * window. SetState and SetValue forward a window handle and a state or value pair to it, and do
 * nothing for a zero handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabenor
{
    /// <summary>
    /// Shows the installer's progress on its taskbar button through the shell's ITaskbarList3.
    /// </summary>
    internal static class InstallerTaskbar
    {
        /// <summary>
        /// The values equal the shell's progress flags, so SetProgressState receives them
        /// unconverted. The shell's no-progress and paused flags have no member here.
        /// </summary>
        internal enum States
        {
            Indeterminate = 0x1,
            Normal = 0x2,
            Error = 0x4,
        }

        static ITaskbarList3 taskbarList;

        static ITaskbarList3 TaskbarList
        {
            get
            {
                if (taskbarList == null)
                {
                    taskbarList = (ITaskbarList3)new CTaskbarList();
                    taskbarList.HrInit();
                }
                return taskbarList;
            }
        }

        // Without a window (quiet runs, or before it is shown) there is no taskbar button.
        internal static void SetState(IntPtr windowHandle, States state)
        {
            if (windowHandle == IntPtr.Zero) { return; }
            TaskbarList.SetProgressState(windowHandle, state);
        }

        internal static void SetValue(IntPtr windowHandle, double value, double maximum)
        {
            if (windowHandle == IntPtr.Zero) { return; }
            // The casts truncate fractions, so a value of 40.7 with a maximum of 100.0 is sent as
            // 40 of 100.
            TaskbarList.SetProgressValue(windowHandle, (ulong)value, (ulong)maximum);
        }

        [ComImport]
        [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3
        {
            // ITaskbarList
            void HrInit();
            /// <summary>
            /// These are declared only to keep the vtable order. COM calls go by slot, so removing
            /// or reordering any of these members would send SetProgressValue and SetProgressState
            /// to the wrong methods.
            /// </summary>
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);

            // ITaskbarList2
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);

            // ITaskbarList3
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, States state);
        }

        [ComImport]
        [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
        [ClassInterface(ClassInterfaceType.None)]
        class CTaskbarList
        {
        }
    }
}
