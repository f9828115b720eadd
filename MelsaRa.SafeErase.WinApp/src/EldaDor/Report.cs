/*
 * Pairs a report type name with its data groups; the view model passes its own Groups list in.
 */
using MelsaRa.SafeErase.WinApp.EldaDor;
using System.Collections.Generic;

namespace MelsaRa.SafeErase.WinApp.EldaDor
{
    public class Report
    {
        public Report()
        {
            Name = "";
        }

        public string Type { get; set; }
        public string Name { get; set; }
        public List<DataGroup> DataGroups { get; set; }
    }
}
