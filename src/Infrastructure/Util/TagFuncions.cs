using CloudantService.Domain.Model;
using LorveNo.Domain.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudantService.Infrastructure.Util
{
    public class TagFuncions
    {
        /// <summary>
        /// Turns the uplink documents read from DynamoDB into readings.
        /// </summary>
        public class ExtractJson
        {
            /// <summary>
            /// Reads the uplink kept at payload.state.reported; returns null when it was already
            /// read. Absent values stay null, and the coordinate and the accelerometer are only
            /// set when all their parts are there.
            /// </summary>
            public Geolocation CreateGeolocationFromJsonDynamo(JObject item, string ts)
            {
                JObject reported = (JObject)item["payload"]["state"]["reported"];

                if ((bool?)reported["readed"] == true)
                {
                    return null;
                }

                LoriotFields loriotFields = reported.ToObject<LoriotFields>();

                Geolocation geolocation = new Geolocation();
                geolocation.DeviceEUI = loriotFields.EUI;
                geolocation.DateTimeLoriot = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(ts)).UtcDateTime;
                geolocation.DateTimeEvent = ((DateTime?)reported["date"])?.ToUniversalTime();
                geolocation.FrameCounter = Convert.ToInt32(loriotFields.Fcnt);
                geolocation.DeviceFlag = (string)reported["flag"];
                geolocation.GpsNewFlag = (int?)reported["gpsNew"] ?? 0;

                if (reported["lat"] != null && reported["lng"] != null)
                {
                    geolocation.Coordinate = new Point() { X = (double)reported["lng"], Y = (double)reported["lat"] };
                }

                if (reported["accX"] != null && reported["accY"] != null && reported["accZ"] != null)
                {
                    geolocation.Accelerometer = new Accelerometer()
                    {
                        AccelAxisX = (int)reported["accX"],
                        AccelAxisY = (int)reported["accY"],
                        AccelAxisZ = (int)reported["accZ"]
                    };
                }

                geolocation.BatteryTension = (double?)reported["batV"];
                geolocation.BatteryPercentage = (double?)reported["batPct"];
                geolocation.IsOneMessageData = geolocation.Coordinate != null && geolocation.Accelerometer != null
                    && geolocation.BatteryPercentage != null;

                // The key's "ts" lets the item be found again to mark it read.
                reported["ts"] = ts;
                geolocation.Jsons = new List<string>() { reported.ToString() };

                return geolocation;
            }

            /// <summary>
            /// Merges the parts of one reading (same device and event time) into one reading and
            /// returns the readings in arrival order.
            /// </summary>
            public ICollection<Geolocation> UnifyGeolocationList(ICollection<Geolocation> geolocations)
            {
                List<Geolocation> unified = new List<Geolocation>();

                foreach (Geolocation geolocation in geolocations.OrderBy(g => g.DateTimeLoriot))
                {
                    Geolocation first = geolocation.IsOneMessageData ? null : unified.FirstOrDefault(u => u.IsOneMessageData == false
                        && u.DeviceEUI == geolocation.DeviceEUI && u.DateTimeEvent == geolocation.DateTimeEvent);

                    if (first == null)
                    {
                        unified.Add(geolocation);
                        continue;
                    }

                    first.IsUnified = true;
                    first.Coordinate = first.Coordinate ?? geolocation.Coordinate;
                    first.Accelerometer = first.Accelerometer ?? geolocation.Accelerometer;
                    first.BatteryTension = first.BatteryTension ?? geolocation.BatteryTension;
                    first.BatteryPercentage = first.BatteryPercentage ?? geolocation.BatteryPercentage;

                    foreach (string json in geolocation.Jsons)
                    {
                        first.Jsons.Add(json);
                    }
                }

                return unified;
            }
        }
    }
}
