using System;
using System.Collections.Generic;
using System.Globalization;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// One entry of the <see cref="EventJournal"/>. Timestamp, summary and data are refreshed in
    /// place when a repeat is coalesced into it; the sequence number never moves.
    /// </summary>
    internal sealed class JournalEvent
    {
        public long Seq { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public string Summary { get; set; }
        /// <summary>Event-specific fields (project, file, exception type, …); null when there are none.</summary>
        public Dictionary<string, string> Data { get; set; }

        /// <summary>Writes the event as one JSON object, as get_events and wait_for_event return it.</summary>
        public void Write(JsonWriter w)
        {
            w.BeginObject()
                .Prop("seq", (int)Seq)
                .Prop("timeUtc", TimestampUtc.ToString("o", CultureInfo.InvariantCulture))
                .Prop("category", Category)
                .Prop("type", Type)
                .Prop("summary", Summary);
            if (Data != null && Data.Count > 0)
            {
                w.Name("data").BeginObject();
                foreach (KeyValuePair<string, string> pair in Data) { w.Prop(pair.Key, pair.Value); }
                w.EndObject();
            }
            w.EndObject();
        }
    }
}
