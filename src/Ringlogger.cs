/*
 * Keeps a shared log in a fixed-size file mapped into memory, as a ring of 2048 slots that each
 * hold a timestamp and one line of text. The constructor grows the file to full size and wipes it
 * when the first four bytes are not the magic value. Write takes the next slot from a counter in
 * the header, so each writer gets its own slot, and FollowFromCursor returns the slots between a
 * caller's cursor and that counter, oldest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace DS_Defender_VPN
{
    // The ring log shared with the tunnel service: tunnel.dll writes its lines into the same file.
    // Layout (little-endian): uint32 magic, uint32 next index, then MaxEntries entries of
    // { int64 time in Unix nanoseconds, MaxLineLength bytes of NUL-padded UTF-8 text }.
    unsafe class Ringlogger
    {
        /// <summary>
        /// Kept in the first four bytes; any other value there makes the constructor zero the whole
        /// file.
        /// </summary>
        const uint Magic = 0xbadbabe;
        const int MaxEntries = 2048;
        const int MaxLineLength = 512;
        const int HeaderBytes = 8;
        const int EntryBytes = 8 + MaxLineLength;
        /// <summary>
        /// 8 + 2048 × 520 = 1,064,968 bytes.
        /// </summary>
        const int FileBytes = HeaderBytes + MaxEntries * EntryBytes;

        /// <summary>
        /// Passing this as the cursor returns the whole ring, whatever the counter holds.
        /// </summary>
        public const uint CursorAll = uint.MaxValue;

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        readonly string tag;
        readonly MemoryMappedViewAccessor view;
        readonly byte* start;

        public Ringlogger(string filename, string tag)
        {
            this.tag = tag;
            var file = File.Open(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            if (file.Length < FileBytes)
                file.SetLength(FileBytes);
            var mmap = MemoryMappedFile.CreateFromFile(file, null, FileBytes, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            view = mmap.CreateViewAccessor();
            byte* pointer = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            // PointerOffset is added because the mapped view can begin before the requested
            // offset, at a page boundary.
            start = pointer + view.PointerOffset;

            if (*(uint*)start != Magic)
            {
                for (int i = 0; i < FileBytes; ++i)
                    start[i] = 0;
                *(uint*)start = Magic;
            }
        }

        uint* NextIndex => (uint*)(start + 4);

        /// <summary>
        /// The counter only grows, so the modulo wraps it onto a slot: index 2100 lands in slot 52.
        /// </summary>
        byte* Entry(uint index) => start + HeaderBytes + (index % MaxEntries) * EntryBytes;

        public void Write(string line)
        {
            var bytes = Encoding.UTF8.GetBytes($"[{tag}] {line}");
            // At most 511 bytes are kept, so every slot keeps at least one NUL: "[T] " plus 600
            // 'a' (604 bytes) keeps 507 'a'.
            int length = Math.Min(bytes.Length, MaxLineLength - 1);

            // Increment returns the new value, so subtracting one gives this writer's own index.
            uint index = (uint)Interlocked.Increment(ref *(int*)NextIndex) - 1;
            byte* entry = Entry(index);
            *(long*)entry = 0;
            for (int i = 0; i < MaxLineLength; ++i)
                entry[8 + i] = i < length ? bytes[i] : (byte)0;

            *(long*)entry = (DateTime.UtcNow - Epoch).Ticks * 100;
        }

        public List<string> FollowFromCursor(ref uint cursor)
        {
            var lines = new List<string>();
            uint next = Volatile.Read(ref *NextIndex);
            // Unchecked subtraction keeps the distance right after the counter wraps past
            // uint.MaxValue.
            uint count = unchecked(next - cursor);
            if (cursor == CursorAll || count > MaxEntries)
                count = MaxEntries;

            for (uint i = unchecked(next - count); i != next; ++i)
            {
                byte* entry = Entry(i);
                long time = *(long*)entry;
                if (time == 0)
                    continue;

                int length = 0;
                while (length < MaxLineLength && entry[8 + length] != 0)
                    ++length;

                var when = Epoch.AddTicks(time / 100).ToLocalTime();
                lines.Add(when.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + ": " + Encoding.UTF8.GetString(entry + 8, length));
            }

            // The next call starts at the counter read above, and skipped slots are not returned
            // later.
            cursor = next;
            return lines;
        }
    }
}
