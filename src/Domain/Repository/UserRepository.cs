/*
 * Reads from PostgreSQL the ids of users linked to a property who may see its notifications, and
 * wraps server errors in RepositoryException.
 */
using CloudantService.Domain.Exceptions;
using CloudantService.Domain.Model;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace CloudantService.Domain.Repository
{
    public class UserRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Always returns a list, which is empty when nothing matches; ids are added in reader
        /// order, one for each matching UserProperty row, so duplicates are not removed.
        /// </summary>
        public ICollection<long> GetAllUserIdWhoCanViewNotifies(long propertyId)
        {
            ICollection<long> users = new List<long>();
            var connString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder stb = new StringBuilder("SELECT   ");
                        stb.AppendLine("    up.\"UserId\"  ");
                        stb.AppendLine("FROM public.\"UserProperty\" up ");
                        stb.AppendLine("LEFT JOIN public.\"User\" u");
                        // Active sits in the join condition, so an inactive user still leaves its
                        // UserProperty row with NULL user columns; the WHERE tests on ViewNotifies
                        // and AcceptanceTerms then reject those rows, leaving only active users
                        // with both flags true.
                        stb.AppendLine("   ON up.\"UserId\" = u.\"Id\" AND u.\"Active\" = true ");
                        stb.AppendLine("WHERE up.\"PropertyId\" = @PropertyId  AND u.\"ViewNotifies\" = true  ");
                        stb.AppendLine("AND u.\"AcceptanceTerms\" = true  ");

                        cmd.CommandText = stb.ToString();

                        cmd.Parameters.AddWithValue("PropertyId", propertyId);

                        NpgsqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                        long userId = 0;
                        while (reader.Read())
                        {
                            // A NULL UserId becomes 0 and is still added to the list.
                            userId = (string.IsNullOrEmpty(reader["UserId"].ToString())) ? 0 : Convert.ToInt64(reader["UserId"].ToString());
                            users.Add(userId);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgresException is wrapped here; any other failure propagates
                    // unchanged.
                    throw new RepositoryException("Erro ao tentar listar os ids dos usuarios que podem visualizar notificações.", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return users;
        }
    }
}
