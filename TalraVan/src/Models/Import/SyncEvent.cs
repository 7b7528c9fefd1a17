/*
 * Collects sync log events in order under a single lock and gives each one a running Id when it is
 * added. Readers get copies or index-based slices of the list, so they never hold the live
 * collection. SyncEvent formats a single entry as a timestamped line with a short severity marker.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TalraVan.Models.Import
{
    public class SyncEvents
    {
        /// <summary>
        /// Next Id to hand out; ClearEvents and the Events setter do not reset it, so Ids keep
        /// increasing.
        /// </summary>
        private int _current;
        private object _lockObj;
        private List<SyncEvent> _events;

        public SyncEvents()
        {
            _events = new List<SyncEvent>();
            _lockObj = new object();
        }

        [IgnoreDataMember]
        private object LockObj
        {
            get
            {
                // Created on demand so the lock works even when the constructor did not set the
                // field.
                if (_lockObj == null) _lockObj = new object();
                return _lockObj;
            }
        }

        [DataMember]
        public List<SyncEvent> Events
        {
            get
            {
                lock (LockObj)
                {
                    // Both accessors copy the list, so callers never share the internal list.
                    return new List<SyncEvent>(_events);
                }
            }

            set
            {
                lock (LockObj)
                {
                    _events = new List<SyncEvent>(value);
                }
            }
        }

        public int GetEventCount()
        {
            lock (LockObj)
            {
                return _events.Count;
            }
        }

        /// <summary>
        /// id is used as a position in the current list, not compared with event Ids; negative
        /// values start from the beginning, and values past the end return an empty list.
        /// </summary>
        public List<SyncEvent> GetEventList(int id)
        {
            if (id < 0) id = 0;
            List<SyncEvent> result = new List<SyncEvent>();
            lock (LockObj)
            {
                for (int i = id; i < _events.Count; i++)
                    result.Add(_events[i]);
            }

            return result;
        }

        public void ClearEvents()
        {
            lock (LockObj)
            {
                _events.Clear();
            }
        }

        public void AddEvent(SyncEvent eventToAdd)
        {
            lock (LockObj)
            {
                eventToAdd.Id = _current++;
                _events.Add(eventToAdd);
            }
        }
    }

    [DataContract]
    public class SyncEvent
    {
        [DataMember]
        public int Id { get; set; }
        
        [DataMember]
        public string ImportName { get; set; }

        [DataMember]
        public ImportEventType Type { get; set; }

        [DataMember]
        public DateTime DateTime { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Each marker is three characters wide, so the message text lines up across log lines.
        /// </summary>
        public static string GetEventTypeString(ImportEventType type)
        {
            switch (type)
            {
                case ImportEventType.Message:
                case ImportEventType.Info:    return "   ";
                case ImportEventType.Warning: return " ! ";
                case ImportEventType.Error:   return "!!!";
                default:                      return "unk";
            }
        }

        public override string ToString()
        {
            // Example output: "2024.01.05 14:03:07.125:  !  Column missing" for a Warning.
            return DateTime.ToString("yyyy.MM.dd HH:mm:ss.fff") + ": " + GetEventTypeString(Type) + " " + Message;
        }
    }
}
