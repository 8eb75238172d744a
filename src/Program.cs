using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using Objets100cLib;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace ImportPropals
{
    partial class Program
    {
        // Logging helper methods
        private static string GetTimestamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// The processed and error folders are children of the scanned folder, and
        /// Directory.GetFiles with a pattern searches only the top directory, so files already
        /// moved there are not listed again on later runs.
        /// </summary>
        private static string GetProcessedFolder(string baseFolder) => Path.Combine(baseFolder, "processed");
        private static string GetErrorFolder(string baseFolder) => Path.Combine(baseFolder, "error");

        /// <summary>
        /// Logs only when the folder is actually created; an existing folder is left untouched and
        /// produces no message.
        /// </summary>
        private static void EnsureFolderExists(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
                Log("INFO", $"Created folder: {folderPath}");
            }
        }



        private static string GetLogFilePath()
        {
           
            // The file name carries the local date as yyyyMMdd, so each calendar day gets its own
            // file and a run that crosses midnight splits its output across two files.
            string day = DateTime.Now.ToString("yyyyMMdd");
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", $"ImportPropals_{day}.log");
        }

        /// <summary>
        /// The level string picks both the console colour and the padding after the bracketed
        /// level; any level not listed, such as START, keeps the unpadded format and dark green.
        /// The console line is written before the file append, and a failed append is reported on
        /// the console instead of propagating to the caller.
        /// </summary>
        private static void Log(string level, string message)
        {
            var timestamp = GetTimestamp();
            var logMessage = $"[{timestamp}] [{level}] {message}";
            
            // Add appropriate prefix based on log level
            switch (level)
            {
                case "ERROR":
                    Console.ForegroundColor = ConsoleColor.Red;
                    // The spaces after each level make every known level end at the same column:
                    // "[ERROR]" is 7 characters plus 4 spaces, "[WARNING]" and "[SUCCESS]" are 9
                    // plus 2, and "[INFO]" is 6 plus 5, giving 11 in each case.
                    logMessage = $"[{timestamp}] [{level}]    {message}";
                    break;
                case "WARNING":
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    logMessage = $"[{timestamp}] [{level}]  {message}";
                    break;
                case "INFO":
                    Console.ForegroundColor = ConsoleColor.Blue;
                    logMessage = $"[{timestamp}] [{level}]     {message}";
                    break;
                case "SUCCESS":
                    Console.ForegroundColor = ConsoleColor.Green;
                    logMessage = $"[{timestamp}] [{level}]  {message}";
                    break;
                default:
                    Console.ForegroundColor = ConsoleColor.DarkGreen;
                    break;
            }

            Console.WriteLine(logMessage);
            Console.ResetColor();
            try
            {
                // AppendAllText creates the file but not its directory, so this relies on Main
                // having created the logs folder before the first Log call.
                File.AppendAllText(GetLogFilePath(), logMessage + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[LOG ERROR] Failed to write to log file: {ex.Message}");
                Console.ResetColor();
            }
        }




    /// <summary>
    /// Initialised before Main runs; it names the same directory that GetLogFilePath writes into.
    /// </summary>
    static string logsFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
    /// <summary>
    /// Main returns early, before any Sage object is created, when the configuration folder or file
    /// is missing or deserialises to null. Otherwise it opens the bases, processes files, then
    /// closes the bases. Exceptions raised inside the try are logged with their message and the
    /// first inner exception only.
    /// </summary>
    static async Task Main(string[] args)
    {
        // S'assurer que le dossier logs existe
        if (!Directory.Exists(logsFolderPath))
        {
            Directory.CreateDirectory(logsFolderPath);
            // Written straight to the console, so this notice appears in no log file.
            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [INFO] Created logs folder: {logsFolderPath}");
        }

        // Banner lines use the START level, so they take the default dark green colour and are
        // also appended to the day's log file.
        Log("START", " ================================================================================= ");
        Log("START", "            ");
        Log("START", " ███████╗██████╗ ██╗ ██████╗ ██████╗ ███╗   ██╗███╗   ██╗███████╗ ██████╗████████╗");
        Log("START", " ██╔════╝██╔══██╗██║██╔════╝██╔═══██╗████╗  ██║████╗  ██║██╔════╝██╔════╝╚══██╔══╝");
        Log("START", " █████╗  ██║  ██║██║██║     ██║   ██║██╔██╗ ██║██╔██╗ ██║█████╗  ██║        ██║   ");
        Log("START", " ██╔══╝  ██║  ██║██║██║     ██║   ██║██║╚██╗██║██║╚██╗██║██╔══╝  ██║        ██║   ");
        Log("START", " ███████╗██████╔╝██║╚██████╗╚██████╔╝██║ ╚████║██║ ╚████║███████╗╚██████╗   ██║   ");
        Log("START", " ╚══════╝╚═════╝ ╚═╝ ╚═════╝ ╚═════╝ ╚═╝  ╚═══╝╚═╝  ╚═══╝╚══════╝ ╚═════╝   ╚═╝   ");
        Log("START", "            ");
        Log("START", "  ================================================================================= ");
        Log("START", "  Developed by Contoso Labs - version 3.0.0");
        Log("START", "  Process - Import Proposals (Sage 100c SPC - Objets metiers)");
        Log("START", "  ================================================================================= ");
        Log("START", "   Application started");

        // Add top-level exception handling
        AppDomain.CurrentDomain.UnhandledException += (s, e) => {
            Log("ERROR", "Unhandled exception occurred!");
            Log("ERROR", $"Details: {e.ExceptionObject}");
        };

        try
        {
            string configFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configurations");
            string configFilePath = Path.Combine(configFolderPath, "config.json");
            // Logged before the existence check, so the expected path is reported even when
            // nothing is found there.
            Log("INFO", $"Configuration loaded from: {configFilePath}");

            // Both the folder and the file must exist beside the executable; either one missing
            // ends the run without touching Sage.
            if (!Directory.Exists(configFolderPath) || !File.Exists(configFilePath))
            {
                Log("ERROR", "Configuration not found. Please ensure the 'configurations' folder and 'config.json' file exist.");
                Console.WriteLine("Appuyez sur une touche pour quitter...");
                return;
            }

            // Read configuration
            string json = File.ReadAllText(configFilePath);
            // Json.NET yields null for empty text, which is handled just below; malformed JSON
            // throws and ends in the outer catch.
            AppConfig config = JsonConvert.DeserializeObject<AppConfig>(json);

            if (config == null)
            {
                Log("ERROR", "Failed to read configuration file or file is empty.");
                Console.WriteLine("Appuyez sur une touche pour quitter...");
                return;
            }

            // Created when absent, so a first run simply finds zero XML files instead of failing
            // on a missing directory.
            string documentsFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents");
            if (!Directory.Exists(documentsFolderPath))
            {
                Directory.CreateDirectory(documentsFolderPath);
            }

            Log("INFO", $"Documents folder ready at: {documentsFolderPath}");

            // === Sage 100 SPC Configuration ===
            Log("INFO", $"Connecting to Sage 100 SPC (Comptabilité) - Server: {config.DatabaseServer}, Database: {config.DatabaseName}, Company: {config.ClientName}");

            // These instances are passed by ref, and InitializeSageBases assigns new, configured
            // objects to both variables before opening them.
            var baseCpta = new BSCPTAApplication100c();
            var gc = new BSCIALApplication100c();

            // Open Sage databases
            if (InitializeSageBases(ref baseCpta, ref gc, config))
            {
                Log("SUCCESS", "Sage accounting base connected successfully");
                Log("SUCCESS", "Sage commercial base connected successfully");

                // Process XML files in the documents folder
                Log("INFO", $"Starting XML files processing in: {documentsFolderPath}");
                // Every file is processed before the bases are closed below; an exception escaping
                // ProcessXmlFiles skips the closing calls and goes to the outer catch.
                await ProcessXmlFiles(documentsFolderPath, baseCpta, gc, config);
                
                // Close Sage databases
                Log("INFO", "Closing Sage databases...");
                // The accounting base is closed first, then the commercial one; each helper also
                // releases the COM wrapper and ignores errors.
                CloseBaseCpta(baseCpta);
                CloseBaseCial(gc);
                Log("SUCCESS", "Sage databases closed successfully");
                MemoryHelper.ForceGarbageCollection();
                MemoryHelper.LogMemoryUsage();
            }
            else
            {
                Log("ERROR", "Failed to initialize Sage bases");
            }

            // Sits outside the if/else, so it is also logged after a failed initialisation.
            Log("SUCCESS", "Application completed successfully");
        }
        catch (Exception ex)
        {
            // Only the message text is logged, not the stack trace, and only one level of inner
            // exception is shown.
            Log("ERROR", $"General error: {ex.Message}");
            if (ex.InnerException != null)
            {
                Log("ERROR", $"Inner exception: {ex.InnerException.Message}");
            }
        }

        Console.WriteLine("Appuyez sur une touche pour quitter...");
    }





        // Helper method to normalize name casing
        public static string NormalizeName(string name)
        {
            // Null or whitespace gives an empty string; otherwise the value is trimmed at both
            // ends and lowercased with invariant culture. Internal runs of spaces are kept, so "A
            // B" with two spaces does not equal "a b".
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            return name.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Scans every collaborator in list order and returns the first whose normalised names
        /// match the input as "last first", "first last", last name alone or first name alone. For
        /// example " DURAND marie " becomes "durand marie" and matches Nom "Durand" with Prenom
        /// "Marie". Because a bare first name also matches, two collaborators sharing a first name
        /// resolve to whichever comes first. A collaborator with empty Nom and Prenom cannot match,
        /// since the input is non-blank after trimming.
        /// </summary>
        public static IBOCollaborateur FindCollaboratorByName(BSCPTAApplication100c baseCpta, string fullName)
        {
            if (baseCpta.FactoryCollaborateur == null || string.IsNullOrWhiteSpace(fullName))
                return null;

            string normalizedInput = NormalizeName(fullName);

            return baseCpta.FactoryCollaborateur.List
                .Cast<IBOCollaborateur>()
                .FirstOrDefault(c =>
                {
                    string normalizedLast = NormalizeName(c.Nom);
                    string normalizedFirst = NormalizeName(c.Prenom);
                    string normalizedLastFirst = normalizedLast + " " + normalizedFirst;
                    string normalizedFirstLast = normalizedFirst + " " + normalizedLast;
                    return normalizedInput == normalizedLastFirst ||
                           normalizedInput == normalizedFirstLast ||
                           normalizedInput == normalizedLast ||
                           normalizedInput == normalizedFirst;
                });
        }

        /// <summary>
        /// Splits the trimmed text on single spaces and returns the last piece. For example, "Anna
        /// Maria Smith" gives "Smith". Blank input gives an empty string.
        /// </summary>
        public static string ExtractLastName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
                return string.Empty;
                
            var parts = fullName.Trim().Split(' ');
            return parts.LastOrDefault()?.Trim(); // This gets the last name from the full name
        }
        
        /// <summary>
        /// Every gemology_devis element anywhere in the document becomes one anonymous object; the
        /// array is typed object[], so callers read the fields through dynamic. All values stay as
        /// raw strings or null. Any load or parse exception is logged and yields an empty array,
        /// which the caller treats like a file with no estimates.
        /// </summary>
        public static object[] ParseEstimatesFromXml(string xmlPath)
        {
            try
            {
                var doc = XDocument.Load(xmlPath);
                return doc.Descendants("gemology_devis")
                    .Select(devis => {
                        var ownerid = devis.Element("ownerid")?.Value;
                        var thirdid = devis.Element("thirdid")?.Value;
                        var thirdident = devis.Element("thirdident")?.Value;
                        var thirdname = devis.Element("thirdname")?.Value;
                        var ownerFullName = devis.Element("ownerFullName")?.Value;
                        var contactName = devis.Element("contactName")?.Value;
                        var thirdSiret = devis.Element("thirdSiret")?.Value;
                        var addressElem = devis.Element("thirdAddress");
                        var addressParts = new {
                            part1 = addressElem?.Element("part1")?.Value,
                            part2 = addressElem?.Element("part2")?.Value,
                            part3 = addressElem?.Element("part3")?.Value,
                            part4 = addressElem?.Element("part4")?.Value,
                            zip = addressElem?.Element("zip")?.Value,
                            town = addressElem?.Element("town")?.Value,
                            state = addressElem?.Element("state")?.Value,
                            countrycode = addressElem?.Element("countrycode")?.Value
                        };
                        // Picks the first non-blank of thirdident, ownerid and thirdid. For
                        // example, thirdident empty and ownerid "C12" gives "C12". With all three
                        // blank, the sentinel "ERRORCODECLIENT" is used, and CheckOrCreateClient
                        // refuses to create a client for it.
                        var refClientSage = !string.IsNullOrWhiteSpace(thirdident) ? thirdident :
                                          !string.IsNullOrWhiteSpace(ownerid) ? ownerid :
                                          !string.IsNullOrWhiteSpace(thirdid) ? thirdid :
                                          "ERRORCODECLIENT";
                        // Falls back from thirdname to ownerFullName and then to a generated name.
                        // For example, with both blank and refClientSage "C12" the name becomes
                        // "Client C12".
                        var clientName = !string.IsNullOrWhiteSpace(thirdname) ? thirdname :
                                         !string.IsNullOrWhiteSpace(ownerFullName) ? ownerFullName :
                                         "Client " + refClientSage;
                        // Takes the child elements of every rows element at any depth below this
                        // estimate and keeps only those whose type is exactly "item". Quantities
                        // and amounts are left as unparsed strings.
                        var rows = devis.Descendants("rows").Elements()
                            .Where(row => row.Element("type")?.Value == "item")
                            .Select(product => new {
                                type = product.Element("type")?.Value,
                                name = product.Element("name")?.Value,
                                notes = product.Element("notes")?.Value,
                                qt = product.Element("qt")?.Value,
                                unitAmount = product.Element("unitAmount")?.Value,
                                unitAmountTaxesInc = product.Element("unitAmountTaxesInc")?.Value,
                                totalAmount = product.Element("totalAmount")?.Value,
                                totalAmountTaxesInc = product.Element("totalAmountTaxesInc")?.Value,
                                taxAmount = product.Element("taxAmount")?.Value,
                                taxrate = product.Element("taxrate")?.Value,
                                discountPercent = product.Element("discountPercent")?.Value
                            })
                            .ToList();
                        // The property names of this anonymous type are read later through
                        // dynamic. Renaming one breaks those reads only at runtime, with no
                        // compile-time error.
                        return new 
                        { 
                            id = devis.Element("id")?.Value,
                            thirdid = thirdid,
                            refClientSage = refClientSage,
                            clientName = clientName,
                            date = devis.Element("displayedDate")?.Value,
                            ownerFullName = ownerFullName,
                            contactName = contactName,
                            address = addressParts,
                            thirdSiret = thirdSiret,
                            products = rows
                        };
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Error parsing XML file {xmlPath}: {ex.Message}");
                return Array.Empty<object>();
            }
        }

        /// <summary>
        /// Processes files one at a time and estimates within a file in order. A file counts as
        /// successful only when every estimate in it got a client and InsertEstimateIntoSage did
        /// not throw; a single failure sends the whole file to the error folder, even though its
        /// other estimates were already written to Sage.
        /// </summary>
        private static async Task ProcessXmlFiles(string xmlFolderPath, BSCPTAApplication100c baseCpta, BSCIALApplication100c gc, AppConfig config)
        {
            string[] xmlFiles = Directory.GetFiles(xmlFolderPath, "*.xml");
            Log("INFO", $"Found {xmlFiles.Length} XML file(s) to process");
            Log("START", "  ================================================================================= ");

            
            foreach (string xmlFile in xmlFiles)
            {
                string fileName = Path.GetFileName(xmlFile);
                Log("INFO", $"Processing file: {fileName}");
                
                object[] estimates = ParseEstimatesFromXml(xmlFile);
                // Reached both for files with no gemology_devis elements and for files that failed
                // to parse. Such files are not moved, so the next run reads them again.
                if (estimates.Length == 0)
                {
                    continue;
                }
                bool allEstimatesSuccess = true;

                // Process each estimate in the XML file
                foreach (dynamic estimate in estimates)
                {
                    Log("INFO", $"Processing estimate ID: {estimate.id}");

                    // Get the commercial name from the estimate
                    string commercialName = !string.IsNullOrWhiteSpace((string)estimate.contactName) ? estimate.contactName : estimate.ownerFullName ?? "";
                    Log("INFO", $"Searching collaborator for: {commercialName}");

                    // Find the matching collaborator in Sage
                    var collaborator = FindCollaboratorByName(baseCpta, commercialName);

                    if (collaborator != null)
                    {
                        Log("SUCCESS", $"Collaborator matched: {commercialName}");
                    }
                    else
                    {
                        Log("WARNING", $"No collaborator found for: {commercialName}");
                    }

                    // Check if the client exists in Sage using CT_Num = refClientSage match
                    var existingClient = baseCpta.FactoryClient.List
                        .Cast<IBOClient3>()
                        .FirstOrDefault(client => client.CT_Num == (estimate.refClientSage));

                    try
                    {
                        if (existingClient != null)
                        {
                            Log("SUCCESS", $"Client found in Sage: {existingClient.CT_Num} - {existingClient.CT_Intitule}");
                            // Insert the estimate using the existing client
                            InsertEstimateIntoSage(gc, estimate, existingClient, collaborator);
                        }
                        else
                        {
                            // Create new client
                            dynamic newClient = CheckOrCreateClient(
                                baseCpta,
                                estimate.refClientSage,
                                estimate.clientName,
                                collaborator,
                                config,
                                estimate.address,
                                estimate.thirdSiret
                            );
                            if (newClient != null)
                            {
                                Log("SUCCESS", $"New client created: {newClient.CT_Num}");
                                InsertEstimateIntoSage(gc, estimate, newClient, collaborator);
                            }
                            else
                            {
                                Log("ERROR", $"Failed to create client: {estimate.clientName}");
                                allEstimatesSuccess = false;
                            }
                        }
 
                        Log("SUCCESS", $"Finished processing estimate ID: {estimate.id}");
                    }
                    catch (Exception ex)
                    {
                        Log("ERROR", $"Failed to process estimate {estimate.id}: {ex.Message}");
                        allEstimatesSuccess = false;
                    }
                }
                

                // Move file based on processing result
                string targetFolder = allEstimatesSuccess ? "processed" : "error";

                // if targetFolder is "error", error folder is also the targetFolder , if not it's processed
                string targetPath = Path.Combine(
                    targetFolder == "processed" ? GetProcessedFolder(xmlFolderPath) : GetErrorFolder(xmlFolderPath),
                    fileName
                );
                try
                {
                    // Ensure target folder exists
                    EnsureFolderExists(GetProcessedFolder(xmlFolderPath));
                    EnsureFolderExists(GetErrorFolder(xmlFolderPath));

                    // File.Move throws when the destination already exists, so an earlier file
                    // with the same name is deleted first and the newest copy replaces it.
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                    File.Move(xmlFile, targetPath);
                    Log("SUCCESS", $"File moved to {targetFolder} folder: {targetPath}");
                }
                catch (Exception ex)
                {
                    // After a failed move the file stays in the documents folder and is parsed
                    // again on the next run.
                    Log("ERROR", $"Failed to move file {fileName}: {ex.Message}");
                }

                Log("START", "  ================================================================================= ");
            }

            // Logged once the loop ends, whatever the outcome of the individual files.
            Log("SUCCESS", "All XML files processed successfully");
        }


        /// <summary>
        /// Returns an existing client with the same CT_Num, or creates one, fills its fields and
        /// writes it. It returns null on every failure path instead of throwing. The collective
        /// account is resolved in three stages: the configured account, then a fixed list of
        /// numbers, then any account whose number starts with 411.
        /// </summary>
        public static IBOClient3 CheckOrCreateClient(BSCPTAApplication100c baseCpta, string refClientSage, string clientName, IBOCollaborateur collaborator, AppConfig config, dynamic address = null, string thirdSiret = null)
        {
            // Sentinel produced by ParseEstimatesFromXml when the XML carries no usable client
            // reference.
            if (refClientSage == "ERRORCODECLIENT")
                return null;

            try
            {
                if (baseCpta.FactoryClient == null)
                    return null;

                // Check if client already exists by matching CT_Num = refClientSage
                var existingClient = baseCpta.FactoryClient.List
                    .Cast<IBOClient3>()
                    .FirstOrDefault(client => client.CT_Num == refClientSage);

                if (existingClient != null)
                {
                    return existingClient;
                }

                // Create a new client
                var newClient = baseCpta.FactoryClient.Create() as IBOClient3;
                if (newClient == null)
                {
                    return null;
                }

                // Try to find the specific account "411" (comptable) or use default
                IBOCompteG3 compteGenerique = null;
                
                // First try to find the account specified in config
                if (!string.IsNullOrWhiteSpace(config.compteCollectif))
                {
                    // ReadNumero failures are swallowed so that a configured account that does not
                    // exist falls through to the standard list.
                    try
                    {
                        compteGenerique = baseCpta.FactoryCompteG.ReadNumero(config.compteCollectif);
                    }
                    catch
                    {
                        // Account not found with specified number
                    }
                }

                // If not found, try standard accounts
                if (compteGenerique == null)
                {
                    // Tried in order and the first one read wins. For example, with no configured
                    // account, "411000" missing and "41100000" present, the second entry is used.
                    string[] standardAccounts = { "411000", "41100000", "411", "401000", "40100000" };
                    foreach (string accountNum in standardAccounts)
                    {
                        try
                        {
                            compteGenerique = baseCpta.FactoryCompteG.ReadNumero(accountNum);
                            if (compteGenerique != null)
                            {
                                break;
                            }
                        }
                        catch
                        {
                            // Account does not exist, continuing search
                        }
                    }

                    // As a last resort, try to find any account starting with "411"
                    if (compteGenerique == null)
                    {
                        try
                        {
                            // If no account in the list matches either, compteGenerique stays null
                            // and the client is written without CompteGPrinc being set.
                            compteGenerique = baseCpta.FactoryCompteG.List
                                .Cast<IBOCompteG3>()
                                .FirstOrDefault(c => c.CG_Num.StartsWith("411"));
                        }
                        catch
                        {
                            // No suitable account found
                        }
                    }
                }

                // Set the client number and name
                newClient.CT_Num = refClientSage;
                // Fields are assigned in memory only; nothing reaches the database until Write
                // below.
                newClient.CT_Intitule = clientName;
                newClient.CT_Siret = thirdSiret;
                Log("INFO", $"Client - CT_Num : {refClientSage}");
                Log("INFO", $"Client - CT_Intitule : {clientName}");
                Log("INFO", $"Client - CT_Siret : {thirdSiret}");
                if (compteGenerique != null)
                {
                    newClient.CompteGPrinc = compteGenerique;
                }

                // Set the address from XML if available
                if (address != null)
                {
                    // Missing parts become empty strings. When part1 is empty but part2 is not,
                    // the lines shift up: part1 "", part2 "Bat B", part3 "Zone" gives Adresse "Bat
                    // B" and Complement "Zone".
                    string adresse1 = address.part1 ?? "";
                    string adresse2 = address.part2 ?? "";
                    // When the first line is empty, shift the following lines up
                    if (string.IsNullOrEmpty(adresse1) && !string.IsNullOrEmpty(adresse2))
                    {
                        adresse1 = adresse2;
                        adresse2 = address.part3 ?? "";
                    }

                    if (!string.IsNullOrEmpty(adresse1))
                        newClient.Adresse.Adresse = adresse1; // Adresse1
                    if (!string.IsNullOrEmpty(adresse2))
                        newClient.Adresse.Complement = adresse2.Length > 150 ? adresse2.Substring(0, 150) : adresse2; // Adresse2

                    if (!string.IsNullOrEmpty(address.zip))
                        newClient.Adresse.CodePostal = address.zip;
                    if (!string.IsNullOrEmpty(address.town))
                        newClient.Adresse.Ville = address.town.Length > 150 ? address.town.Substring(0, 150) : address.town;
                    if (!string.IsNullOrEmpty(address.countrycode))
                        newClient.Adresse.Pays = address.countrycode;
                }

                // Set collaborator if available
                if (collaborator != null)
                {
                    newClient.Representant = collaborator;
                }

                // Save the client to Sage
                try
                {
                    // Writing may fail because of the chosen collective account. In that case the
                    // write is retried once with CompteGPrinc cleared. Any other failure is logged
                    // and returns null, and the caller then marks the estimate as failed.
                    newClient.Write();
                    return newClient;
                }
                catch (Exception ex)
                {
                    // Backup strategy in case of errors during writing
                    if (compteGenerique != null)
                    {
                        try
                        {
                            newClient.CompteGPrinc = null;
                            // The retry keeps every other assigned field and only clears
                            // CompteGPrinc.
                            newClient.Write();
                            return newClient;
                        }
                        catch (Exception retryEx)
                        {
                            Log("ERROR", $"Error writing client {refClientSage}: {retryEx.Message}");
                            return null;
                        }
                    }
                    
                    // Reached when no collective account was assigned, so there was nothing to
                    // clear and no retry is made.
                    Log("ERROR", $"Error writing client {refClientSage}: {ex.Message}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Generic error handling
                Log("ERROR", $"Error creating client {refClientSage}: {ex.Message}");
            }
            
            // Reached only after the outer catch has logged an exception.
            return null;
        }


        /// <summary>
        /// Creates a sales quote for the client, fills its header, writes it, adds the item lines
        /// and writes it again. A failed collaborator assignment is logged and does not stop the
        /// quote, but any other exception is logged and rethrown to the caller. The finally block
        /// hands the document to SageObjectHelper.SafeRelease on every path, including when
        /// creation failed and importedDevis is still null.
        /// </summary>
        public static void InsertEstimateIntoSage(BSCIALApplication100c gc, dynamic estimate, IBOClient3 client, IBOCollaborateur collaborator = null)
        {
            IBODocumentVente3 importedDevis = null;
            try
            {
                // The client is set before SetDefaultDO_Piece, and both happen before any other
                // header field is assigned.
                importedDevis = gc.FactoryDocumentVente.CreateType(DocumentType.DocumentTypeVenteDevis);
                importedDevis.SetDefaultClient(client);
                importedDevis.SetDefaultDO_Piece();

                // Explicit check and assignment of collaborator
                try
                {
                    if (collaborator != null)
                    {

                        importedDevis.Collaborateur = collaborator;
                        Log("SUCCESS", $"Collaborator assigned to estimate: {collaborator.Prenom} {collaborator.Nom}");
                    }
                    else
                    {
                        Log("WARNING", "No collaborator provided, continuing without collaborator...");
                    }
                }
                catch (Exception collabEx)
                {
                    // Log the error but continue the process
                    Log("ERROR", $"Collaborator could not be assigned: {collabEx.Message}. Continuing without collaborator...");
                    // The estimate will be created but without the collaborator
                }

                // Set reference using initials from ownerFullName
                string ownerFullName = estimate.ownerFullName ?? "Nom par défaut";
                // The reference is the owner's initials. For example, "Jean-Pierre Martin" gives
                // "JPM", and the fallback "Nom par défaut" gives "NPD".
                importedDevis.DO_Ref = GetInitials(ownerFullName);
                
                // Set date in Sage
                importedDevis.DO_Date = DateTime.Now;
                // DO_Date is always the import time; the XML displayedDate goes to DO_DateLivr
                // only when it parses under the current culture, and otherwise DO_DateLivr keeps
                // its default.
                if (DateTime.TryParse((string)estimate.date, out DateTime parsedDate))
                {
                    importedDevis.DO_DateLivr = parsedDate;
                }

                // The first Write saves the header before any line is added; the Write after the
                // loop saves the document again with its lines.
                importedDevis.Write();
                Log("SUCCESS", $"Estimate header saved as: {importedDevis.DO_Piece}");
                int validProducts = 0;
                foreach (dynamic product in estimate.products)
                {
                    // Items were already filtered in the parser, so this check normally passes. A
                    // line rejected by AddProductToEstimate is only left out of the count and does
                    // not fail the estimate.
                    if (product.type != "item")
                        continue;
                    if (AddProductToEstimate(importedDevis, product, gc))
                    {
                        validProducts++;
                    }
                }

                
                importedDevis.Write();
                Log("SUCCESS", $"Estimate {importedDevis.DO_Piece} created successfully with {validProducts} product(s)");
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Error creating estimate: {ex.Message}");
                throw;
            }
            finally
            {
                // Libération propre des objets Sage
                SageObjectHelper.SafeRelease(importedDevis);
            }
        }

        /// <summary>
        /// Decodes common entities, turns line breaks into " - ", removes the listed formatting
        /// tags and then any other text between angle brackets, collapses spaces and trims. For
        /// example, "&lt;p&gt;A&lt;br&gt;B&lt;/p&gt;" becomes " A - B " after the replacements and
        /// "A - B" after trimming.
        /// </summary>
        public static string CleanHtmlTags(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // Remplacer les entités HTML communes et caractères spéciaux
            string cleanedUp = input
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&amp;", "&")
                .Replace("&quot;", "\"")
                .Replace("&apos;", "'")
                .Replace("&nbsp;", " ")
                .Replace("<br />", " - ")
                .Replace("<br>", " - ")
                .Replace("<br/>", " - ")
                .Replace("<strong>", "")
                .Replace("</strong>", "")
                .Replace("<b>", "")
                .Replace("</b>", "")
                .Replace("<p>", " ")
                .Replace("</p>", " ")
                .Replace("<div>", " ")
                .Replace("</div>", " ");

            // Supprimer les balises HTML restantes
            bool insideTag = false;
            // A '<' with no later '>' leaves insideTag set, so everything after it is dropped.
            var result = new System.Text.StringBuilder();

            foreach (char c in cleanedUp)
            {
                // Every '<' or '>' is treated as a tag delimiter. This includes ones decoded from
                // &lt; and &gt; above, so text between them is dropped too.
                if (c == '<')
                {
                    insideTag = true;
                    continue;
                }
                if (c == '>')
                {
                    insideTag = false;
                    continue;
                }
                if (!insideTag)
                    result.Append(c);
            }

            // Supprimer les espaces multiples
            cleanedUp = result.ToString();
            // Each pass replaces pairs of spaces, so longer runs need several passes; tabs and
            // line breaks are not touched.
            while (cleanedUp.Contains("  "))
                cleanedUp = cleanedUp.Replace("  ", " ");

            return cleanedUp.Trim();
        }

    /// <summary>
    /// Assigns new application objects to both ref parameters, so the caller ends up holding the
    /// opened instances. Accounting opens first, then the commercial base is linked to it and
    /// opened with the same server, database, company and credentials; a null password is sent as
    /// an empty string. On any exception both objects are closed with errors ignored, and false is
    /// returned.
    /// </summary>
    private static bool InitializeSageBases(ref BSCPTAApplication100c baseCpta, ref BSCIALApplication100c gc, AppConfig config)
        {
            try
            {
                baseCpta = new BSCPTAApplication100c
                {
                    CompanyServer = config.DatabaseServer,
                    CompanyDatabaseName = config.DatabaseName,
                    CompanyName = config.ClientName
                };
                baseCpta.Loggable.UserName = config.DatabaseUsername;
                baseCpta.Loggable.UserPwd = config.DatabasePassword ?? string.Empty;
                
                // Open Sage accounting database
                baseCpta.Open();

                // Created only after the accounting base is open, and bound to it through
                // CptaApplication.
                gc = new BSCIALApplication100c
                {
                    CptaApplication = baseCpta
                };
                gc.Loggable.UserName = config.DatabaseUsername;
                gc.Loggable.UserPwd = config.DatabasePassword ?? string.Empty;
                gc.CompanyServer = config.DatabaseServer;
                gc.CompanyDatabaseName = config.DatabaseName;
                gc.CompanyName = config.ClientName;
                gc.Open();

                return true;
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Failed to initialize Sage bases: {ex.Message}");
                
                // Attempt cleanup if needed
                try { if (gc != null) gc.Close(); } catch { }
                try { if (baseCpta != null) baseCpta.Close(); } catch { }
                
                return false;
            }
        }

/// <summary>
/// Splits on spaces and hyphens, drops empty pieces and joins the first character of each piece
/// uppercased with the current culture. An empty or separator-only name gives an empty string; a
/// null name throws.
/// </summary>
public static string GetInitials(string fullName)
{
    string[] parts = fullName.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
    return parts.Where(part => part.Length > 0)
                          .Select(part => part[0].ToString().ToUpper())
                          .Aggregate(string.Empty, (a, b) => a + b);
}


        /// <summary>
        /// Close is followed by FinalReleaseComObject, which drops the runtime wrapper's COM
        /// reference count to zero, so the object cannot be used afterwards. Any exception from
        /// either call is ignored.
        /// </summary>
        private static void CloseBaseCpta(BSCPTAApplication100c baseCpta)
        {
            try
            {
                if (baseCpta != null)
                {
                    baseCpta.Close();
                    Marshal.FinalReleaseComObject(baseCpta);
                }
            }
            catch
            {
                // Error during closing is ignored
            }
        }

        /// <summary>
        /// Same close-and-release sequence as CloseBaseCpta, applied to the commercial base; Main
        /// calls it after CloseBaseCpta.
        /// </summary>
        private static void CloseBaseCial(BSCIALApplication100c gc)
        {
            try
            {
                if (gc != null)
                {
                    gc.Close();
                    Marshal.FinalReleaseComObject(gc);
                }
            }
            catch
            {
                // Error during closing is ignored
            }
        }
    }
}
