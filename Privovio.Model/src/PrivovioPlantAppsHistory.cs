/*
 * History reply: each entry holds a device name, two codes, a message and a DateTime stamp, and
 * this wrapper spells IsError with a capital I, unlike most reply types.
 */
using System;
using System.Collections.Generic;

namespace Privovio.Model
{
    public class PlantAppsHistory
    {
        public bool IsError { get; set; }
        public string Error { get; set; }
        public List<PlantAppsHistoryItem> HistoryItems { get; set; }
    }

    public class PlantAppsHistoryItem
    {
        public string DeviceName { get; set; }
        public string EntryCode { get; set; }
        public string TamborCode { get; set; }
        public string Message { get; set; }
        public DateTime DateStamp { get; set; }
    }
}
