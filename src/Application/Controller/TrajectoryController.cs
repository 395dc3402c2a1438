using CloudantService.Domain.Model;

namespace CloudantService.Application.Controller
{
    public class TrajectoryController
    {
        /// <summary>
        /// Builds, without storing it, the trajectory of the reading's day for the animal and the
        /// device it wears.
        /// </summary>
        public Trajectory CreateTrajectory(Animal animal, Geolocation geolocation)
        {
            Trajectory trajectory = new Trajectory();
            trajectory.DateTrajectory = geolocation.DateTimeEvent;
            trajectory.Animal = animal;
            trajectory.Device = animal.Device;
            trajectory.PropertyId = animal.Property.Id;

            return trajectory;
        }
    }
}
