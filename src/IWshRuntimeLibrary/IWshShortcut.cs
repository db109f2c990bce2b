/*
 * Declares the part of a COM shortcut interface that the setup program casts to. It exposes the
 * full name, description, icon location and target path as BSTR-marshalled properties, plus a Save
 * call. Unused members are replaced by gap slots so the remaining ones keep their vtable
 * positions.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), DefaultMember("FullName"), TypeIdentifier]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Placeholder that reserves vtable slots so Description lands at its position. The
        /// trailing number is how many slots are skipped, and it is not meant to be called.
        /// </summary>
        void _VtblGap1_2();

        [DispId(1001)]
        string Description
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1001)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1001)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Same placeholder role: keeps IconLocation at its slot.
        /// </summary>
        void _VtblGap2_2();

        [DispId(1003)]
        string IconLocation
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1003)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1003)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        void _VtblGap3_1();

        [DispId(1005)]
        string TargetPath
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1005)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1005)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        void _VtblGap4_5();

        /// <summary>
        /// Persists the properties set on this object; the setup program calls it last, after
        /// setting the description, target path and icon.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2001)]
        void Save();
    }
}
