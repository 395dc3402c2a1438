/*
 * Calls repository methods directly against the schema, covering ones the running service does not
 * use. The test builds a trajectory, a geolocation, a notify and its device notice for the seeded
 * farm, then reads them back by several keys. It then moves the notify to a second property, lists
 * and marks a gateway notification, and deletes the notices. The steps rely on ids that follow
 * from the identity reset, so they must run in this order.
 */
using CloudantService.Domain.Enum;
using CloudantService.Domain.Model;
using CloudantService.Domain.Repository;
using NpgsqlTypes;
using System;
using System.Linq;
using Xunit;

namespace CloudantService.Tests
{
    public class RepositoryTests
    {
        public RepositoryTests()
        {
            Database.Reset();
        }

        [Fact]
        public void RepositoryCallsThatTheServiceNeverMakesRunOnTheSchema()
        {
            Farm.Seed();
            new TrajectoryRepository().Create(new Trajectory()
            {
                DateTrajectory = new DateTime(2026, 12, 10), Animal = new Animal() { Id = 1 }, PropertyId = 1, Device = new Device() { Id = 1 }
            });
            // The geolocation is inserted directly so the device notice below can point at
            // geolocation 1 of trajectory 1.
            Database.Execute("INSERT INTO \"Geolocation\" (\"TrajectoryId\", \"FrameCounter\", \"Coordinate\") VALUES (1, 1, $1)", new NpgsqlPoint(5, 5));
            NotifyRepository notifyRepository = new NotifyRepository();
            NotifyDeviceRepository notifyDeviceRepository = new NotifyDeviceRepository();
            Notify notify = notifyRepository.Create(new Notify() { Type = AlertEnum.Device, PropertyId = 1, Date = DateTime.Now, CreationDate = DateTime.Now });
            NotifyDevice notifyDevice = notifyDeviceRepository.Create(new NotifyDevice()
            {
                Type = AlertDeviceEnum.AnimalOutArea, NotifyId = notify.Id, Device = new Device() { Id = 1 }, GeolocationId = 1, AreaId = 1
            });

            // The lowercase EUI still finds device 1's trajectory for animal 1, and animal 2 has
            // none and gives 0.
            Assert.Equal(1, new TrajectoryRepository().VerifyExistTrajectoryWithDeviceAndAnimalId(Farm.Eui.ToLowerInvariant(), 1));
            Assert.Equal(0, new TrajectoryRepository().VerifyExistTrajectoryWithDeviceAndAnimalId(Farm.Eui, 2));
            Assert.Equal(notify.Id, notifyDeviceRepository.GetByGeolocationId(1).NotifyId);
            Assert.Equal(notifyDevice.Id, Assert.Single(notifyDeviceRepository.ListByPropertyId(1)).Id);
            Assert.Empty(notifyDeviceRepository.ListByPropertyId(2));
            Assert.Equal(1, notifyRepository.GetPropertyIdFromNotify(notify.Id));
            Assert.Equal(notify.Id, Assert.Single(notifyRepository.GetAllNotifies()).Id);

            // Property 2 is inserted so the notify can be moved to an existing property.
            Database.Execute("INSERT INTO \"Property\" (\"Name\") VALUES ($1)", "Other");
            notify.PropertyId = 2;
            notifyRepository.UpdatePropertyIdOnNotify(notify);
            Assert.Equal(2L, Database.Scalar("SELECT \"PropertyId\" FROM \"Notify\""));

            // The short value 2 reads back as NotifyGatewayTypeEnum.Reconnected. E-mail, name and
            // language come from user 1, and the property name comes from property 1.
            Database.Execute("INSERT INTO \"NotifyGateway\" (\"UserId\", \"PropertyId\", \"Type\", \"Gateway\", \"Server\", \"Subject\", \"Message\") " +
                "VALUES (1, 1, $1, $2, $3, $4, $5)", (short)2, "gw-1", "server-1", "Gateway back", "The gateway answers again");
            NotifyGateway gateway = Assert.Single(notifyRepository.GetGatewayNotifications());
            Assert.Equal(("ann@example.com", "Ann", "en", NotifyGatewayTypeEnum.Reconnected, "Farm", "gw-1", "server-1", "Gateway back", false),
                (gateway.Email, gateway.Username, gateway.Language, gateway.Type, gateway.Property, gateway.Gateway, gateway.Server, gateway.Subject, gateway.EmailSent));
            // Once the notification is marked sent it is no longer listed, so only unsent ones are
            // returned.
            notifyRepository.UpdateSentNotifyGateway(gateway.Id);
            Assert.Empty(notifyRepository.GetGatewayNotifications());

            // The device notice is deleted before its notify, which it references by NotifyId.
            notifyDeviceRepository.Delete(notifyDevice.Id);
            Assert.Null(notifyDeviceRepository.GetByGeolocationId(1));
            notifyRepository.Delete(notify.Id);
            Assert.Empty(notifyRepository.GetAllNotifies());
        }
    }
}
