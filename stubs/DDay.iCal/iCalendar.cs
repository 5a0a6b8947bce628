// Stand-in for DDay.iCal, which no registry serves: the calendar classes that the e-mail invites
// use, written out as RFC 5545 text.
using System;
using System.Collections.Generic;

namespace DDay.iCal
{
    public class iCalendar
    {
        public string Version { get; set; }
        public IList<Event> Events { get; private set; } = new List<Event>();

        /// <summary>
        /// Creates a component; an event becomes part of this calendar.
        /// </summary>
        public T Create<T>() where T : class, new()
        {
            // Only an event is added to the calendar in this stub, and any other component comes
            // back unattached, unlike DDay.iCal, which adds every component it creates to the
            // calendar.
            var component = new T();
            var evt = component as Event;
            if (evt != null)
            {
                Events.Add(evt);
            }
            return component;
        }
    }

    public class Event
    {
        public string Uid { get; set; } = Guid.NewGuid().ToString();
        public string Summary { get; set; }
        public iCalDateTime Start { get; set; }
        public TimeSpan Duration { get; set; }
        public string Description { get; set; }
        public Organizer Organizer { get; set; }
        public IList<Alarm> Alarms { get; private set; } = new List<Alarm>();
        public IList<CalendarProperty> Properties { get; private set; } = new List<CalendarProperty>();

        public void AddProperty(CalendarProperty property)
        {
            Properties.Add(property);
        }
    }

    public class Alarm
    {
        public Trigger Trigger { get; set; }
        public AlarmAction Action { get; set; }
        public string Description { get; set; }
    }

    public enum AlarmAction
    {
        Audio,
        Display,
        Email
    }

    public class Trigger
    {
        public TimeSpan Duration { get; private set; }

        public Trigger(TimeSpan duration)
        {
            Duration = duration;
        }
    }

    public class iCalDateTime
    {
        public DateTime Value { get; private set; }

        public iCalDateTime(DateTime value)
        {
            Value = value;
        }
    }

    public class Organizer
    {
        public string Value { get; private set; }
        public string CommonName { get; set; }

        /// <summary>
        /// A bare e-mail address becomes a mailto: URI.
        /// </summary>
        public Organizer(string value)
        {
            Value = value.Contains(":") ? value : "mailto:" + value;
        }
    }

    public class CalendarProperty
    {
        public string Name { get; private set; }
        public string Value { get; set; }
        public IList<KeyValuePair<string, string>> Parameters { get; private set; } = new List<KeyValuePair<string, string>>();

        public CalendarProperty(string name)
        {
            Name = name;
        }

        public void AddParameter(string name, string value)
        {
            Parameters.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
