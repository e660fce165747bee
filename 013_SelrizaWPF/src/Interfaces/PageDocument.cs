/*
 * Carries the page number, page count and print time of a printed page, and the time is stamped at
 * construction.
 */
using System;

namespace Selriza.WPF.Interfaces
{
    public class PageDocument
    {
        public PageDocument()
        {
            this.PrintDate = DateTime.Now;
        }

        public int Page { get; set; }
        public int PagesCount { get; set; }
        public DateTime PrintDate { get; set; }
    }
}
