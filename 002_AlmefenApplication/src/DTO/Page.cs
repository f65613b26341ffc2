/*
 * Paging types. Page pairs one page of items with the total count across all pages, and
 * PageRequest checks a 1-based page number and a size from 1 to 100, then derives the row offset.
 */
using System;
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class Page<T>
    {
        public Page(IReadOnlyList<T> items, long total)
        {
            Items = items;
            Total = total;
        }

        public IReadOnlyList<T> Items { get; }
        public long Total { get; }
    }

    public sealed class PageRequest
    {
        public PageRequest(int number = 1, int size = 50)
        {
            if (number < 1) throw new ArgumentOutOfRangeException(nameof(number));
            if (size < 1 || size > 100) throw new ArgumentOutOfRangeException(nameof(size));
            Number = number;
            Size = size;
            // Reading Offset here makes an overflowing product throw OverflowException in the
            // constructor, e.g. number int.MaxValue with size 100.
            _ = Offset;
        }

        public int Number { get; }
        public int Size { get; }
        /// <summary>
        /// Number 3 with size 50 gives offset 100.
        /// </summary>
        public int Offset => checked((Number - 1) * Size);
    }
}
