/*
 * Plain data holder for a device model: its id, its name and a GPS accuracy value.
 */
namespace CloudantService.Domain.Model
{
    public class DeviceModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public double GPSAccuracy { get; set; }
    }
}
