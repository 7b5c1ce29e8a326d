/*
 * Holds the SQLite database file name and turns it into a Data Source connection string.
 */
namespace PSWData.Utils.Configurations
{
    public class DatabaseConfiguration
    {

        public string Filename { get; set; }


        public string GetConnectionUrl()
        {
            string connectionUrl = "Data Source={{filename}}".Replace("{{filename}}", Filename);
            return connectionUrl;
        }

    }
}
