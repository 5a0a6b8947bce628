/*
 * A license record carries a key, a seat count and an optional expiry, and is soft-deleted.
 */
using System;

namespace RalreRa.Core.Models
{
    public class License
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public int Seats { get; set; }
        public DateTime? ExpiresOn { get; set; }
        public bool IsDeleted { get; set; }
    }
}
