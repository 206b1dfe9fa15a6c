using System;
using System.Runtime.InteropServices;

namespace SolmeRo.NamedPipes
{
    /// <summary>
    /// Sequential layout keeps the field order for native marshaling. nLength is expected to hold
    /// this struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_DESCRIPTOR
    {
        private Byte Revision;
        private Byte Sbz1;
        private UInt16 Control;
        private IntPtr Owner;
        private IntPtr Group;
        private IntPtr Sacl;
        private IntPtr Dacl;
    }
}
