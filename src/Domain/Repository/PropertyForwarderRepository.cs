/*
 * Loads one PropertyForwarder together with the owner and name of its linked property, then loads
 * the field-name mapping stored for that forwarder on the same open connection. The first reader
 * is disposed before the second command runs; Npgsql requires this because a connection allows
 * only one open reader at a time. A missing forwarder returns null and skips the second query.
 * Database errors are rethrown as a plain Exception rather than a RepositoryException.
 */
using CloudantService.Domain.Enum;
using CloudantService.Domain.Model;
using CloudantService.Infrastructure.Util;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Text;

namespace CloudantService.Domain.Repository
{
    public class PropertyForwarderRepository : NpgsqlBaseRepository
    {
        public PropertyForwarder GetById(long id)
        {
            string connectionString = GetConnectionString("WorkFlow");

            PropertyForwarder propertyForwarder = null;
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   pf.\"Url\",    ");
                        sql.AppendLine("   pf.\"User\", ");
                        sql.AppendLine("   pf.\"Password\", ");
                        sql.AppendLine("   p.\"OwnerName\" AS Owner, ");
                        sql.AppendLine("   p.\"Name\" as Property ");
                        sql.AppendLine("FROM \"PropertyForwarder\" pf ");
                        // Because of the inner join, a forwarder with no Property row counts as
                        // missing and null is returned. When several properties point at the
                        // forwarder, only the first row read is used.
                        sql.AppendLine("JOIN \"Property\" p ON p.\"PropertyForwarderId\" = pf.\"Id\" ");
                        sql.AppendLine("WHERE pf.\"Id\" = @PropertyForwarderId  ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("PropertyForwarderId", id);

                        using (var reader = command.ExecuteReader(System.Data.CommandBehavior.Default))
                        {
                            if (reader.Read())
                            {
                                // Text columns are read with ToString, so a NULL Url, User or
                                // Password becomes an empty string instead of null.
                                propertyForwarder = new PropertyForwarder()
                                {
                                    Url = reader["Url"].ToString(),
                                    User = reader["User"].ToString(),
                                    Password = reader["Password"].ToString(),
                                    PropertyOwner = reader["Owner"].ToString(),
                                    PropertyName = reader["Property"].ToString()
                                };
                            }
                        }
                    }

                    if (propertyForwarder != null)
                    {
                        // Fields
                        Dictionary<PropertyForwarderFieldsEnum, string> fields = new Dictionary<PropertyForwarderFieldsEnum, string>();

                        using (NpgsqlCommand command = conn.CreateCommand())
                        {
                            // The ORDER BY fixes the order of the Add calls; Dictionary itself
                            // does not document its enumeration order.
                            command.CommandText = "SELECT \"LorvenoName\", \"ClientName\" FROM \"PropertyForwarderFields\" WHERE \"PropertyForwarderId\" = @PropertyForwarderId ORDER BY \"OrderJSON\" ";
                            command.Parameters.AddWithValue("PropertyForwarderId", id);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Enum.Parse throws on a name it does not know. A duplicate
                                    // "LorvenoName" makes Dictionary.Add throw. Neither error is
                                    // a PostgresException.
                                    var name = (PropertyForwarderFieldsEnum)System.Enum.Parse(typeof(PropertyForwarderFieldsEnum), reader["LorvenoName"].ToString());
                                    fields.Add(name, reader["ClientName"].ToString());
                                }
                            }
                        }

                        // Fields is assigned only when at least one row was read, so a forwarder
                        // with no field rows keeps whatever value the PropertyForwarder
                        // constructor gives Fields.
                        if (fields.Count > 0)
                        {
                            propertyForwarder.Fields = fields;
                        }
                    }
                }
                catch (Npgsql.PostgresException e)
                {
                    throw new Exception("Erro ao retornar PropertyForwarder", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            return propertyForwarder;
        }
    }
}
