/*
 * Stores readings and answers two questions about stored ones: whether a reading is already in a
 * trajectory, and what a device's two most recent readings were. Create inserts a reading and
 * reads back its key in the same round trip, so the reading's trajectory must already have an Id.
 * GetLastTwoData returns its rows newest first, the order AlertUtil.HasAnomalyBetweenData expects
 * when it compares frame counters. Each method opens its own connection and wraps PostgreSQL
 * errors in RepositoryException.
 */
using CloudantService.Domain.Exceptions;
using CloudantService.Domain.Model;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Text;

namespace CloudantService.Domain.Repository
{
    /// <summary>
    /// Repository for the readings kept in the "Geolocation" table, each one inside a trajectory.
    /// </summary>
    public class GeolocationRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Inserts the reading and writes the generated key back into geolocation.Id. Absent
        /// accelerometer and battery values are stored as NULL.
        /// </summary>
        public Geolocation Create(Geolocation geolocation)
        {
            var connString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connString))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine("INSERT INTO public.\"Geolocation\" ");
                        // On readings built by ExtractJson.CreateGeolocationFromJsonDynamo,
                        // DateTimeLoriot comes from the item's ts and DateTimeEvent from the
                        // reported date.
                        sb.AppendLine("           (\"TrajectoryId\", \"DateTimeEvent\", \"DateTimeLoriot\", \"FrameCounter\" ");
                        sb.AppendLine("           ,\"DeviceFlag\", \"GpsNewFlag\", \"Coordinate\" ");
                        sb.AppendLine("           ,\"AccelAxisX\", \"AccelAxisY\", \"AccelAxisZ\" ");
                        sb.AppendLine("           ,\"BatteryTension\", \"BatteryPercentage\") ");
                        sb.AppendLine("VALUES ");
                        sb.AppendLine("           (@trajectoryId, @dateTimeEvent, @dateTimeLoriot, @frameCounter ");
                        sb.AppendLine("           ,@deviceFlag, @gpsNewFlag, @coordinate ");
                        sb.AppendLine("           ,@accelAxisX, @accelAxisY, @accelAxisZ ");
                        sb.AppendLine("           ,@batteryTension, @batteryPercentage); ");
                        // lastval() returns the value most recently taken from a sequence in this
                        // session, here the new row's Id, so the INSERT and this SELECT must stay
                        // in one command on one connection.
                        sb.AppendLine("SELECT lastval(); ");

                        cmd.CommandText = sb.ToString();

                        // Trajectory must be non-null and carry its stored Id.
                        cmd.Parameters.AddWithValue("trajectoryId", geolocation.Trajectory.Id);
                        // The object cast boxes a null DateTime? to null, which ?? then replaces
                        // with DBNull.Value so the column receives NULL.
                        cmd.Parameters.AddWithValue("dateTimeEvent", (object)geolocation.DateTimeEvent ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("dateTimeLoriot", (object)geolocation.DateTimeLoriot ?? DBNull.Value);
                        // FrameCounter is sent without a null check.
                        cmd.Parameters.AddWithValue("frameCounter", geolocation.FrameCounter);
                        cmd.Parameters.AddWithValue("deviceFlag", (object)geolocation.DeviceFlag ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("gpsNewFlag", geolocation.GpsNewFlag);
                        cmd.Parameters.AddWithValue("coordinate", ParsePoint(geolocation.Coordinate));
                        // ?. yields a null int? when the reading has no accelerometer, so all
                        // three axes become NULL together; ExtractJson creates the Accelerometer
                        // only when all three axes are present.
                        cmd.Parameters.AddWithValue("accelAxisX", (object)geolocation.Accelerometer?.AccelAxisX ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("accelAxisY", (object)geolocation.Accelerometer?.AccelAxisY ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("accelAxisZ", (object)geolocation.Accelerometer?.AccelAxisZ ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("batteryTension", (object)geolocation.BatteryTension ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("batteryPercentage", (object)geolocation.BatteryPercentage ?? DBNull.Value);

                        // lastval() is bigint, which arrives as a long, so the cast holds; the Id
                        // is written into the object that was passed in.
                        geolocation.Id = (long)cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar criar Geolocation", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            // The same instance is returned, now carrying its Id.
            return geolocation;
        }

        /// <summary>
        /// Whether the trajectory already holds a reading with this event time and coordinate.
        /// </summary>
        public bool VerifyExistGeolocationInTrajectory(long trajectoryId, DateTime dateTimeEvent, Point coordinate)
        {
            var connString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder stb = new StringBuilder();
                        stb.AppendLine("SELECT COUNT(*) FROM public.\"Geolocation\" g ");
                        stb.AppendLine("WHERE g.\"TrajectoryId\" = @trajectoryId ");
                        // Exact timestamp match: the same event one millisecond apart counts as a
                        // different reading.
                        stb.AppendLine("AND g.\"DateTimeEvent\" = @dateTimeEvent ");
                        // ~= is PostgreSQL's "same as" operator for geometric types, used here to
                        // compare the two points.
                        stb.AppendLine("AND g.\"Coordinate\" ~= @coordinate ");

                        cmd.CommandText = stb.ToString();

                        cmd.Parameters.AddWithValue("trajectoryId", trajectoryId);
                        cmd.Parameters.AddWithValue("dateTimeEvent", dateTimeEvent);
                        cmd.Parameters.AddWithValue("coordinate", ParsePoint(coordinate));

                        // COUNT(*) is bigint, read as a long; any count above 0 means a duplicate.
                        return (long)cmd.ExecuteScalar() > 0;
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar verificar existência da geolocation", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
        }

        /// <summary>
        /// The device's two newest stored readings (by arrival time), newest first.
        /// </summary>
        public List<Geolocation> GetLastTwoData(long deviceId)
        {
            List<Geolocation> geolocations = new List<Geolocation>();
            var connString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder stb = new StringBuilder();
                        stb.AppendLine("SELECT g.\"Id\", g.\"FrameCounter\", g.\"DateTimeEvent\", g.\"DateTimeLoriot\" ");
                        stb.AppendLine("FROM public.\"Geolocation\" g ");
                        stb.AppendLine("JOIN public.\"Trajectory\" t ON g.\"TrajectoryId\" = t.\"Id\" ");
                        // Spans every trajectory of the device, so the two readings may come from
                        // different days.
                        stb.AppendLine("WHERE t.\"DeviceId\" = @deviceId ");
                        // In a descending sort PostgreSQL puts NULLs first, so a row without
                        // DateTimeLoriot ranks as newest; equal times fall back to the higher Id.
                        stb.AppendLine("ORDER BY g.\"DateTimeLoriot\" DESC, g.\"Id\" DESC ");
                        // The list holds 0, 1 or 2 items; AlertUtil.HasAnomalyBetweenData returns
                        // false for fewer than 2.
                        stb.AppendLine("LIMIT 2 ");

                        cmd.CommandText = stb.ToString();
                        cmd.Parameters.AddWithValue("deviceId", deviceId);

                        using (NpgsqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.Default))
                        {
                            while (reader.Read())
                            {
                                // Only the Id, FrameCounter and both dates are filled; the other
                                // fields keep their defaults.
                                geolocations.Add(new Geolocation()
                                {
                                    Id = Convert.ToInt64(reader["Id"]),
                                    FrameCounter = Convert.ToInt32(reader["FrameCounter"]),
                                    DateTimeEvent = (reader["DateTimeEvent"] != DBNull.Value) ? Convert.ToDateTime(reader["DateTimeEvent"]) : (DateTime?)null,
                                    DateTimeLoriot = (reader["DateTimeLoriot"] != DBNull.Value) ? Convert.ToDateTime(reader["DateTimeLoriot"]) : (DateTime?)null
                                });
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter as ultimas geolocations", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return geolocations;
        }
    }
}
