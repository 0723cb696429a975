/*
 * Carries one event's identifiers, version, text, start and end times and encrypted flag as public
 * fields, filled field by field after the empty constructor or all at once by the full one; it has
 * no behaviour.
 */
using System;

namespace TVServices.Core
{
    public class EPGEvent
    {
        public int onid;
        public int tsid;
        public int sid;
        public int eventID;
        public int tableID;
        public int version;
        public String name;
        public String description;
        public DateTime startTime;
        public DateTime endTime;
        public bool encrypted;

        public EPGEvent()
        {
        }

        /// <summary>
        /// Copies each argument to the field of the same name without checks, so strings may be
        /// null and endTime may precede startTime.
        /// </summary>
        public EPGEvent(int onid, int tsid, int sid, int eventID, int tableID, int version, String name, String description, DateTime startTime, DateTime endTime, bool encrypted)
        {
            this.onid = onid;
            this.tsid = tsid;
            this.sid = sid;
            this.eventID = eventID;
            this.tableID = tableID;
            this.version = version;
            this.name = name;
            this.description = description;
            this.startTime = startTime;
            this.endTime = endTime;
            this.encrypted = encrypted;
        }
    }
}
