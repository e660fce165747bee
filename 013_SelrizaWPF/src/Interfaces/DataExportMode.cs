/*
 * Holds the settings for one data export: format, field and caption lists, rows, output file
 * choices and paging. AskForFile and AutoOpen start true, RowsPerPage starts at 12, and the text
 * settings start empty.
 */
using System;
using System.Collections.Generic;

namespace Selriza.WPF.Interfaces
{
    public class DataExportMode
    {
        public DataFormat Format;
        public String[] Fields;
        public String[] Captions;
        public String[] Removes;
        public String[] Skips;
        public List<object> Data;
        public object PageData;
        public Boolean AskForFile = true;
        public String Header = String.Empty;
        public String Template = String.Empty;
        public Boolean AutoOpen = true;
        public string OutputFile = String.Empty;
        public int RowsPerPage = 12;
        public String GroupField = String.Empty;
    }
}
