using Microsoft.Data.Sqlite;

namespace EasyCore
{
    /// <summary>
    /// The runway details of a RUNWAYS feature: the runway number at its first end and the
    /// parallel-runway letter (L, R, C or empty).
    /// </summary>
    public class DBRunwayFeature
    {
        public DBRunwayFeature(SqliteConnection mapConnection, int dbFeatureId)
        {
            Designation = "";
            using (var command = new SqliteCommand("SELECT Heading, Designation FROM Runway WHERE FeatureId = @id", mapConnection))
            {
                command.Parameters.AddWithValue("@id", dbFeatureId);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        Heading = reader.GetInt32(0);
                        Designation = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    }
                }
            }
        }

        public int Heading { get; private set; }
        public string Designation { get; private set; }
    }
}
