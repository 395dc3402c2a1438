/*
 * Finds a lot's area and evaluates the geometry of a georeferencing row inside PostgreSQL. The
 * three geometry checks each pass a fixed SQL expression to ExecuteOnPolygon, which runs it
 * against one "Georeferencing" row with the point, id and accuracy bound as parameters and returns
 * the raw scalar. Each caller converts that scalar with Convert, so a missing row becomes false,
 * 0.0 or 0.
 */
using CloudantService.Domain.Exceptions;
using CloudantService.Domain.Model;
using Npgsql;
using System;
using System.Text;

namespace CloudantService.Domain.Repository
{
    /// <summary>
    /// Repository for the areas and the georeferenced polygons of areas and properties. The
    /// geometry is done by PostgreSQL's own polygon and point types.
    /// </summary>
    public class AreaRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Returns the area that the lot is assigned to, or null.
        /// </summary>
        public Area GetByLotId(long lotId)
        {
            Area area = null;
            var connString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder stb = new StringBuilder();
                        stb.AppendLine("SELECT a.\"Id\", a.\"Name\", a.\"GeoreferencingId\" ");
                        stb.AppendLine("FROM public.\"Area\" a ");
                        // A lot whose AreaId is NULL or points to no area yields no row, so the
                        // result is null.
                        stb.AppendLine("JOIN public.\"Lot\" l ON l.\"AreaId\" = a.\"Id\" ");
                        stb.AppendLine("WHERE l.\"Id\" = @lotId ");

                        cmd.CommandText = stb.ToString();
                        cmd.Parameters.AddWithValue("lotId", lotId);

                        using (NpgsqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.Default))
                        {
                            if (reader.Read())
                            {
                                area = new Area();
                                area.Id = Convert.ToInt64(reader["Id"]);
                                area.Name = reader["Name"].ToString();
                                // A NULL GeoreferencingId reads as 0.
                                area.GeoreferencingId = (string.IsNullOrEmpty(reader["GeoreferencingId"].ToString())) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter a área do lote", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return area;
        }

        /// <summary>
        /// True when the point is inside the polygon or within gpsAccuracy of it, in the units of
        /// the coordinates.
        /// </summary>
        public bool VerifyPointInsideArea(Point point, long georeferencingId, double gpsAccuracy)
        {
            // @> tests containment and <-> gives the distance to the polygon; e.g. a point 0.0005
            // outside an edge passes with an accuracy of 0.001 but fails with 0.0001.
            return Convert.ToBoolean(ExecuteOnPolygon("g.\"Polygon\" @> @point OR (@point <-> g.\"Polygon\") <= @accuracy", point, georeferencingId, gpsAccuracy));
        }

        public double DistanceBetweenAreaAndPoint(Point point, long georeferencingId)
        {
            // The distance is 0 for a point inside the polygon and positive outside it.
            return Convert.ToDouble(ExecuteOnPolygon("@point <-> g.\"Polygon\"", point, georeferencingId, 0));
        }

        public int CountNumberOfVertices(long georeferencingId)
        {
            // The empty Point only fills the parameter list; npoints does not use @point.
            return Convert.ToInt32(ExecuteOnPolygon("npoints(g.\"Polygon\")", new Point(), georeferencingId, 0));
        }

        /// <summary>
        /// Evaluates one expression on the georeferenced polygon; null when there is none.
        /// </summary>
        private object ExecuteOnPolygon(string expression, Point point, long georeferencingId, double gpsAccuracy)
        {
            var connString = GetConnectionString("WorkFlow");

            using (var conn = new NpgsqlConnection(connString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        // The expression is spliced in as SQL text, so it has to come from this
                        // class's fixed strings; values go only through the parameters.
                        cmd.CommandText = "SELECT " + expression + " FROM public.\"Georeferencing\" g WHERE g.\"Id\" = @georeferencingId ";

                        cmd.Parameters.AddWithValue("point", ParsePoint(point));
                        cmd.Parameters.AddWithValue("georeferencingId", georeferencingId);
                        // All three parameters are bound on every call, whether or not the
                        // expression refers to them.
                        cmd.Parameters.AddWithValue("accuracy", gpsAccuracy);

                        // Returns null when no georeferencing row has this id, and otherwise the
                        // first column of the first row.
                        return cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar consultar o georreferenciamento", e);
                }
                finally
                {
                    // Runs after the scalar has been read, so the value is taken before the
                    // connection closes.
                    CloseResources(conn);
                }
            }
        }
    }
}
