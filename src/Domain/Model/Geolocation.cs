/*
 * Plain data holder for one located reading from a device: event and receive timestamps as
 * nullable DateTime, a frame counter, the device EUI, a Point coordinate, accelerometer data,
 * battery values and a reference back to its Trajectory.
 */
using LorveNo.Domain.Models;
using System;
using System.Collections;
using System.Collections.Generic;

namespace CloudantService.Domain.Model
{
    public class Geolocation
    {
        public long Id { get; set; }

        public DateTime? DateTimeEvent { get; set; }

        public DateTime? DateTimeLoriot { get; set; }

        public int FrameCounter { get; set; }

        public string DeviceEUI { get; set; }

        public string DeviceFlag { get; set; }

        public Point Coordinate { get; set; }

        public Accelerometer Accelerometer { get; set; }

        public double? BatteryTension { get; set; }

        public double? BatteryPercentage { get; set; }

        public int GpsNewFlag { get; set; }

        public Trajectory Trajectory { get; set; }

        public bool IsUnified { get; set; }

        public bool IsOneMessageData { get; set; }

        /// <summary>
        /// Raw JSON texts behind this reading; the property stays null unless a caller assigns a
        /// collection.
        /// </summary>
        public ICollection<String> Jsons { get; set; }
    }
}
