/*
 * Groups a client's settings as plain settable properties: the database connection and table
 * prefix, the folders for logs, exports and multimedia, the fields to export and the webhook
 * options, with no defaults or checks.
 */
namespace ImportPropals
{
    public class AppConfig
    {
        // Identification du client
        public string ClientName { get; set; }

        // Configuration de la base de données
        public string DatabaseServer { get; set; }
        public string DatabaseUsername { get; set; }
        public string DatabasePassword { get; set; }
        public string DatabaseName { get; set; }
        public string TablesPrefix { get; set; }
        public bool UseWindowsAuth { get; set; }
        /// <summary>
        /// Until assigned, every string here is null and every flag is false.
        /// </summary>
        public string LogsPath { get; set; }
        public string ExportsPath { get; set; }
        public string FieldsToExport { get; set; }
        public bool SendToWebhook { get; set; }
        public string PathWebhook { get; set; }
        public string compteCollectif { get; set; }
        public string MultimediaPath { get; set; }
    }
}
