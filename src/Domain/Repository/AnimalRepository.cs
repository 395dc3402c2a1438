/*
 * Looks up the animal wearing the device whose code a reading carries. It builds the animal with
 * its property, its device, the device model's accuracy and the per-alert switches from one joined
 * query. Each nullable column is read through ToString, where a database NULL becomes an empty
 * string, and is then mapped to 0, an empty string, Male or false. PostgreSQL errors surface as
 * RepositoryException, and the connection is closed in finally whether or not the read succeeds.
 */
using CloudantService.Domain.Enum;
using CloudantService.Domain.Exceptions;
using CloudantService.Domain.Model;
using Npgsql;
using System;
using System.Text;

namespace CloudantService.Domain.Repository
{
    /// <summary>
    /// Reads the animals together with the property and the device that they wear.
    /// </summary>
    public class AnimalRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Returns the animal wearing the device whose code matches the EUI (case-insensitive), or
        /// null. Missing ids read as 0.
        /// </summary>
        public Animal VerifyExistAnimalWithDevice(string deviceEUI)
        {
            Animal animal = null;
            // Connection string name "WorkFlow", the same one each repository in this document
            // uses.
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
                        stb.AppendLine("	a.\"Id\", a.\"Code\", a.\"Nickname\", a.\"SubSpecie\", a.\"Gender\", a.\"LotId\" ");
                        stb.AppendLine("	,p.\"Id\" AS PropertyId, p.\"OwnerName\", p.\"Timezone\", p.\"OffsetUTC\" ");
                        stb.AppendLine("	,p.\"GeoreferencingId\", p.\"PropertyForwarderId\" ");
                        stb.AppendLine("	,dev.\"Id\" AS DeviceId, dev.\"Code\" AS DeviceCode, dev.\"Fallen\", dm.\"GPSAccuracy\" ");
                        stb.AppendLine("	,dev.\"BatteryAlert\", dev.\"AnimalOutAreaAlert\", dev.\"AnimalOutPropertyAlert\" ");
                        stb.AppendLine("	,dev.\"AnomalyOnDeviceAlert\", dev.\"DeviceResetAlert\", dev.\"FallenDeviceAlert\" ");
                        stb.AppendLine("	,dev.\"ReturnToActiveAlert\" ");
                        stb.AppendLine("FROM public.\"Animal\" a ");
                        // Inner join: an animal without a device, or a device without an animal,
                        // never matches.
                        stb.AppendLine("JOIN public.\"Device\" dev ON a.\"DeviceId\" = dev.\"Id\" ");
                        // Left joins keep the animal when the property or the device model is
                        // missing; their columns then come back as NULL and are mapped to defaults
                        // below.
                        stb.AppendLine("LEFT JOIN public.\"Property\" p ON a.\"PropertyId\" = p.\"Id\" ");
                        stb.AppendLine("LEFT JOIN public.\"DeviceModel\" dm ON dev.\"DeviceModelId\" = dm.\"Id\" ");
                        // Both sides are lowered, so "ABC" and "abc" match.
                        stb.AppendLine("WHERE LOWER(dev.\"Code\") = LOWER(@device) ");

                        cmd.CommandText = stb.ToString();
                        cmd.Parameters.AddWithValue("device", deviceEUI);

                        using (NpgsqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.Default))
                        {
                            // Only the first matching row is read; with no row the method returns
                            // null.
                            if (reader.Read())
                            {
                                animal = new Animal();
                                // DBNull.ToString() is an empty string, which this check maps to
                                // 0; e.g. "42" becomes 42.
                                animal.Id = (string.IsNullOrEmpty(reader["Id"].ToString())) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                                animal.Code = reader["Code"].ToString();
                                animal.Nickname = reader["Nickname"].ToString();
                                animal.SubSpecie = reader["SubSpecie"].ToString();
                                // Enum.TryParse accepts a name or a number: "Female" or "1" give
                                // Female, while NULL (an empty string) or an unknown name falls
                                // back to Male.
                                animal.Gender = System.Enum.TryParse(reader["Gender"].ToString(), out TextsEnum gender) ? gender : TextsEnum.Male;
                                animal.LotId = (string.IsNullOrEmpty(reader["LotId"].ToString())) ? 0 : Convert.ToInt64(reader["LotId"].ToString());

                                animal.Property = new Property();
                                animal.Property.Id = (string.IsNullOrEmpty(reader["PropertyId"].ToString())) ? 0 : Convert.ToInt64(reader["PropertyId"].ToString());
                                animal.Property.Owner = reader["OwnerName"].ToString();
                                animal.Property.Timezone = reader["Timezone"].ToString();
                                // Read as a short hour offset, the type DateUtil.convertToTimezone
                                // takes; "-3" becomes -3 and NULL becomes 0.
                                animal.Property.offsetUTC = (string.IsNullOrEmpty(reader["OffsetUTC"].ToString())) ? (short)0 : Convert.ToInt16(reader["OffsetUTC"].ToString());
                                animal.Property.GeoreferencingId = (string.IsNullOrEmpty(reader["GeoreferencingId"].ToString())) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                                animal.Property.PropertyForwarderId = (string.IsNullOrEmpty(reader["PropertyForwarderId"].ToString())) ? 0 : Convert.ToInt64(reader["PropertyForwarderId"].ToString());

                                animal.Device = new Device();
                                animal.Device.Id = (string.IsNullOrEmpty(reader["DeviceId"].ToString())) ? 0 : Convert.ToInt64(reader["DeviceId"].ToString());
                                animal.Device.Code = reader["DeviceCode"].ToString();
                                // A NULL arrives as DBNull, which the as-cast turns into null and
                                // then false; the same holds for every alert switch below.
                                animal.Device.Fallen = reader["Fallen"] as bool? ?? false;
                                animal.Device.DeviceModel = new DeviceModel();
                                // With no device model the accuracy is 0, so
                                // AreaRepository.VerifyPointInsideArea given this value would
                                // accept only points inside or on the polygon.
                                animal.Device.DeviceModel.GPSAccuracy = (string.IsNullOrEmpty(reader["GPSAccuracy"].ToString())) ? 0 : Convert.ToDouble(reader["GPSAccuracy"]);
                                animal.Device.DeviceAlertPermissions = new DeviceAlertPermissions()
                                {
                                    BatteryAlert = reader["BatteryAlert"] as bool? ?? false,
                                    AnimalOutAreaAlert = reader["AnimalOutAreaAlert"] as bool? ?? false,
                                    AnimalOutPropertyAlert = reader["AnimalOutPropertyAlert"] as bool? ?? false,
                                    AnomalyOnDeviceAlert = reader["AnomalyOnDeviceAlert"] as bool? ?? false,
                                    DeviceResetAlert = reader["DeviceResetAlert"] as bool? ?? false,
                                    FallenDeviceAlert = reader["FallenDeviceAlert"] as bool? ?? false,
                                    ReturnToActiveAlert = reader["ReturnToActiveAlert"] as bool? ?? false
                                };
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgresException is wrapped; other failures, such as a connection
                    // error or a FormatException from a malformed number, propagate as they are.
                    throw new RepositoryException("Erro ao tentar buscar o animal do dispositivo", e);
                }
                finally
                {
                    // Runs on both success and failure; the using block disposes the connection as
                    // well.
                    CloseResources(conn);
                }
            }
            return animal;
        }
    }
}
