/*
 * Sets or clears the Fallen flag of one device row by its Id, wrapping PostgreSQL errors in
 * RepositoryException.
 */
using CloudantService.Domain.Exceptions;
using Npgsql;
using System.Text;

namespace CloudantService.Domain.Repository
{
    public class DeviceRepository : NpgsqlBaseRepository
    {
        public void UpdateFallen(long deviceId, bool fallen)
        {
            var connectionString = GetConnectionString("WorkFlow");

            // Declaration-form using: the connection is disposed when the method ends.
            using var conn = new NpgsqlConnection(connectionString);
            try
            {
                conn.Open();

                using var command = conn.CreateCommand();
                var sql = new StringBuilder(@"UPDATE public.""Device"" SET ");
                sql.AppendLine(" \"Fallen\" = @Fallen WHERE \"Id\" = @Id");

                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("Id", deviceId);
                command.Parameters.AddWithValue("Fallen", fallen);
                // ExecuteScalar only runs the UPDATE; nothing is read, and an unknown Id changes
                // no row without raising an error.
                command.ExecuteScalar();
            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao fazer update em Device", e);
            }
            finally
            {
                CloseResources(conn);
            }
        }
    }
}
