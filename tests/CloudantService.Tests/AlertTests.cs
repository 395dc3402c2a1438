/*
 * Tests the alert rules in two ways: whole-service tests seed one farm, put uplinks in the Uplinks
 * table and run the service as a process until its cycle reaches the last reading, and unit tests
 * call FallenDeviceController, GeolocationController and AlertUtil directly. The whole-service
 * tests then check the NotifyDevice rows, the e-mails and the forwarded posts. The constructor
 * empties the database and the table before each test, because xUnit builds a new instance for
 * every test. The fixed ids the assertions use, such as property 1, device 1 and geolocation 1,
 * rely on the identity restart in that reset.
 */
using CloudantService.Application.Controller;
using CloudantService.Domain.Model;
using CloudantService.Infrastructure.Util;
using LorveNo.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace CloudantService.Tests
{
    public class AlertTests
    {
        public AlertTests()
        {
            Database.Reset();
            Uplinks.Clear();
        }

        /// <summary>
        /// Creates forwarder 1 with the given user and maps five fields to their lowercase names,
        /// numbered 1 to 5 in this order, so AnimalId becomes animalid and so on. It then points
        /// every property at forwarder 1, so it has to run after Farm.Seed, or no property row is
        /// updated.
        /// </summary>
        private static void AddForwarder(string url, string user)
        {
            Database.Execute("INSERT INTO \"PropertyForwarder\" (\"Url\", \"User\", \"Password\") VALUES ($1, $2, $3)", url, user, "secret");
            // The cast to object passes the whole string array as one parameter bound to
            // $1::text[]. Without it, the array would fill the params array itself and become five
            // separate parameters.
            Database.Execute("INSERT INTO \"PropertyForwarderFields\" (\"PropertyForwarderId\", \"LorvenoName\", \"ClientName\", \"OrderJSON\") " +
                "SELECT 1, name, lower(name), ord FROM unnest($1::text[]) WITH ORDINALITY AS f(name, ord)",
                (object)new[] { "AnimalId", "Latitude", "Longitude", "PropertyId", "Geocode" });
            Database.Execute("UPDATE \"Property\" SET \"PropertyForwarderId\" = 1");
        }

        [Fact]
        public void EachRuleRaisesItsAlertWithItsNotices()
        {
            Farm.Seed();
            // Battery low, out of the area and out of the property; then still samples until the
            // fifth flags the fall; then a frame counter that goes back while moving; then a restart.
            Uplinks.Put(1000, "2026-12-10T12:00:00Z", new { fcnt = 10, lat = 150, lng = 150, accX = 0, accY = 0, accZ = 0, batPct = 12 });
            // Readings 2 to 5 sit at (5,5), inside both the area and the property, with all axes
            // at 0 and counters 11 to 14. Together with the first reading they make five still
            // samples, and the fifth raises the fall.
            for (int i = 1; i <= 4; i++)
            {
                Uplinks.Put(1000 + i * 1000, "2026-12-10T1" + i + ":30:00Z", new { fcnt = 10 + i, lat = 5, lng = 5, accX = 0, accY = 0, accZ = 0, batPct = 80 });
            }
            // Counter 3 after 14, while X and Y jump by 100, gives this sixth reading two notices,
            // types 6 and 7. After it the device's Fallen column is false.
            Uplinks.Put(6000, "2026-12-10T16:00:00Z", new { fcnt = 3, lat = 5, lng = 5, accX = 100, accY = 100, accZ = 0, batPct = 80 });
            // Counter 0 after 3 is not an anomaly, as AnomalyWhenTheFrameCounterDoesNotGrow shows,
            // and this reading gets the single type 4 notice.
            Uplinks.Put(7000, "2026-12-10T17:00:00Z", new { fcnt = 0, lat = 5, lng = 5, accX = 100, accY = 100, accZ = 0, batPct = 80 });

            using (Service service = new Service())
            {
                // No SMTP receiver runs in this test, so sending the mail fails, and the test
                // expects the logged error instead.
                service.WaitForCycle(7);
                Assert.Contains("Erro ao enviar e-mail para ann@example.com", service.Output);
            }

            // concat_ws drops null columns, so notices without an area have three fields. The
            // first reading carries three notices, and only type 2 names area 1.
            Assert.Equal(new[] { "1|1|1", "2|1|1|1", "3|1|1", "5|5|1", "6|6|1", "7|6|1", "4|7|1" }, Database.Rows("SELECT concat_ws('|', " +
                "nd.\"Type\", nd.\"GeolocationId\", nd.\"DeviceId\", nd.\"AreaId\") FROM \"NotifyDevice\" nd ORDER BY nd.\"Id\""));
            // This counts notices whose Notify is type 1 on property 1 with an unread UserNotify
            // for user 1, and all seven notices must qualify.
            Assert.Equal(7L, Database.Scalar("SELECT COUNT(*) FROM \"Notify\" n JOIN \"NotifyDevice\" nd ON nd.\"NotifyId\" = n.\"Id\" " +
                "JOIN \"UserNotify\" un ON un.\"NotifyId\" = n.\"Id\" AND un.\"UserId\" = 1 AND un.\"Read\" = false " +
                "WHERE n.\"Type\" = 1 AND n.\"PropertyId\" = 1"));
            Assert.Equal(false, Database.Scalar("SELECT \"Fallen\" FROM \"Device\""));
        }

        [Fact]
        public void AlertEmailsGoToTheUsersWhoReceiveThemInTheirLanguage()
        {
            Farm.Seed();
            // The second user views notifications but gets no ReceiveEmailNotifies value, and
            // every mail still goes to user 1 only.
            Database.Execute("INSERT INTO \"User\" (\"Name\", \"Email\", \"AcceptanceTerms\", \"ViewNotifies\") VALUES ($1, $2, true, true)",
                "Bob", "bob@example.com");
            Database.Execute("INSERT INTO \"UserProperty\" VALUES (2, 1)");
            // At lat 50.5 and lng 40.25 the point lies inside the property square but outside area
            // North, and 12% is low. That makes exactly two mails, battery first and then area,
            // and no property alert.
            Uplinks.Put(1000, "2026-12-10T12:00:00Z", new { fcnt = 1, lat = 50.5, lng = 40.25, batPct = 12 });

            using (MailReceiver mails = new MailReceiver())
            using (Service service = new Service())
            {
                service.WaitForCycle(1);
                // Mails are stored by the receiver thread, which can lag behind the cycle's log
                // line, so the count is polled.
                Eventually.True(() => mails.Messages.Count == 2, "Two e-mails expected:\n" + service.Output);

                Assert.All(mails.Messages, mail => Assert.Equal("ann@example.com", mail.To));
                Assert.All(mails.Messages, mail => Assert.Contains("Animal: A1 - Bessie (female)", mail.Data));
                Assert.All(mails.Messages, mail => Assert.Contains("Device: " + Farm.Eui, mail.Data));
                // Longitude is written first as X, and the decimal point holds even though Service
                // runs the process in a comma-decimal culture.
                Assert.All(mails.Messages, mail => Assert.Contains("Coordinate: (40.25,50.5)", mail.Data));
                Assert.Contains("Subject: Low battery", mails.Messages[0].Data);
                Assert.Contains("Battery: 12%", mails.Messages[0].Data);
                Assert.Contains("Subject: Animal out of its area", mails.Messages[1].Data);
                Assert.Contains("Area: North", mails.Messages[1].Data);
            }
        }

        [Fact]
        public void EventsArePostedToThePropertysForwarderWithBasicAuthentication()
        {
            // With alerts off, the single reading produces only the plain event 0 post.
            Farm.Seed(alerts: false);
            // Each post is recorded 2000 ms after it arrives and only then answered. If the
            // service logged the cycle end without waiting for the answer, the list would still be
            // empty at the assertion below.
            using (PostReceiver posts = new PostReceiver(2000))
            {
                AddForwarder(posts.Url, "farm-user");
                Uplinks.Put(1000, "2026-12-10T12:00:00Z", new { fcnt = 1, lat = 5, lng = 6 });

                using (Service service = new Service())
                {
                    service.WaitForCycle(1);
                    // The cycle goes on only once the post was answered.
                    Assert.Single(posts.Posts);
                }

                (var body, var authorization) = posts.Posts[0];
                // The expected header is Basic followed by the base64 of user:password, using the
                // user given to AddForwarder.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("farm-user:secret")), authorization);
                // The keys are the lowercase ClientName values plus cd_cliente, which holds the
                // property's OwnerName, and cd_evento. All values arrive as strings: animalid
                // holds the device EUI, and propertyid and geocode hold the property and area
                // names.
                Assert.Equal(("Owner", "0", Farm.Eui, "5", "6", "Farm", "North"), ((string)body["cd_cliente"], (string)body["cd_evento"],
                    (string)body["animalid"], (string)body["latitude"], (string)body["longitude"], (string)body["propertyid"], (string)body["geocode"]));
            }
        }

        [Fact]
        public void BatteryAlertsAtThirtyPercentAndEventsByBand()
        {
            Farm.Seed();
            using (PostReceiver posts = new PostReceiver())
            {
                AddForwarder(posts.Url, "");
                // Every reading posts event 0, and three further posts carry the band codes 1, 2
                // and 3, so five readings make eight posts. Readings 1 to 4 are under 30% and get
                // type 1 notices, while 40% gets none.
                double[] percentages = { 12, 7, 3, 25, 40 };
                for (int i = 0; i < percentages.Length; i++)
                {
                    Uplinks.Put(1000 * (i + 1), "2026-12-10T1" + i + ":00:00Z", new { fcnt = i + 1, lat = 5, lng = 5, batPct = percentages[i] });
                }

                using (Service service = new Service())
                {
                    service.WaitForCycle(5);
                    // Posts can still be arriving after the cycle log line, so the count is
                    // polled.
                    Eventually.True(() => posts.Posts.Count == 8, "Eight posts expected:\n" + service.Output);
                }

                // With this forwarder's user, no post carries an Authorization header.
                Assert.All(posts.Posts, post => Assert.Null(post.Authorization));
                // Posts may be recorded in any order, so the event codes are sorted before
                // comparing.
                Assert.Equal(new[] { "0", "0", "0", "0", "0", "1", "2", "3" }, posts.Posts.Select(post => (string)post.Body["cd_evento"]).OrderBy(e => e));
                Assert.Equal(new[] { "1", "2", "3", "4" }, Database.Rows("SELECT \"GeolocationId\"::text FROM \"NotifyDevice\" WHERE \"Type\" = 1 ORDER BY 1"));
            }
        }

        /// <summary>
        /// Builds a reading of the farm's device with only the three axes set and no coordinate or
        /// battery.
        /// </summary>
        private static Geolocation Sample(int x, int y, int z)
        {
            return new Geolocation() { DeviceEUI = Farm.Eui, Accelerometer = new Accelerometer() { AccelAxisX = x, AccelAxisY = y, AccelAxisZ = z } };
        }

        [Fact]
        public void FallNeedsFiveSamplesWithTwoStillAxes()
        {
            // Each test uses a new controller, so only the samples inserted here count.
            FallenDeviceController controller = new FallenDeviceController();
            // X and Y stay at 0 and 10 while Z climbs by 40 per sample.
            for (int i = 0; i < 4; i++)
            {
                controller.InsertGeolocation(Sample(0, 10, 40 * i));
            }
            // A fifth sample without an accelerometer does not complete the five, so the device is
            // not fallen yet.
            controller.InsertGeolocation(new Geolocation() { DeviceEUI = Farm.Eui });
            Assert.False(controller.IsFallen(Farm.Eui));

            // With X at 16 and Y at 0 the device counts as fallen, while another EUI with no
            // samples does not.
            controller.InsertGeolocation(Sample(16, 0, 200));
            Assert.True(controller.IsFallen(Farm.Eui));
            Assert.False(controller.IsFallen("AABBCCDDEEFF0011"));

            // With X at 40 the device no longer counts as fallen.
            controller.InsertGeolocation(Sample(40, 0, 200));
            Assert.False(controller.IsFallen(Farm.Eui));
        }

        [Fact]
        public void MovementNeedsTwoAxesChangingBetweenConsecutiveSamples()
        {
            FallenDeviceController controller = new FallenDeviceController();
            // A single sample has nothing to compare with, so it is not movement.
            controller.InsertGeolocation(Sample(0, 0, 0));
            Assert.False(controller.IsMoving(Farm.Eui));

            // X changes by 100 and Y by 16, and a change of 16 is not enough, so only one axis
            // counts as changing.
            controller.InsertGeolocation(Sample(100, 16, 0));
            Assert.False(controller.IsMoving(Farm.Eui));

            // Against the previous sample, X changes by 100 and Z by 17, two axes above 16, so the
            // device is moving.
            controller.InsertGeolocation(Sample(0, 16, 17));
            Assert.True(controller.IsMoving(Farm.Eui));
        }

        [Fact]
        public void PointWithinTheGpsAccuracyOfTheAreaCountsAsInside()
        {
            // Without Farm.Seed, this square from (0,0) to (10,10) is the only georeferencing row,
            // with id 1.
            Database.Execute("INSERT INTO \"Georeferencing\" (\"Polygon\") VALUES ($1::polygon)", "((0,0),(0,10),(10,10),(10,0))");
            GeolocationController controller = new GeolocationController();

            Assert.True(controller.AnimalInsideArea(new Point() { X = 5, Y = 5 }, 1, 0));
            // 10.8 lies 0.8 beyond the edge at x = 10, within accuracy 1, so it counts as inside;
            // 12 lies 2 beyond it, so it is outside.
            Assert.True(controller.AnimalInsideArea(new Point() { X = 10.8, Y = 5 }, 1, 1));
            Assert.False(controller.AnimalInsideArea(new Point() { X = 12, Y = 5 }, 1, 1));
        }

        [Fact]
        public void AnomalyWhenTheFrameCounterDoesNotGrow()
        {
            // Each counter becomes a Geolocation. [5,9] and [9,9] are anomalies because the first
            // counter is not above the second, [10,9] grows, a first counter of 0 is not an
            // anomaly, and one reading alone has nothing to compare.
            Func<int[], bool> anomaly = counters => AlertUtil.HasAnomalyBetweenData(
                counters.Select(counter => new Geolocation() { FrameCounter = counter }).ToList());

            Assert.True(anomaly(new[] { 5, 9 }));
            Assert.True(anomaly(new[] { 9, 9 }));
            Assert.False(anomaly(new[] { 10, 9 }));
            Assert.False(anomaly(new[] { 0, 9 }));
            Assert.False(anomaly(new[] { 5 }));
        }
    }
}
