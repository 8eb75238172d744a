/*
 * Runs the built program end to end in a fresh TestCompany folder and checks three things: what it
 * printed, where each XML file ends up, and what the saved company JSON holds. Each test writes
 * one or more gemology_devis estimates into documents and then calls Run. Run copies the binaries
 * and, unless told not to, a config that points at the company folder. The test then reads the
 * company file back.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ImportPropals.Tests
{
    /// <summary>The program's jobs, run as built from a folder of the test's own.</summary>
    public class ImportJobTests
    {
        /// <summary>
        /// One item row for article CERT-DIAM, which the sample company is expected to hold, so
        /// each estimate built with it has a known line.
        /// </summary>
        private const string Row = "<rows><row><type>item</type><name>CERT-DIAM</name><qt>1</qt><unitAmount>120.00</unitAmount></row></rows>";

        [Fact]
        public void StartWithoutConfigurationLogsTheErrorAndImportsNothing()
        {
            var company = new TestCompany();
            string xml = company.AddDocument("devis.xml", TestCompany.Xml("<id>1</id><thirdident>BIJOULEF</thirdident>" + Row));

            string output = company.Run(withConfig: false);

            // The program pads the level tag to eleven characters, so "[ERROR]" is followed by
            // four spaces and "[WARNING]" by two; the exact spacing matters.
            Assert.Contains("[ERROR]    Configuration not found", output);
            // With no configuration nothing is opened, so the XML stays in documents and no
            // estimate is saved.
            Assert.True(File.Exists(xml));
            Assert.Empty(company.ReadCompany()["Devis"]);
        }

        [Fact]
        public void ImportCreatesTheNewClientAndBothEstimatesThenMovesTheFileToProcessed()
        {
            var company = new TestCompany();
            // The first estimate uses BIJOULEF, a client already in the sample; the second uses
            // NEWCLI, which is unknown and carries a name, SIRET and address to build the client
            // from.
            company.AddDocument("devis.xml", TestCompany.Xml(
                "<id>1</id><thirdident>BIJOULEF</thirdident><contactName>Claire Martin</contactName>" + Row,
                "<id>2</id><thirdident>NEWCLI</thirdident><thirdname>Nouveau client</thirdname><contactName>Sophie Leroy</contactName>" +
                "<thirdSiret>52345678900021</thirdSiret><thirdAddress><part1>3 place Bellecour</part1><zip>69002</zip><town>Lyon</town><countrycode>FR</countrycode></thirdAddress>" + Row));

            string output = company.Run();

            Assert.True(File.Exists(Path.Combine(company.Documents, "processed", "devis.xml")));
            Assert.Contains("New client created: NEWCLI", output);
            JObject data = company.ReadCompany();
            JToken client = data["Clients"].Single(c => (string)c["CT_Num"] == "NEWCLI");
            Assert.Equal("Nouveau client", (string)client["CT_Intitule"]);
            Assert.Equal("52345678900021", (string)client["CT_Siret"]);
            // 411000 is the compteCollectif that Run writes into the config.
            Assert.Equal("411000", (string)client["CG_NumPrinc"]);
            // A matched collaborator is stored by its key, Nom then Prenom, so the contact "Sophie
            // Leroy" is expected to come back as "LEROY Sophie".
            Assert.Equal("LEROY Sophie", (string)client["RepresentantNom"]);
            Assert.Equal("3 place Bellecour", (string)client["Adresse"]["Adresse"]);
            Assert.Equal("Lyon", (string)client["Adresse"]["Ville"]);
            // Estimates are saved in the order they appear in the XML.
            Assert.Equal(new[] { "BIJOULEF", "NEWCLI" }, data["Devis"].Select(d => (string)d["CT_Num"]));
            Assert.Equal(new[] { "MARTIN Claire", "LEROY Sophie" }, data["Devis"].Select(d => (string)d["CollaborateurNom"]));
        }

        [Fact]
        public void EstimateWithoutCustomerCodeSendsTheFileToError()
        {
            var company = new TestCompany();
            // A thirdident of a single space counts as blank. With no other code in the estimate,
            // parsing gives ERRORCODECLIENT, and client creation returns null for that code.
            company.AddDocument("devis.xml", TestCompany.Xml("<id>1</id><thirdident> </thirdident><thirdname>Sans code</thirdname>" + Row));

            string output = company.Run();

            Assert.Contains("Failed to create client: Sans code", output);
            Assert.True(File.Exists(Path.Combine(company.Documents, "error", "devis.xml")));
            // The sample holds exactly one client, so Single proves no client was added.
            Assert.Single(company.ReadCompany()["Clients"]);
        }

        [Fact]
        public void MalformedXmlStaysInDocuments()
        {
            var company = new TestCompany();
            // Truncated XML whose elements are never closed.
            string xml = company.AddDocument("broken.xml", "<export><gemology_devis><id>1</id>");

            string output = company.Run();

            Assert.Contains("Error parsing XML file", output);
            Assert.True(File.Exists(xml));
            // The processed folder is not even created, so nothing was moved.
            Assert.False(Directory.Exists(Path.Combine(company.Documents, "processed")));
        }

        [Fact]
        public void UnknownDatabaseFailsToOpenAndMovesNoFile()
        {
            var company = new TestCompany();
            string xml = company.AddDocument("devis.xml", TestCompany.Xml("<id>1</id><thirdident>BIJOULEF</thirdident>" + Row));

            // The config then names company/NOPE.json, which the stub's Open rejects with
            // FileNotFoundException. Run still expects exit code 0.
            string output = company.Run(databaseName: "NOPE");

            Assert.Contains("Failed to initialize Sage bases", output);
            Assert.True(File.Exists(xml));
        }
    }
}
