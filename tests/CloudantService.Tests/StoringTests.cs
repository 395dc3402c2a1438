/*
 * Runs the service over seeded uplinks and checks where each reading lands. Readings are grouped
 * into trajectories by animal, device and the property's local day, readings of a device no animal
 * wears stay unread, and a repeated reading is stored once. Local times follow the seeded offset
 * of -3 hours.
 */
using System;
using Xunit;

namespace CloudantService.Tests
{
    public class StoringTests
    {
        public StoringTests()
        {
            Database.Reset();
            Uplinks.Clear();
        }

        [Fact]
        public void ReadingIsStoredInTheAnimalsTrajectoryOfThePropertysLocalDay()
        {
            Farm.Seed(alerts: false);
            // 02:00 UTC minus 3 hours is 23:00 on the previous local day, and both the trajectory
            // date and the event time hold that value.
            Uplinks.Put(1000, "2026-12-10T02:00:00Z", new { fcnt = 1, lat = 5, lng = 6 });
            // The same reading comes from a device no animal wears, so it is logged and left
            // unread.
            Uplinks.Put(2000, "2026-12-10T02:00:00Z", new { fcnt = 1, lat = 5, lng = 6 }, "AABBCCDDEEFF0011");

            using (Service service = new Service())
            {
                service.WaitForCycle(2);
                Assert.Contains("Animal com dispositivo AABBCCDDEEFF0011 nao cadastrado!", service.Output);
            }

            Assert.Equal(new[] { "2026-12-09 23:00:00|1|1|1" }, Database.Rows("SELECT concat_ws('|', \"DateTrajectory\", \"AnimalId\", " +
                "\"PropertyId\", \"DeviceId\") FROM \"Trajectory\""));
            Assert.Equal(new[] { "1|2026-12-09 23:00:00|(6,5)" }, Database.Rows("SELECT concat_ws('|', \"TrajectoryId\", \"DateTimeEvent\", " +
                "\"Coordinate\") FROM \"Geolocation\""));
            // Only 1000 is marked read, and the unknown device's 2000 stays unread.
            Assert.Equal(new[] { "1000" }, Uplinks.Read());
        }

        [Fact]
        public void TrajectoryIsSharedOnlyByTheSameAnimalDeviceAndLocalDay()
        {
            Farm.Seed(alerts: false);
            // The device was worn on that day by another animal, whose trajectory stays its own.
            Database.Execute("INSERT INTO \"Animal\" (\"Code\", \"PropertyId\") VALUES ($1, 1)", "A0");
            // Trajectory 1 belongs to animal 2 on device 1 for the first local day.
            Database.Execute("INSERT INTO \"Trajectory\" (\"DateTrajectory\", \"AnimalId\", \"PropertyId\", \"DeviceId\") VALUES ($1, 2, 1, 1)",
                new DateTime(2026, 12, 10, 8, 0, 0));
            // The local times are 09:00 and 23:00 on the first day and 09:00 on the second. The
            // first two share a new trajectory for animal 1, and the third starts another one.
            Uplinks.Put(1000, "2026-12-10T12:00:00Z", new { fcnt = 1, lat = 5, lng = 5 });
            Uplinks.Put(2000, "2026-12-11T02:00:00Z", new { fcnt = 2, lat = 5, lng = 6 });
            Uplinks.Put(3000, "2026-12-11T12:00:00Z", new { fcnt = 3, lat = 5, lng = 7 });

            using (Service service = new Service())
            {
                service.WaitForCycle(3);
            }

            // Trajectories are listed by id, and animal 2's keeps no readings.
            Assert.Equal(new[] { "2|2026-12-10|0", "1|2026-12-10|2", "1|2026-12-11|1" }, Database.Rows("SELECT concat_ws('|', t.\"AnimalId\", " +
                "t.\"DateTrajectory\"::date, COUNT(g.\"Id\")) FROM \"Trajectory\" t LEFT JOIN \"Geolocation\" g ON g.\"TrajectoryId\" = t.\"Id\" " +
                "GROUP BY t.\"Id\" ORDER BY t.\"Id\""));
        }

        [Fact]
        public void RepeatedReadingIsStoredOnceAndMarkedReadAtTheEndOfTheCycle()
        {
            Farm.Seed(alerts: false);
            // Both items carry the same counter and the same values.
            Uplinks.Put(1000, "2026-12-10T12:00:00Z", new { fcnt = 1, lat = 5, lng = 5, accX = 0, accY = 0, accZ = 0, batPct = 80 });
            Uplinks.Put(2000, "2026-12-10T12:00:00Z", new { fcnt = 1, lat = 5, lng = 5, accX = 0, accY = 0, accZ = 0, batPct = 80 });

            using (Service service = new Service())
            {
                service.WaitForCycle(2);
                // During the cycle only the first item is marked read; the duplicate is marked
                // once the end-of-cycle log line appears.
                Assert.Equal(new[] { "1000" }, Uplinks.Read());
                service.WaitFor("Finalizando atualizacao dos arquivos lidos...");
            }

            Assert.Equal(1L, Database.Scalar("SELECT COUNT(*) FROM \"Geolocation\""));
            Assert.Equal(new[] { "1000", "2000" }, Uplinks.Read());
        }
    }
}
