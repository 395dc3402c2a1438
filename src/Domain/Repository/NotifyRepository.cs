/*
 * Writes and reads alert records in PostgreSQL: Notify rows, the EmailSent flag of NotifyGateway,
 * the users of a property who accept email alerts, and the rows of the get_gateway_notifications
 * database function. Each method gets the "WorkFlow" connection string, opens a fresh pooled
 * connection, runs one parameterized command and closes it in finally through CloseResources. No
 * state is kept between calls, so the methods can be called in any order. A PostgresException
 * raised inside a try block is rethrown as a RepositoryException. Other exceptions pass through,
 * and so do connection failures in the two methods that open before their try.
 */
using CloudantService.Domain.Exceptions;
using CloudantService.Domain.Model;
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using CloudantService.Domain.Enum;
using System.Text;
using CloudantService.Infrastructure.Util;

namespace CloudantService.Domain.Repository
{	
    public class NotifyRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Inserts notify and returns it with Id set from lastval(), the key the insert's sequence
        /// just produced in this session. Active is stored as true whatever notify holds.
        /// </summary>
        public Notify Create(Notify notify)
        {
            string connectionString = GetConnectionString("WorkFlow");

            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        // The builder starts with text and no line break, so the column list
                        // continues on the same line, and the leading spaces of the next
                        // AppendLine keep the words apart.
                        StringBuilder sql = new StringBuilder(@"INSERT INTO public.""Notify"" ");

                        sql.AppendLine("   (\"Type\" ");
                        sql.AppendLine("   ,\"PropertyId\" ");
                        sql.AppendLine("   ,\"Active\" ");
                        sql.AppendLine("   ,\"Date\"  ");
                        sql.AppendLine("   ,\"CreationDate\")  ");

                        sql.AppendLine("VALUES ");
                        sql.AppendLine("   (@Type ");
                        sql.AppendLine("   ,@PropertyId ");
                        sql.AppendLine("   ,@Active ");
                        sql.AppendLine("   ,@Date  ");
                        sql.AppendLine("   ,@CreationDate);  ");
                        sql.AppendLine("SELECT lastval(); ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("Type", (int)notify.Type);
                        command.Parameters.AddWithValue("PropertyId", notify.PropertyId);
                        command.Parameters.AddWithValue("Active", true);
                        // For both timestamp parameters, the value sent is the one assigned to
                        // Value: notify.Date here and notify.CreationDate below.
                        command.Parameters.AddWithValue("Date", NpgsqlDbType.TimestampTz).Value = notify.Date;
                        command.Parameters.AddWithValue("CreationDate", NpgsqlDbType.TimestampTz).Value = notify.CreationDate;

                        notify.Id = (long)command.ExecuteScalar();

                    }
                }
                catch (PostgresException e)
                {
                    // 23505 is PostgreSQL's unique_violation. It is rethrown without the inner
                    // exception, unlike every other database error in this method.
                    if (e.SqlState.Equals("23505"))
                    {
                        throw new RepositoryException("Chave duplicada");
                    }
                    throw new RepositoryException("Erro ao tentar criar um alerta. ", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return notify;
        }

        /// <exception cref="RepositoryException">Caso ocorra algum fluxo de exceção num pacote de alerta, será lançada uma exceção.</exception>
        public void Delete(long id)
        {
            // With using var, the connection is disposed when the method returns, after the
            // finally block has closed it. An id that matches no row changes nothing and raises no
            // error.
            var connectionString = GetConnectionString("WorkFlow");

            using var conn = new NpgsqlConnection(connectionString);
            try
            {
                conn.Open();

                using var command = conn.CreateCommand();
                var sql = new StringBuilder();

                sql.AppendLine(@"DELETE FROM public.""Notify"" WHERE ""Id"" = @Id");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("Id", id);
                command.ExecuteScalar();
            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao tentar deletar Notify", e);
            }
            finally
            {
                CloseResources(conn);
            }            
        }        
        /// <summary>
        /// Changes only the PropertyId of the row whose Id is notify.Id; every other member of
        /// notify is ignored. An Id with no row updates nothing and raises no error.
        /// </summary>
        public void UpdatePropertyIdOnNotify(Notify notify)
        {
            var connectionString = GetConnectionString("WorkFlow");

            using var conn = new NpgsqlConnection(connectionString);
            try
            {
                conn.Open();

                using var command = conn.CreateCommand();
                var sql = new StringBuilder(@"UPDATE public.""Notify"" SET ");
                sql.AppendLine(" \"PropertyId\" = @PropertyId WHERE \"Id\" = @Id");

                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("Id", notify.Id);
                command.Parameters.AddWithValue("PropertyId", notify.PropertyId);
                command.ExecuteScalar();
            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao fazer update em Notify", e);
            }
            finally
            {
                CloseResources(conn);
            }
        }

        

        /// <summary>
        /// Sets EmailSent to true on the NotifyGateway row with the given Id. Nothing in this class
        /// sets it back to false, and an Id that matches no row is not reported.
        /// </summary>
        public void UpdateSentNotifyGateway(long Id)
        {
            var connectionString = GetConnectionString("WorkFlow");

            using var conn = new NpgsqlConnection(connectionString);
            try
            {
                conn.Open();

                using var command = conn.CreateCommand();
                var sql = new StringBuilder();
                
                sql.AppendLine("UPDATE public.\"NotifyGateway\" ");
                sql.AppendLine("		SET \"EmailSent\" = true ");
                sql.AppendLine("       WHERE \"Id\" = @Id");

                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("Id", Id);
                command.ExecuteScalar();
            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao fazer update na NotifyGateway", e);
            }
            finally
            {
                CloseResources(conn);
            }
        }



        /// <summary>
        /// Returns the users linked to propertyId through UserProperty who are active, have
        /// accepted the terms and receive email notifies. A property with no such user yields an
        /// empty list.
        /// </summary>
        public List<UserEmail> GetUsersReceiveAlerts(long propertyId)
        {
            string connectionString = GetConnectionString("WorkFlow");
            List<UserEmail> users = new List<UserEmail>();

            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                // Open and BeginTransaction run before the try block, so a failure in either is
                // not wrapped in a RepositoryException.
                conn.Open();
                NpgsqlTransaction trans = conn.BeginTransaction();
                try
                {
                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT  ");
                        sql.AppendLine("    us.\"Id\",  ");
                        sql.AppendLine("    us.\"Email\",  ");
                        sql.AppendLine("    us.\"Name\",  ");
                        sql.AppendLine("    us.\"DefaultLanguage\"  ");
                        // The comma join, with the Id match in WHERE, acts as an inner join. A
                        // user therefore appears once for each matching UserProperty row, so two
                        // links to the same property list that user twice.
                        sql.AppendLine("FROM public.\"User\" us, public.\"UserProperty\" up  ");
                        sql.AppendLine("WHERE us.\"Id\" = up.\"UserId\" AND up.\"PropertyId\" = @PropertyId ");
                        sql.AppendLine("AND us.\"ReceiveEmailNotifies\" = true AND us.\"Active\" = true ");
                        sql.AppendLine("AND us.\"AcceptanceTerms\" = true  ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        using (NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
                        {
                            while (reader.Read())
                            {
                                // Columns are read by position, so the SELECT order Id, Email,
                                // Name, DefaultLanguage must be kept. GetString throws on a NULL
                                // in any of the three text columns, and that error is not a
                                // PostgresException.
                                users.Add(
                                    new UserEmail()
                                    {
                                        Id = reader.GetInt64(0),
                                        Email = reader.GetString(1),
                                        Name = reader.GetString(2),
                                        DefaultLanguage = reader.GetString(3)
                                    }
                                );
                            }
                        }
                    }

                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao receber os usuarios que podem receber emails. ", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return users;
        }

        /// <summary>
        /// Maps every row of get_gateway_notifications() to a NotifyGateway by column position, so
        /// the function's result columns must keep this order and these types. Ordinal 3 must be a
        /// smallint for GetInt16, 7 a bigint, 10 a boolean, and the rest text.
        /// </summary>
        public List<NotifyGateway> GetGatewayNotifications()
        {
            string connectionString = GetConnectionString("WorkFlow");
            List<NotifyGateway> notifyGateways = new List<NotifyGateway>();

            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                // The connection opens before the try block, so a failure to connect escapes as
                // the raw exception.
                conn.Open();
                try
                {
                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        command.CommandText = @"select * from get_gateway_notifications()";

                        using (NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
                        {
                            while (reader.Read())
                            {
                                 // Type goes through text: a stored 2 becomes "2". Enum.Parse on a
                                 // numeric string returns that number cast to the enum even when
                                 // no member has it, so an unknown code passes through instead of
                                 // failing.
                                 notifyGateways.Add(
                                    new NotifyGateway()
                                    {
                                        Email = reader.GetString(0),
                                        Username = reader.GetString(1),
                                        Language = reader.GetString(2),
                                        Type = (NotifyGatewayTypeEnum)System.Enum.Parse(typeof(NotifyGatewayTypeEnum), reader.GetInt16(3).ToString()),
                                        Property = reader.GetString(4),
                                        Gateway = reader.GetString(5),
                                        Server = reader.GetString(6),
                                        Id = reader.GetInt64(7),
                                        Subject = reader.GetString(8),
                                        Message = reader.GetString(9),
                                        EmailSent = reader.GetBoolean(10)
                                    }
                                );
                            }
                        }
                    }

                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao ler NotifyGateway ", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return notifyGateways;
        }
        /// <summary>
        /// Lists every Notify row with only Id filled. An empty table gives an empty list.
        /// </summary>
        public List<Notify> GetAllNotifies()
        {

            string connectionString = GetConnectionString("WorkFlow");

            List<Notify> Notifies = new List<Notify>();

            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT  ");
                        sql.AppendLine("   n.\"Id\"  ");
                        sql.AppendLine("   ,n.\"UserId\"  ");
                        sql.AppendLine("   ,n.\"Read\" ");
                        sql.AppendLine(@"FROM public.""Notify"" n ");

                        command.CommandText = sql.ToString();

                        var dataReader = command.ExecuteReader(CommandBehavior.Default);

                        Notify notify = null;
                        while (dataReader.Read())
                        {
                            notify = new Notify()
                            {
                                Id = String.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt64(dataReader["Id"].ToString())
                            };

                            Notifies.Add(notify);
                        }

                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao ler os Notifies ", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return Notifies;
        }

        /// <summary>
        /// Finds a notify's property by following NotifyDevice, Geolocation and Trajectory. It
        /// returns 0 when notifyId matches no Notify. It also returns 0 when the chain is broken,
        /// because the LEFT JOINs still return the Notify row with a NULL PropertyId, which reads
        /// as an empty string.
        /// </summary>
        public long GetPropertyIdFromNotify(long notifyId)
        {
            long PropertyId = 0;
            string connectionString = GetConnectionString("WorkFlow");
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();

                        sql.AppendLine("SELECT  ");
                        sql.AppendLine("   t.\"PropertyId\"  ");
                        sql.AppendLine(@"FROM public.""Notify"" n ");
                        sql.AppendLine(@"LEFT JOIN public.""NotifyDevice"" nd");
                        sql.AppendLine("   ON n.\"Id\" = nd.\"NotifyId\" ");
                        sql.AppendLine("LEFT JOIN public.\"Geolocation\" g");
                        sql.AppendLine("   ON g.\"Id\" = nd.\"GeolocationId\" ");
                        sql.AppendLine("LEFT JOIN public.\"Trajectory\" t");
                        sql.AppendLine("   ON t.\"Id\" = g.\"TrajectoryId\" ");
                        sql.AppendLine("WHERE n.\"Id\" = @notifyId ");

                        command.CommandText = sql.ToString();

                        command.Parameters.AddWithValue("notifyId", notifyId);

                        var dataReader = command.ExecuteReader(CommandBehavior.Default);

                        // A notify with several NotifyDevice rows yields one row for each, and the
                        // loop keeps the last one read. With no ORDER BY, the database decides
                        // which one that is.
                        while (dataReader.Read())
                        {
                            PropertyId = String.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? 0 : Convert.ToInt64(dataReader["PropertyId"].ToString());
                        }

                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao buscar o PropertyId do Notify. ", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return PropertyId;
        }

    }
}
