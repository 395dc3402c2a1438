/*
 * Decides whether a point lies in an area by asking the repository first and then accepting points
 * whose distance to the area is within the given GPS accuracy.
 */
using CloudantService.Domain.Model;
using CloudantService.Domain.Repository;
using System;

namespace CloudantService.Application.Controller
{
    public class GeolocationController
    {
        public bool AnimalIsMoving(Geolocation geolocation)
        {
            GeolocationRepository repository = new GeolocationRepository();

            return true;
        }

        public bool AnimalInsideArea(Point point, long AreaId, double GPSAccuracy)
        {
            AreaRepository areaRepository = new AreaRepository();

            if (areaRepository.VerifyPointInsideArea(point, AreaId, GPSAccuracy) == true)
            {
                return true;
            }

            // Fallback for points outside the polygon: a distance of 8 with GPSAccuracy 10 still
            // returns true, while 12 returns false.
            double dist = areaRepository.DistanceBetweenAreaAndPoint(point, AreaId);
            Console.WriteLine("[" + DateTime.Now.ToShortDateString() + " " +
                DateTime.Now.ToShortTimeString() + "] dist: " + dist);
            if (dist > GPSAccuracy)
            {
                return false;
            }

            return true;
        }
    }
}
