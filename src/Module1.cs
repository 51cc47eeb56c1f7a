using System;
using System.Runtime.InteropServices;
using std;

/// <summary>
/// Native routines of the file layer. All native memory comes from the process heap through
/// Marshal.AllocHGlobal and goes back through Marshal.FreeHGlobal.
/// </summary>
internal static unsafe class Module1
{
    /// <summary>
    /// operator new: a zeroed block of size bytes.
    /// </summary>
    internal static void* @new(uint size)
    {
        void* p = (void*)Marshal.AllocHGlobal((IntPtr)size);
        new Span<byte>(p, (int)size).Clear();
        return p;
    }

    /// <summary>
    /// operator delete
    /// </summary>
    internal static void delete(void* p, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    /// <summary>
    /// Moves a module list iterator to the next node (iterator ++).
    /// </summary>
    internal static void aea(ge* it)
    {
        it->_Ptr = it->_Ptr->_Next;
    }

    /// <summary>
    /// Returns the header of the module with the given number, or null when the file has no such
    /// module.
    /// </summary>
    internal static CHeader* acp(CQualeliaFile* file, int module)
    {
        fn* head = file->m_modules._Myhead;
        for (fn* node = head->_Next; node != head; node = node->_Next)
        {
            if (node->m_moduleNr == module)
                return &node->m_header;
        }
        return null;
    }

    /// <summary>
    /// Frees a native string.
    /// </summary>
    internal static void amn(void* p)
    {
        if (p != null)
            Marshal.FreeHGlobal((IntPtr)p);
    }
}

/// <summary>
/// One info field of a native header: key and value as native UTF-16 strings.
/// </summary>
internal unsafe struct CHeaderEntry
{
    internal char* m_key;
    internal char* m_value;
}

/// <summary>
/// Native header of a file, a module or a channel: its info fields in file order, and for the file
/// its format version and its start and end time in ticks.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
internal unsafe struct CHeader
{
    [FieldOffset(0)] internal CHeaderEntry* m_entries;
    [FieldOffset(8)] internal int m_count;
    [FieldOffset(12)] internal int m_capacity;
    [FieldOffset(16)] internal int m_fileFormatVersion;
    [FieldOffset(24)] internal long m_startTime;
    [FieldOffset(32)] internal long m_endTime;

    /// <summary>
    /// Index of the entry with the key, or -1.
    /// </summary>
    internal static int Find(CHeader* header, string key)
    {
        for (int i = 0; i < header->m_count; ++i)
        {
            if (new string(header->m_entries[i].m_key) == key)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Replaces the value of the entry with the key, or appends a new entry; both strings are
    /// copied.
    /// </summary>
    internal static void Set(CHeader* header, char* key, char* value)
    {
        int i = Find(header, new string(key));
        if (i < 0)
        {
            if (header->m_count == header->m_capacity)
            {
                int capacity = header->m_capacity == 0 ? 8 : header->m_capacity * 2;
                header->m_entries = (CHeaderEntry*)Marshal.ReAllocHGlobal((IntPtr)header->m_entries, (IntPtr)(capacity * sizeof(CHeaderEntry)));
                header->m_capacity = capacity;
            }
            i = header->m_count++;
            header->m_entries[i].m_key = Copy(key);
        }
        else
            Module1.amn(header->m_entries[i].m_value);
        header->m_entries[i].m_value = Copy(value);
    }

    internal static void RemoveAt(CHeader* header, int index)
    {
        Module1.amn(header->m_entries[index].m_key);
        Module1.amn(header->m_entries[index].m_value);
        for (int i = index + 1; i < header->m_count; ++i)
            header->m_entries[i - 1] = header->m_entries[i];
        header->m_count--;
    }

    /// <summary>
    /// Frees all entries; the header itself stays.
    /// </summary>
    internal static void Free(CHeader* header)
    {
        while (header->m_count > 0)
            RemoveAt(header, header->m_count - 1);
        Module1.amn(header->m_entries);
        header->m_entries = null;
        header->m_capacity = 0;
    }

    static char* Copy(char* s)
    {
        return (char*)Marshal.StringToHGlobalUni(new string(s));
    }
}

/// <summary>
/// Native measurement file: its header, the flags the reader sets, and at byte 136 the list of its
/// modules.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal unsafe struct CQualeliaFile
{
    [FieldOffset(0)] internal CHeader m_header;
    [FieldOffset(40)] internal int AllowModifications;
    [FieldOffset(44)] internal bool m_bRawMode;
    [FieldOffset(45)] internal bool m_bPreLoad;
    [FieldOffset(136)] internal list m_modules;
}

namespace std
{
    /// <summary>
    /// Circular doubly linked list with a sentinel head node: the head pointer, then the count.
    /// </summary>
    internal unsafe struct list
    {
        internal fn* _Myhead;
        internal int _Mysize;
    }

    /// <summary>
    /// List node of a module: links, module number and module header.
    /// </summary>
    internal unsafe struct fn
    {
        internal fn* _Next;
        internal fn* _Prev;
        internal int m_moduleNr;
        internal CHeader m_header;
    }

    /// <summary>
    /// Iterator base: the node it stands on.
    /// </summary>
    internal unsafe struct ge
    {
        internal fn* _Ptr;
    }

    /// <summary>
    /// List iterator.
    /// </summary>
    internal unsafe struct dx
    {
        internal ge _Base;
    }
}
