// Stand-in for DDay.iCal's serializer: RFC 5545 content lines with text escaping and folding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DDay.iCal.Serialization.iCalendar
{
    public class iCalendarSerializer
    {
        public string SerializeToString(DDay.iCal.iCalendar calendar)
        {
            var text = new StringBuilder();
            Line(text, "BEGIN", null, "VCALENDAR");
            Line(text, "VERSION", null, calendar.Version ?? "2.0");
            // The product identifier is fixed in this stub, whereas DDay.iCal writes the
            // calendar's own ProductID property, which this stub's iCalendar lacks.
            Line(text, "PRODID", null, "-//RalreRa//Calendar//EN");
            foreach (var evt in calendar.Events)
            {
                Line(text, "BEGIN", null, "VEVENT");
                Line(text, "UID", null, Escape(evt.Uid));
                Line(text, "DTSTAMP", null, Date(DateTime.UtcNow));
                if (evt.Start != null) Line(text, "DTSTART", null, Date(evt.Start.Value));
                Line(text, "DURATION", null, Duration(evt.Duration));
                if (evt.Summary != null) Line(text, "SUMMARY", null, Escape(evt.Summary));
                if (evt.Description != null) Line(text, "DESCRIPTION", null, Escape(evt.Description));
                if (evt.Organizer != null)
                {
                    var cn = evt.Organizer.CommonName == null ? null : new[] { new KeyValuePair<string, string>("CN", evt.Organizer.CommonName) };
                    Line(text, "ORGANIZER", cn, evt.Organizer.Value);
                }
                foreach (var property in evt.Properties)
                {
                    Line(text, property.Name, property.Parameters, Escape(property.Value));
                }
                foreach (var alarm in evt.Alarms)
                {
                    Line(text, "BEGIN", null, "VALARM");
                    Line(text, "TRIGGER", null, Duration(alarm.Trigger.Duration));
                    Line(text, "ACTION", null, alarm.Action.ToString().ToUpperInvariant());
                    if (alarm.Description != null) Line(text, "DESCRIPTION", null, Escape(alarm.Description));
                    Line(text, "END", null, "VALARM");
                }
                Line(text, "END", null, "VEVENT");
            }
            Line(text, "END", null, "VCALENDAR");
            return text.ToString();
        }

        /// <summary>
        /// Writes one content line, folded so that no line passes 75 octets.
        /// </summary>
        private static void Line(StringBuilder text, string name, IEnumerable<KeyValuePair<string, string>> parameters, string value)
        {
            var line = new StringBuilder(name);
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    var quote = parameter.Value.IndexOfAny(new[] { ':', ';', ',' }) >= 0;
                    line.Append(';').Append(parameter.Key).Append('=').Append(quote ? "\"" + parameter.Value.Replace("\"", "") + "\"" : parameter.Value);
                }
            }
            line.Append(':').Append(value);
            var content = line.ToString();
            var octets = 0;
            var limit = 75;
            foreach (var c in content)
            {
                var size = Encoding.UTF8.GetByteCount(c.ToString());
                if (octets + size > limit && !char.IsLowSurrogate(c))
                {
                    text.Append("\r\n ");
                    octets = 1;
                }
                text.Append(c);
                octets += size;
            }
            text.Append("\r\n");
        }

        private static string Escape(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
        }

        private static string Date(DateTime value)
        {
            return value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + (value.Kind == DateTimeKind.Utc ? "Z" : "");
        }

        private static string Duration(TimeSpan value)
        {
            var text = new StringBuilder(value < TimeSpan.Zero ? "-P" : "P");
            value = value.Duration();
            if (value.Days > 0) text.Append(value.Days).Append('D');
            if (value.Hours > 0 || value.Minutes > 0 || value.Seconds > 0 || value.Days == 0)
            {
                text.Append('T');
                if (value.Hours > 0) text.Append(value.Hours).Append('H');
                if (value.Minutes > 0) text.Append(value.Minutes).Append('M');
                if (value.Seconds > 0 || (value.Hours == 0 && value.Minutes == 0)) text.Append(value.Seconds).Append('S');
            }
            return text.ToString();
        }
    }
}
