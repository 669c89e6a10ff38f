/*
 * List of completion entries with Date, Number and Status as strings; unlike the other wrappers it
 * has no isError or Error.
 */
using System.Collections.Generic;

namespace Privovio.Model
{
    public class PrivovioCompletionHistory
    {
        public List<PrivovioCompletionHistoryItem> CompletionHistoryItems { get; set; }
    }

    public class PrivovioCompletionHistoryItem
    {
        public string Date { get; set; }
        public string Number { get; set; }
        public string Status { get; set; }
    }
}
