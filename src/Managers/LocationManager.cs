/*
 * Records a device's reported position, collapsing repeated reports of the same rounded point into
 * a hit count, and links the device to its latest location.
 */
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using System.Linq;

namespace RalreRa.Server.Managers
{
    public class LocationManager
    {
        public static Location TrackLocation(Location location)
        {

            var db = new LorvirenDb();
            try
            {
                // Rounding to four decimal places (about 11 m of latitude) lets nearby reports
                // match; for example, 52.123456 becomes 52.1235.
                location.Latitude = decimal.Round(location.Latitude, 4);
                location.Longitude = decimal.Round(location.Longitude, 4);
                // Only the newest row for the device is compared, so returning to an earlier point
                // adds a new row.
                var latest = db.Locations.Where(l => l.DeviceId == location.DeviceId).OrderByDescending(l => l.CreatedOn).FirstOrDefault();
                if (latest != null && latest.Latitude == location.Latitude && latest.Longitude == location.Longitude)
                {
                    latest.Hits += 1;
                    location = latest;
                }
                else
                {
                    db.Locations.Add(location);
                }
                // Saving first gives a new row its Id before the device is pointed at it.
                db.SaveChanges();
                // A device id that does not exist leaves the saved location unlinked.
                var device = db.Devices.Find(location.DeviceId);
                if (device != null)
                    device.LocationId = location.Id;
                db.SaveChanges();
            }
            finally
            {
                db?.Dispose();
            }
            return location;
        }
    }
}
