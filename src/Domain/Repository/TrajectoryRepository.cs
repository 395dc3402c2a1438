/*
 * Stores and looks up Trajectory rows in PostgreSQL through Npgsql. Create inserts one row and
 * reads its generated id back; the two lookups find a trajectory by device code and animal id, one
 * of them also by calendar day, and return either a partly filled object or just the id. Each
 * method opens and closes its own connection, uses only bound parameters, and turns server-side
 * PostgreSQL errors into plain Exceptions with Portuguese messages, while other exceptions pass
 * through.
 */
using CloudantService.Domain.Enum;
using CloudantService.Domain.Exceptions;
using CloudantService.Domain.Model;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Data.Common;
using System.Text;

namespace CloudantService.Domain.Repository
{
    /// <summary>
    /// Every method reads the "WorkFlow" connection string from the base class and hands the
    /// connection to CloseResources in finally, so that call runs on success and on failure alike,
    /// before the using block disposes the connection.
    /// </summary>
    public class TrajectoryRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Inserts the trajectory as active and writes the new id into the same object it returns.
        /// DateTrajectory must have a value and Animal and Device must be set; otherwise the
        /// parameter lines throw before anything is sent.
        /// </summary>
        public Trajectory Create(Trajectory trajectory)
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
                        sb.AppendLine("INSERT INTO public.\"Trajectory\"  ");
                        sb.AppendLine("           (\"DateTrajectory\" ");
                        sb.AppendLine("           ,\"AnimalId\" ");
                        sb.AppendLine("           ,\"PropertyId\" ");
                        sb.AppendLine("           ,\"DeviceId\" ");
                        sb.AppendLine("           ,\"Active\")  ");
                        sb.AppendLine("VALUES ");
                        sb.AppendLine("           (@dateTimeEvent ");
                        sb.AppendLine("           ,@animalId ");
                        sb.AppendLine("           ,@propertyId ");
                        sb.AppendLine("           ,@deviceId ");
                        sb.AppendLine("           ,@active);  ");
                        // lastval() gives the last sequence value produced in this session, which
                        // is the id just inserted when Id comes from a sequence; the INSERT
                        // returns no rows, so ExecuteScalar yields this value, which is then cast
                        // to long.
                        sb.AppendLine("SELECT lastval(); ");

                        cmd.CommandText = sb.ToString();

                        cmd.Parameters.AddWithValue("dateTimeEvent", NpgsqlDbType.TimestampTz).Value = trajectory.DateTrajectory.Value;
                        cmd.Parameters.AddWithValue("animalId", trajectory.Animal.Id);
                        cmd.Parameters.AddWithValue("propertyId", trajectory.PropertyId);
                        cmd.Parameters.AddWithValue("deviceId", trajectory.Device.Id);
                        cmd.Parameters.AddWithValue("active", true);
                        trajectory.Id = (long)cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    // SqlState 23505 is PostgreSQL's unique_violation; that case throws a
                    // dedicated message without the inner exception, while all other server errors
                    // are wrapped with it. Failures that are not PostgresException propagate
                    // unchanged.
                    if (e.SqlState.Equals("23505"))//unique
                    {
                        throw new Exception("Chave duplicada para AnimalId e DateTimeEvent");
                    }

                    throw new Exception("Erro ao tentar criar Trajetórias", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return trajectory;
        }

