/*
 * Checks how uplinks in the Uplinks table become stored readings. The paths covered are a full
 * cycle of the running service, the remove mode, and, called directly, the extraction of one item
 * into a Geolocation and the merging of the parts of a reading. Each test starts with an empty
 * database and table. Extract builds an item shaped like the ones Uplinks.Put stores but never
 * writes it, so extraction is checked without the table.
 */
using CloudantService.Domain.Model;
using CloudantService.Infrastructure.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CloudantService.Tests
{
    public class DynamoTests
    {
        public DynamoTests()
        {
            Database.Reset();
            Uplinks.Clear();
        }

        [Fact]
        public void CycleStoresTheUnreadReadingsMarksThemReadAndLeavesThoseWithoutCoordinates()
        {
            // With alerts off, only storing and marking readings as read are under test.
            Farm.Seed(alerts: false);
            // Items 1000 and 2000 share device and time and split one reading between them. Item
            // 3000 has no coordinate, 4000 is already read and 5000 is complete on its own.
            Uplinks.Put(1000, "2026-12-10T12:00:00Z", new { fcnt = 1, lat = 5, lng = 6 });
            Uplinks.Put(2000, "2026-12-10T12:00:00Z", new { fcnt = 2, accX = 1, accY = 2, accZ = 3, batV = 3.6, batPct = 90 });
            Uplinks.Put(3000, "2026-12-10T13:00:00Z", new { fcnt = 3, batPct = 80 });
            Uplinks.Put(4000, "2026-12-10T14:00:00Z", new { fcnt = 4, lat = 6, lng = 6, readed = true });
            Uplinks.Put(5000, "2026-12-10T15:00:00Z", new { fcnt = 5, lat = 7, lng = 7 });

            using (Service service = new Service())
            {
                service.WaitForCycle(3);
                // The log shows five items read, four left after the read one is dropped, and
                // three after 1000 and 2000 merge.
                Assert.Contains("Qnde Docs: 5", service.Output);
                Assert.Contains("Qnde Docs Reduzidos: 4", service.Output);
                Assert.Contains("Qnde Total de Docs Reduzidos Apos Unificacao: 3", service.Output);
            }

            // The merged row takes coordinate (6,5) from item 1000, with longitude as X, and the
            // axes and battery from 2000. 3.6 stays 3.6 under the comma culture, and concat_ws
            // drops the null fields of 5000.
            Assert.Equal(new[] { "(6,5)|1|2|3|3.6|90", "(7,7)" }, Database.Rows("SELECT concat_ws('|', \"Coordinate\", " +
                "\"AccelAxisX\", \"AccelAxisY\", \"AccelAxisZ\", \"BatteryTension\", \"BatteryPercentage\") FROM \"Geolocation\" ORDER BY \"Id\""));
            // Item 3000 was never stored and stays unread.
            Assert.Equal(new[] { "1000", "2000", "4000", "5000" }, Uplinks.Read());

            // A second run meets 3000 again, logs the skip, and neither stores nor marks it.
            using (Service service = new Service())
            {
                service.WaitFor("Skipping GeoLocation without coordinates");
            }

            Assert.Equal(2L, Database.Scalar("SELECT COUNT(*) FROM \"Geolocation\""));
            Assert.Equal(new[] { "1000", "2000", "4000", "5000" }, Uplinks.Read());
        }

        [Fact]
        public void RemoveDeletesEveryItem()
        {
            // The second item belongs to another device and is already read, yet remove clears it
            // too, and no farm needs to be seeded.
            Uplinks.Put(1000, "2026-12-10T12:00:00Z", new { fcnt = 1, lat = 5, lng = 6 });
            Uplinks.Put(2000, "2026-12-10T13:00:00Z", new { fcnt = 2, readed = true }, "AABBCCDDEEFF0011");

            using (Service service = new Service("remove"))
            {
                service.WaitFor("Finalizar Sistema...");
            }

            Assert.Empty(Uplinks.All());
        }

        /// <summary>
        /// The ts is passed to the extraction as an argument instead of being set on the item, and
        /// the item is parsed again from its JSON text.
        /// </summary>
        private static Geolocation Extract(long ts, string date, object fields, string eui = Farm.Eui)
        {
            JObject item = Uplinks.Item(date, fields, eui);
            return new TagFuncions.ExtractJson().CreateGeolocationFromJsonDynamo(JObject.Parse(item.ToString()), ts.ToString());
        }

        [Fact]
        public void ExtractionReadsTheUplinkAndLeavesAbsentValuesOut()
        {
            // ts 1765335600000 in milliseconds falls an hour after the reported date.
            // DateTimeLoriot follows ts and DateTimeEvent follows date.
            Geolocation full = Extract(1765335600000, "2025-12-10T02:00:00Z",
                new { fcnt = 7, flag = "gps", gpsNew = 1, lat = -30.5, lng = -56.25, accX = 1, accY = -2, accZ = 3, batV = 3.6, batPct = 12 });
            // lat without lng gives no coordinate, and two axes without Z give no accelerometer.
            Geolocation partial = Extract(1765335600001, "2025-12-10T02:00:00Z", new { fcnt = 8, lat = -30.5, accX = 1, accY = 2 });

            // Coordinate is (lng, lat), and with every field present IsOneMessageData is true.
            Assert.Equal((Farm.Eui, 7, "gps", 1, -56.25, -30.5, 1, -2, 3, 3.6, 12.0, true),
                (full.DeviceEUI, full.FrameCounter, full.DeviceFlag, full.GpsNewFlag, full.Coordinate.X, full.Coordinate.Y, full.Accelerometer.AccelAxisX,
                 full.Accelerometer.AccelAxisY, full.Accelerometer.AccelAxisZ, full.BatteryTension, full.BatteryPercentage, full.IsOneMessageData));
            Assert.Equal(new DateTime(2025, 12, 10, 3, 0, 0, DateTimeKind.Utc), full.DateTimeLoriot);
            Assert.Equal(new DateTime(2025, 12, 10, 2, 0, 0, DateTimeKind.Utc), full.DateTimeEvent);
            // The single JSON kept in Jsons carries the ts passed in, though the item itself had
            // none.
            Assert.Equal("1765335600000", (string)JObject.Parse(Assert.Single(full.Jsons))["ts"]);
            Assert.Equal(Farm.Eui, (string)JObject.Parse(Assert.Single(full.Jsons))["EUI"]);

            Assert.Null(partial.Coordinate);
            Assert.Null(partial.Accelerometer);
            Assert.Null(partial.BatteryTension);
            Assert.Null(partial.BatteryPercentage);
            Assert.False(partial.IsOneMessageData);

            // An item already marked read gives null.
            Assert.Null(Extract(1, "2025-12-10T02:00:00Z", new { fcnt = 9, lat = 1, lng = 1, readed = true }));
        }

        [Fact]
        public void UnificationMergesThePartsOfOneReadingInArrivalOrder()
        {
            // The list is out of order on purpose. 1000 and 2000 are one reading split in two,
            // 3000 is another device, 4000 shares device and time but stays apart, and 5000 has a
            // later time.
            List<Geolocation> geolocations = new List<Geolocation>()
            {
                Extract(4000, "2026-12-10T12:00:00Z", new { fcnt = 4, lat = 1, lng = 1, accX = 0, accY = 0, accZ = 0, batPct = 50 }),
                Extract(2000, "2026-12-10T12:00:00Z", new { fcnt = 2, accX = 1, accY = 2, accZ = 3, batV = 3.5, batPct = 60 }),
                Extract(3000, "2026-12-10T12:00:00Z", new { fcnt = 3, lat = 9, lng = 9 }, "AABBCCDDEEFF0011"),
                Extract(1000, "2026-12-10T12:00:00Z", new { fcnt = 1, lat = 5, lng = 6 }),
                Extract(5000, "2026-12-10T13:00:00Z", new { fcnt = 5, batPct = 40 })
            };

            List<Geolocation> unified = new TagFuncions.ExtractJson().UnifyGeolocationList(geolocations).ToList();

            // The results follow ts order, which here matches the frame counters, and the merged
            // reading keeps counter 1 from item 1000.
            Assert.Equal(new[] { 1, 3, 4, 5 }, unified.Select(g => g.FrameCounter));
            Geolocation merged = unified[0];
            Assert.True(merged.IsUnified);
            Assert.Equal((6.0, 5.0, 1, 2, 3, 3.5, 60.0), (merged.Coordinate.X, merged.Coordinate.Y, merged.Accelerometer.AccelAxisX,
                merged.Accelerometer.AccelAxisY, merged.Accelerometer.AccelAxisZ, merged.BatteryTension, merged.BatteryPercentage));
            // Jsons lists both parts by ts, 1000 before 2000, even though 2000 came first in the
            // input.
            Assert.Equal(new[] { "1000", "2000" }, merged.Jsons.Select(json => (string)JObject.Parse(json)["ts"]));
            Assert.False(unified[1].IsUnified);
            Assert.False(unified[2].IsUnified);
        }
    }
}
