/*
 * Inserts UserNotify rows, each the read flag of one user for one notification, into PostgreSQL on
 * the "WorkFlow" connection, and turns server errors into plain Exceptions.
 */
using CloudantService.Domain.Exceptions;
using CloudantService.Domain.Model;
using Npgsql;
using System;
using System.Data.Common;
using System.Text;

namespace CloudantService.Domain.Repository
{
    public class UserNotifyRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Returns the same object unchanged: no id is read back. A unique violation (SqlState
        /// 23505) throws without the inner exception, other server errors are wrapped with it, and
        /// failures that are not PostgresException propagate as they are.
        /// </summary>
        public UserNotify Create(UserNotify userNotify)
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
                        sb.AppendLine("INSERT INTO public.\"UserNotify\" ");
                        sb.AppendLine("           (\"NotifyId\" ");
                        sb.AppendLine("           ,\"UserId\" ");
                        sb.AppendLine("           ,\"Read\")  ");
                        sb.AppendLine("VALUES ");
                        sb.AppendLine("           (@notifyId ");
                        sb.AppendLine("           ,@userId ");
                        sb.AppendLine("           ,@read);  ");

                        cmd.CommandText = sb.ToString();

                        cmd.Parameters.AddWithValue("notifyId", userNotify.NotifyId);
                        cmd.Parameters.AddWithValue("userId", userNotify.UserId);
                        cmd.Parameters.AddWithValue("read", userNotify.Read);

                        // The insert has no RETURNING clause, so the scalar result is null and is
                        // discarded; only the inserted row matters.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    if (e.SqlState.Equals("23505"))//unique
                    {
                        throw new Exception("Chave duplicada para AnimalId e DateTimeEvent");
                    }

                    throw new Exception("Erro ao tentar criar objeto UserNotify", e);
                }
                finally
                {
                    // Runs on every path, before the using block disposes the connection.
                    CloseResources(conn);
                }
            }
            return userNotify;
        }
    }
}
