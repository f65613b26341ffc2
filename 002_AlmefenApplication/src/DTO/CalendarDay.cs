/*
 * One calendar cell with its date, an InMonth flag and its agenda items. Day shows the day of the
 * month without padding, e.g. 7.
 */
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class CalendarDay
    {
        public System.DateTime Date { get; set; }
        public string Day => Date.Day.ToString();
        public bool InMonth { get; set; }
        /// <summary>
        /// Items has no initializer, so it stays null until it is assigned.
        /// </summary>
        public IReadOnlyList<AgendaItem> Items { get; set; }
    }
}
