/*
 * Bit flags choosing which file fields an export writes, combinable with '|', plus a three-way
 * name-case choice.
 */
using System;

namespace Belvalio.Core.Files
{
    /// <summary>可复用字段：填什么就出什么，空表示软件继续按原表格那套用。</summary>
    [Flags]
    public enum ExportField
    {
        None = 0,
        Name = 1 << 0,
        Location = 1 << 1,
        Directory = 1 << 2,
        FullPath = 1 << 3,
        Extension = 1 << 4,
        Size = 1 << 5,
        LastWrite = 1 << 6,
    }

    public enum NameCaseMode { None, Lower, Upper }
}
