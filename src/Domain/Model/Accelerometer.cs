namespace LorveNo.Domain.Models
{
    /// <summary>
    /// One accelerometer sample of a collar, one value per axis.
    /// </summary>
    public class Accelerometer
    {
        public int AccelAxisX { get; set; }

        public int AccelAxisY { get; set; }

        public int AccelAxisZ { get; set; }
    }
}
