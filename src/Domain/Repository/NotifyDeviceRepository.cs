/*
 * Stores and reads rows of the NotifyDevice table in PostgreSQL through Npgsql. Each method gets
 * the "WorkFlow" connection string, opens its own pooled connection, runs one parameterized
 * command and maps the result. It then closes the connection in a finally block through
 * CloseResources, so calls share no connection or state. A PostgresException raised inside a
 * method leaves as a RepositoryException; other exceptions pass through unchanged. Create inserts
 * a row and writes the generated key back onto the object, Delete removes rows by key, and the two
 * readers look rows up by geolocation or by property.
 */
using System.Collections.Generic;
using System.Data;
using Npgsql;
using CloudantService.Domain.Model;
using CloudantService.Infrastructure.Util;
using System;
using System.Text;
using CloudantService.Domain.Exceptions;
using CloudantService.Domain.Enum;

namespace CloudantService.Domain.Repository
{
    public class NotifyDeviceRepository : NpgsqlBaseRepository
    {

        /// <summary>
        /// Inserts notifyDevice and returns the same instance with Id set to the new key. Device
        /// must not be null, because its Id fills the DeviceId column.
        /// </summary>
        public NotifyDevice Create(NotifyDevice notifyDevice)
        {
            string connectionString = GetConnectionString("WorkFlow");

            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        sql.AppendLine("INSERT INTO public.\"NotifyDevice\" ");
                        sql.AppendLine("       (\"Type\" ");
                        sql.AppendLine("       ,\"NotifyId\" ");
                        sql.AppendLine("       ,\"DeviceId\" ");
                        sql.AppendLine("       ,\"GeolocationId\"  ");
                        // The AreaId column, its placeholder and its parameter are added only for
                        // AnimalOutArea, and the three checks must agree. For AnimalOutArea the
                        // statement lists five columns and five values; for any other type it
                        // lists four and four, and AreaId is left to the column's default.
                        if (notifyDevice.Type == AlertDeviceEnum.AnimalOutArea)
                        {
                            sql.AppendLine("           ,\"AreaId\"  ");
                        }
                        sql.AppendLine(")   ");

                        sql.AppendLine("VALUES ");
                        sql.AppendLine("    (@alertType ");
                        sql.AppendLine("     ,@notifyId ");
                        sql.AppendLine("     ,@deviceId ");
                        sql.AppendLine("     ,@geolocationId  ");
                        if (notifyDevice.Type == AlertDeviceEnum.AnimalOutArea)
                        {
                            sql.AppendLine("           ,@areaId  ");
                        }
                        sql.AppendLine(");  ");
                        // lastval() returns the value most recently produced by a sequence in this
                        // session, so this second statement yields the key the INSERT just
                        // generated. ExecuteScalar returns that single value, and the cast to long
                        // needs it to be a bigint.
                        sql.AppendLine("SELECT lastval(); ");

                        command.CommandText = sql.ToString();

                        // The enum is cast to int, so the value stored is its numeric code and
                        // not its name.
                        command.Parameters.AddWithValue("alertType", (int)notifyDevice.Type);
                        command.Parameters.AddWithValue("notifyId", notifyDevice.NotifyId);
                        command.Parameters.AddWithValue("deviceId", notifyDevice.Device.Id);
                        command.Parameters.AddWithValue("geolocationId", notifyDevice.GeolocationId);
                        if (notifyDevice.Type == AlertDeviceEnum.AnimalOutArea)
                        {
                            command.Parameters.AddWithValue("areaId", notifyDevice.AreaId);
                        }
                        notifyDevice.Id = (long)command.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    // 23505 is PostgreSQL's unique_violation code. That case is rethrown with no
                    // inner exception, while every other PostgresException is wrapped with the
                    // original attached.
                    if (e.SqlState.Equals("23505"))
                    {
                        throw new RepositoryException("Chave duplicada");
                    }
                    throw new RepositoryException("Erro ao tentar criar um alerta de dispositivo. ", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return notifyDevice;
        }
        /// <exception cref="RepositoryException">Caso ocorra algum fluxo de exceção num pacote de alerta, será lançada uma exceção.</exception>
        public void Delete(long id)
        {
            var connectionString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using var command = conn.CreateCommand();
                    var sql = new StringBuilder();

                    // Removes the rows whose Id equals id. An id that matches no row deletes
                    // nothing and raises no error, and the value returned by ExecuteScalar is not
                    // used.
                    sql.AppendLine(@"DELETE FROM public.""NotifyDevice"" WHERE ""Id"" = @Id");
                    command.CommandText = sql.ToString();
                    command.Parameters.AddWithValue("Id", id);
                    command.ExecuteScalar();
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar deletar NotifyDevice", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
        }
        /// <summary>
        /// Returns the NotifyDevice linked to GeolocationId with only Id and NotifyId filled, or
        /// null when no row matches. Type, Device and the other members stay at their defaults.
        /// </summary>
        public NotifyDevice GetByGeolocationId(long GeolocationId)
        {
            NotifyDevice notifyDevice = null;

            string connectionString = GetConnectionString("WorkFlow");
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();

                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	    n.\"Id\" ");
                        sql.AppendLine("	   ,n.\"NotifyId\" ");
                        sql.AppendLine("FROM public.\"NotifyDevice\" n ");
                        sql.AppendLine("WHERE n.\"GeolocationId\" = @GeolocationId ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("GeolocationId", GeolocationId);

                        var dataReader = command.ExecuteReader(CommandBehavior.Default);

                        // When several rows share the geolocation, each pass replaces
                        // notifyDevice, so the last row read wins. The query has no ORDER BY, so
                        // the database decides which row that is.
                        while (dataReader.Read())
                        {
                            // A NULL column reads as DBNull, whose ToString is an empty string, so
                            // it maps to 0. Any other value goes through its text form to
                            // Convert.ToInt64; for example, 42 becomes "42" and then 42L.
                            notifyDevice = new NotifyDevice()
                            {
                                Id = String.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt64(dataReader["Id"].ToString()),
                                NotifyId = String.IsNullOrEmpty(dataReader["NotifyId"].ToString()) ? 0 : Convert.ToInt64(dataReader["NotifyId"].ToString())
                            };
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter NotifyDevice", e);
                }
                finally
                {
                    CloseResources(conn);
                }

            }

            return notifyDevice;
        }
        /// <summary>
        /// Lists the NotifyDevice rows whose geolocation belongs to a trajectory of PropertyId,
        /// keeping only rows with Type 2. Each item carries Id, NotifyId, GeolocationId and a
        /// Device holding only its Id. When nothing matches, the result is an empty list, not null.
        /// </summary>
        public ICollection<NotifyDevice> ListByPropertyId(long PropertyId)
        {
            ICollection<NotifyDevice> ListNotifyDevice = new List<NotifyDevice>();

            string connectionString = GetConnectionString("WorkFlow");
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();

                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	    n.\"Id\" ");
                        sql.AppendLine("	   ,n.\"NotifyId\" ");
                        sql.AppendLine("	   ,n.\"GeolocationId\" ");
                        sql.AppendLine("	   ,n.\"DeviceId\" ");
                        sql.AppendLine("FROM public.\"NotifyDevice\" n ");
                        // Because these are inner joins, a NotifyDevice whose geolocation has no
                        // row, or whose geolocation has no matching trajectory, is left out even
                        // when its Type is 2.
                        sql.AppendLine("JOIN public.\"Geolocation\" g ");
                        sql.AppendLine("   ON n.\"GeolocationId\" = g.\"Id\" ");
                        sql.AppendLine("JOIN public.\"Trajectory\" t ");
                        sql.AppendLine("   ON g.\"TrajectoryId\" = t.\"Id\" ");
                        sql.AppendLine("WHERE t.\"PropertyId\" = @PropertyId");
                        // The filter compares against the stored integer code, the same form
                        // Create writes by casting the enum to int.
                        sql.AppendLine("AND n.\"Type\" = 2 ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("PropertyId", PropertyId);

                        var dataReader = command.ExecuteReader(CommandBehavior.Default);

                        NotifyDevice notifyDevice = null;

                        while (dataReader.Read())
                        {
                            // A new object is built for each row, so the list holds distinct
                            // instances. The empty-to-0 rule applies to every column here,
                            // DeviceId included.
                            notifyDevice = new NotifyDevice()
                            {
                                Id = String.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt64(dataReader["Id"].ToString()),
                                NotifyId = String.IsNullOrEmpty(dataReader["NotifyId"].ToString()) ? 0 : Convert.ToInt64(dataReader["NotifyId"].ToString()),                                
                                Device = new Device()
                                {
                                    Id = String.IsNullOrEmpty(dataReader["DeviceId"].ToString()) ? 0 : Convert.ToInt64(dataReader["DeviceId"].ToString())
                                },
                                GeolocationId = String.IsNullOrEmpty(dataReader["GeolocationId"].ToString()) ? 0 : Convert.ToInt64(dataReader["GeolocationId"].ToString()),                                
                            };

                            ListNotifyDevice.Add(notifyDevice);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter os NotifyDevices", e);
                }
                finally
                {
                    CloseResources(conn);
                }

            }

            return ListNotifyDevice;
        }
    }
}
