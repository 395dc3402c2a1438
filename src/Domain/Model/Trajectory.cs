/*
 * Plain data holder for a trajectory: a nullable date, the device and animal it belongs to, a
 * property id and its list of geolocations.
 */
using LorveNo.Domain.Models;
using System;
using System.Collections;
using System.Collections.Generic;

namespace CloudantService.Domain.Model
{
    public class Trajectory
    {
        public long Id { get; set; }

        public DateTime? DateTrajectory { get; set; }
        
        public Device Device { get; set; }

        public Animal Animal { get; set; }

        public long PropertyId { get; set; }
        
        public ICollection<Geolocation> listGeolocations { get; set; }
    }
}
