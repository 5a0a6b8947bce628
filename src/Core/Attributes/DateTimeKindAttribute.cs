using System;

namespace RalreRa.Core.Attributes
{
    /// <summary>
    /// Names the kind that a DateTime property holds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DateTimeKindAttribute : Attribute
    {
        public DateTimeKind Kind { get; private set; }

        public DateTimeKindAttribute(DateTimeKind kind)
        {
            Kind = kind;
        }
    }
}