        /// <summary>
        /// Returns null when no row matches; when several rows match, each replaces the previous
        /// one, so the last row read is returned. The result is partial: Device holds only its id
        /// and the passed code, Animal holds only the passed id, and listGeolocations stays null.
        /// </summary>
        public Trajectory GetTrajectoryByDeviceAndAnimalIdAndDate(string DeviceCode, long AnimalId, DateTime Date)
        {
            Trajectory trajectory = null;
            var connString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder stb = new StringBuilder();
                        stb.AppendLine("SELECT ");
                        stb.AppendLine("	trajectory.\"Id\" ");
                        stb.AppendLine("	,trajectory.\"PropertyId\" ");
                        stb.AppendLine("	,trajectory.\"DeviceId\" ");
                        stb.AppendLine("	,trajectory.\"DateTrajectory\" ");
                        stb.AppendLine("FROM public.\"Trajectory\" trajectory    ");
                        stb.AppendLine("LEFT JOIN public.\"Device\" dev");
                        stb.AppendLine("   ON trajectory.\"DeviceId\" = dev.\"Id\" ");
                        // Codes are compared case-insensitively by lowering both sides; because
                        // the WHERE tests dev.Code, trajectories without a matching device are
                        // dropped, just as with an inner join.
                        stb.AppendLine("WHERE LOWER(dev.\"Code\") = LOWER(@device)  ");
                        stb.AppendLine("AND trajectory.\"AnimalId\" = @AnimalId ");

                        // Matches on day, month and year only, so the time of day in Date is
                        // ignored and any trajectory stored on that calendar day qualifies.
                        stb.AppendLine("AND EXTRACT(DAY FROM trajectory.\"DateTrajectory\") = @day ");
                        stb.AppendLine("AND EXTRACT(MONTH FROM trajectory.\"DateTrajectory\") = @month ");
                        stb.AppendLine("AND EXTRACT(YEAR FROM trajectory.\"DateTrajectory\") = @year ");

                        cmd.CommandText = stb.ToString();

                        cmd.Parameters.AddWithValue("device", DeviceCode);
                        cmd.Parameters.AddWithValue("AnimalId", AnimalId);
                        cmd.Parameters.AddWithValue("day", Date.Day);
                        cmd.Parameters.AddWithValue("month", Date.Month);
                        cmd.Parameters.AddWithValue("year", Date.Year);

                        NpgsqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.Default);
                        while (reader.Read())
                        {
                            trajectory = new Trajectory();
                            // A NULL column reads as DBNull, whose ToString() is empty, so a NULL
                            // id becomes 0 instead of throwing.
                            trajectory.Id = (string.IsNullOrEmpty(reader["Id"].ToString())) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                            // Kept as null when the column is NULL, instead of defaulting to
                            // DateTime.MinValue.
                            trajectory.DateTrajectory = (reader["DateTrajectory"] != DBNull.Value) ? Convert.ToDateTime(reader["DateTrajectory"]) : (DateTime?)null;
                            trajectory.PropertyId = (string.IsNullOrEmpty(reader["PropertyId"].ToString())) ? 0 : Convert.ToInt64(reader["PropertyId"].ToString());
                            trajectory.Device = new Device();
                            trajectory.Device.Id = (string.IsNullOrEmpty(reader["DeviceId"].ToString())) ? 0 : Convert.ToInt64(reader["DeviceId"].ToString());
                            trajectory.Device.Code = DeviceCode;
                            trajectory.Animal = new Animal(); 
                            trajectory.Animal.Id = AnimalId;
                        }
                    }
                }
                catch (PostgresException e)
                {

                    throw new Exception("Erro ao tentar verificar existência da trajetória", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return trajectory;
        }

        /// <summary>
        /// Returns 0 when nothing matches, and the id of the last row read when several rows do.
        /// Unlike the lookup above, this filters on a DeviceCode column of Trajectory itself rather
        /// than joining Device.
        /// </summary>
        public long VerifyExistTrajectoryWithDeviceAndAnimalId(string DeviceCode, long AnimalId)
        {
            long trajectoryid = 0;
            var connString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder stb = new StringBuilder();
                        stb.AppendLine("SELECT trajectory.\"Id\" AS TrajectoryId  ");
                        stb.AppendLine("FROM public.\"Trajectory\" trajectory     ");
                        stb.AppendLine("WHERE LOWER(trajectory.\"DeviceCode\") = LOWER(@device)  ");
                        stb.AppendLine("AND trajectory.\"AnimalId\" = @id ");

                        cmd.CommandText = stb.ToString();

                        cmd.Parameters.AddWithValue("device", DeviceCode);
                        cmd.Parameters.AddWithValue("id", AnimalId);

                        NpgsqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.Default);
                        while (reader.Read())
                        {
                            // The same NULL-to-0 rule applies as above, so a result of 0 cannot
                            // tell a missing row apart from a NULL id.
                            trajectoryid = (string.IsNullOrEmpty(reader["TrajectoryId"].ToString())) ? 0 : Convert.ToInt64(reader["TrajectoryId"].ToString());
                        }
                    }
                }
                catch (PostgresException e)
                {

                    throw new Exception("Erro ao tentar verificar existência da trajetória", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return trajectoryid;
        }
    }
}
