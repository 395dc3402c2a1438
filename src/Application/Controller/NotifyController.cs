/*
 * Records device alerts and e-mails them. CreateAlert inserts a Notify row first, then a
 * NotifyDevice row and one UserNotify row per permitted user, all linked by the Id that the first
 * insert returns. The four e-mail methods only pick the alert kind and an optional extra line for
 * SendEmails, which builds one plain-text message per recipient in that user's translations and
 * hands it to EmailUtil.
 */
using CloudantService.Domain.Enum;
using CloudantService.Domain.Model;
using CloudantService.Domain.Repository;
using CloudantService.Infrastructure.Util;
using System;
using System.Collections.Generic;
using System.Text;

namespace CloudantService.Application.Controller
{
    /// <summary>
    /// Records the device alerts and e-mails them to the users of the property.
    /// </summary>
    public class NotifyController
    {
        /// <summary>
        /// Creates the alert, its device detail and one unread notice for each user who can view
        /// the property's alerts. The area is only kept for out-of-area alerts.
        /// </summary>
        public void CreateAlert(Geolocation geolocation, long deviceId, Property property, long? areaId, AlertDeviceEnum alertDeviceEnum)
        {
            Notify notify = new Notify();
            notify.Type = AlertEnum.Device;
            notify.PropertyId = property.Id;
            // DateTimeEvent must be set, since .Value throws InvalidOperationException on null;
            // CreationDate is local server time.
            notify.Date = geolocation.DateTimeEvent.Value;
            notify.CreationDate = DateTime.Now;
            // The returned instance is kept because the later rows need its Id, so this insert
            // must run first.
            notify = new NotifyRepository().Create(notify);

            NotifyDevice notifyDevice = new NotifyDevice();
            notifyDevice.Type = alertDeviceEnum;
            notifyDevice.NotifyId = notify.Id;
            notifyDevice.Device = new Device() { Id = deviceId };
            notifyDevice.GeolocationId = geolocation.Id;
            // A null area is stored as 0, not NULL.
            notifyDevice.AreaId = areaId ?? 0;
            new NotifyDeviceRepository().Create(notifyDevice);

            UserNotifyRepository userNotifyRepository = new UserNotifyRepository();
            foreach (long userId in new UserRepository().GetAllUserIdWhoCanViewNotifies(property.Id))
            {
                userNotifyRepository.Create(new UserNotify() { NotifyId = notify.Id, UserId = userId, Read = false });
            }
        }

        public void CreateBatteryEmail(Geolocation geolocation, Animal animal)
        {
            // E.g. 12.5 gives "12.5%", with the current culture's decimal separator; a null
            // percentage gives just "%".
            SendEmails(geolocation, animal, AlertDeviceEnum.Battery, TextsEnum.Battery, geolocation.BatteryPercentage + "%");
        }

        public void CreateAnimalOutAreaEmail(Geolocation geolocation, Animal animal, string areaName)
        {
            SendEmails(geolocation, animal, AlertDeviceEnum.AnimalOutArea, TextsEnum.Area, areaName);
        }

        public void CreateAnimalOutPropertyEmail(Geolocation geolocation, Animal animal)
        {
            SendEmails(geolocation, animal, AlertDeviceEnum.AnimalOutProperty, null, null);
        }

        public void CreateDeviceEmail(Geolocation geolocation, Animal animal, AlertDeviceEnum alertDeviceEnum)
        {
            SendEmails(geolocation, animal, alertDeviceEnum, null, null);
        }

        /// <summary>
        /// One e-mail to each user who receives the property's alerts, in the user's language; a
        /// text without translation is written as its key.
        /// </summary>
        private void SendEmails(Geolocation geolocation, Animal animal, AlertDeviceEnum alertDeviceEnum, TextsEnum? extraText, string extraValue)
        {
            TextsRepository textsRepository = new TextsRepository();

            foreach (UserEmail user in new NotifyRepository().GetUsersReceiveAlerts(animal.Property.Id))
            {
                // Fetched per user, so each message follows that user's DefaultLanguage.
                Dictionary<TextsEnum, string> texts = textsRepository.GetTranslationsByLanguage(user.DefaultLanguage);
                Func<TextsEnum, string> text = key => texts.GetValueOrDefault(key, key.ToString());

                StringBuilder body = new StringBuilder();
                // Gender is itself a TextsEnum key, so Male or Female is translated too.
                body.AppendLine(text(TextsEnum.Animal) + ": " + animal.Code + " - " + animal.Nickname + " (" + text(animal.Gender) + ")");
                body.AppendLine(text(TextsEnum.Device) + ": " + animal.Device.Code);
                // A null event time prints as nothing.
                body.AppendLine(text(TextsEnum.Date) + ": " + geolocation.DateTimeEvent);
                body.AppendLine(text(TextsEnum.Coordinate) + ": " + geolocation.Coordinate);
                // Only the battery and out-of-area e-mails pass an extra label, so the other kinds
                // have four lines.
                if (extraText != null)
                {
                    body.AppendLine(text(extraText.Value) + ": " + extraValue);
                }

                // E.g. FallenDevice gives "AlertFallenDevice"; each AlertDeviceEnum name has a
                // TextsEnum match, while an undefined numeric value makes Enum.Parse throw
                // ArgumentException.
                string subject = text((TextsEnum)System.Enum.Parse(typeof(TextsEnum), "Alert" + alertDeviceEnum));
                EmailUtil.Send(user.Email, subject, body.ToString());
            }
        }
    }
}
