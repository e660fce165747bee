/*
 * Splits an HTML report template into document, page, group and row parts, each marked by a pair
 * of HTML comments.
 */
using System;

namespace Selriza.WPF.Interfaces
{
    public class ReportTemplate
    {
        public string Document;
        public string Page;
        public string Row;
        public string Group;

        public static ReportTemplate ParseHTML(string html)
        {
            // The PAGE and ITEMS markers must be present, since a missing marker makes IndexOf
            // return -1 and Substring throw.
            string page = html.Substring(html.IndexOf(@"<!--PAGE-->"));
            page = page.Substring(0, page.IndexOf(@"<!--/PAGE-->") + @"<!--/PAGE-->".Length);
            string group = string.Empty;
            // The whole page block in the document is replaced by a single PAGES placeholder.
            html = html.Replace(page, @"<!--PAGES-->");

            // The GROUPS block is optional. When it is absent, Group stays empty. When it is
            // present, it is cut from the page with no placeholder left behind.
            if (page.IndexOf(@"<!--GROUPS-->") != -1)
            {
                group = page.Substring(page.IndexOf(@"<!--GROUPS-->"));
                group = group.Substring(0, group.IndexOf(@"<!--/GROUPS-->") + @"<!--/GROUPS-->".Length);
                page = page.Replace(group, string.Empty); 
            }

            var row = page.Substring(page.IndexOf(@"<!--ITEMS-->"));
            row = row.Substring(0, row.IndexOf(@"<!--/ITEMS-->") + @"<!--/ITEMS-->".Length);
            // Row keeps its own ITEMS markers, while the page gets a bare ITEMS placeholder where
            // the row was.
            page = page.Replace(row, @"<!--ITEMS-->");

            return new ReportTemplate()
            {
                Document = html,
                Page = page,
                Row = row,
                Group = group
            };
        }
    }
}
