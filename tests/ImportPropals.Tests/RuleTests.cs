/*
 * Calls Program's methods directly in the test's own process, on a TestCompany opened with Open.
 * It checks estimate parsing, collaborator matching, the choice of collective account, new client
 * addresses, HTML cleaning, initials and line insertion. Tests that read saved data first close
 * the accounting base, because the stub writes the company JSON only on Close.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Objets100cLib;
using Xunit;

namespace ImportPropals.Tests
{
    /// <summary>The rules the import rests on, through Program's own methods.</summary>
    public class RuleTests
    {
        private static dynamic[] Parse(TestCompany company, params string[] estimates)
        {
            // Writes the estimates as devis.xml in the company's documents folder and parses that
            // file by its path.
            return Program.ParseEstimatesFromXml(company.AddDocument("devis.xml", TestCompany.Xml(estimates)));
        }

        [Fact]
        public void ParseTakesTheCustomerCodeAndClientNameInOrder()
        {
            dynamic[] estimates = Parse(new TestCompany(),
                "<thirdident>TI</thirdident><ownerid>OW</ownerid><thirdid>TH</thirdid><thirdname>Nom</thirdname><ownerFullName>Owner</ownerFullName>" +
                "<rows><row><type>item</type><name>A</name></row><row><type>comment</type></row></rows>",
                "<thirdident> </thirdident><ownerid>OW</ownerid><thirdid>TH</thirdid><ownerFullName>Owner</ownerFullName>",
                "<thirdid>TH</thirdid>",
                "<thirdname>Nom</thirdname>");

            // The customer code is taken in this order: thirdident, then ownerid, then thirdid. A
            // blank thirdident is skipped, and with none of the three the code is ERRORCODECLIENT.
            // The client name is taken as thirdname, then ownerFullName, then "Client " followed
            // by thirdid.
            Assert.Equal(new[] { "TI", "OW", "TH", "ERRORCODECLIENT" }, estimates.Select(e => (string)e.refClientSage));
            Assert.Equal(new[] { "Nom", "Owner", "Client TH", "Nom" }, estimates.Select(e => (string)e.clientName));
            // Only the item row becomes a product; the comment row is dropped.
            Assert.Single(estimates[0].products);
        }

        [Fact]
        public void CollaboratorMatchesEitherNameOrderOrOneNameAlone()
        {
            var (baseCpta, _) = new TestCompany().Open();

            // Matching ignores case and outer spaces and accepts either name order. A single word
            // is also accepted when it equals the Nom or the Prenom alone.
            foreach (string name in new[] { "martin claire", " CLAIRE Martin ", "Martin", "claire" })
                Assert.Equal("MARTIN", Program.FindCollaboratorByName(baseCpta, name).Nom);
            // A double space between the two names gives no match, and neither does an unknown
            // surname.
            Assert.Null(Program.FindCollaboratorByName(baseCpta, "claire  martin"));
            Assert.Null(Program.FindCollaboratorByName(baseCpta, "Claire Durand"));
        }

        private static string CollectiveAccount(string compteCollectif, params string[] accounts)
        {
            // A copy of the sample company whose general accounts are replaced by exactly the
            // listed ones. The function then creates NEWCLI and returns the number of its
            // principal account, or null when none was set.
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "company", "SAMPLE.json")));
            data["ComptesG"] = new JArray(accounts.Select(a => new JObject { ["CG_Num"] = a }));
            var (baseCpta, _) = new TestCompany(data.ToString()).Open();
            var config = new AppConfig { compteCollectif = compteCollectif };
            return Program.CheckOrCreateClient(baseCpta, "NEWCLI", "Nouveau", null, config).CompteGPrinc?.CG_Num;
        }

        [Fact]
        public void NewClientTakesTheConfiguredAccountThenTheStandardOnesThenAny411()
        {
            // The configured 401000 exists, so it wins. The configured 999999 is missing, so the
            // test expects 411000. With no configuration, 40100000 is picked ahead of 4117. 4117
            // is picked only as an account starting with 411. When only 512000 exists, no account
            // is set.
            Assert.Equal("401000", CollectiveAccount("401000", "411000", "401000"));
            Assert.Equal("411000", CollectiveAccount("999999", "401000", "411000"));
            Assert.Equal("40100000", CollectiveAccount(null, "4117", "40100000"));
            Assert.Equal("4117", CollectiveAccount(null, "512000", "4117"));
            Assert.Null(CollectiveAccount(null, "512000"));
        }

        [Fact]
        public void NewClientAddressShiftsUpWhenTheFirstLineIsEmpty()
        {
            var company = new TestCompany();
            // part1 is empty, so part2 is expected in Adresse and part3 in Complement.
            dynamic estimate = Parse(company, "<thirdident>NEWCLI</thirdident><thirdSiret>52345678900021</thirdSiret>" +
                "<thirdAddress><part1></part1><part2>3 place Bellecour</part2><part3>Batiment B</part3><zip>69002</zip><town>Lyon</town></thirdAddress>")[0];
            var (baseCpta, _) = company.Open();

            IBOClient3 client = Program.CheckOrCreateClient(baseCpta, estimate.refClientSage, estimate.clientName, null, new AppConfig(), estimate.address, estimate.thirdSiret);

            Assert.Equal("3 place Bellecour", client.Adresse.Adresse);
            Assert.Equal("Batiment B", client.Adresse.Complement);
            Assert.Equal("69002", client.Adresse.CodePostal);
            // An existing code returns the same client object, and the new name "Autre" is
            // ignored.
            Assert.Same(client, Program.CheckOrCreateClient(baseCpta, "NEWCLI", "Autre", null, new AppConfig()));
            // The placeholder code ERRORCODECLIENT yields no client at all.
            Assert.Null(Program.CheckOrCreateClient(baseCpta, "ERRORCODECLIENT", "Sans code", null, new AppConfig()));
        }

        [Fact]
        public void CleanHtmlTagsKeepsTheTextOnly()
        {
            // Tags are stripped, <br/> becomes " - ", runs of spaces collapse to one and &amp; is
            // decoded.
            Assert.Equal("Bague or - 18 carats & rubis", Program.CleanHtmlTags("<p>Bague <strong>or</strong><br/>18   carats &amp; <em>rubis</em></p>"));
            // The decoded "<b>" is stripped like a real tag, leaving "a c".
            Assert.Equal("a c", Program.CleanHtmlTags("a &lt;b&gt; c"));
            Assert.Equal(string.Empty, Program.CleanHtmlTags("  "));
        }

        [Fact]
        public void InitialsTakeTheFirstLetterOfEachPart()
        {
            // Splits on hyphens and spaces and ignores empty parts, so "ab-cd  ef" gives A, C, E.
            Assert.Equal("ACE", Program.GetInitials("ab-cd  ef"));
        }

        // Inserts an estimate of the sample client with these rows as ProcessXmlFiles does, and
        // returns what was logged.
        private static string InsertEstimate(TestCompany company, string rows)
        {
            // The estimate is built for the sample client BIJOULEF, with Claire Martin as owner.
            dynamic estimate = Parse(company, "<thirdident>BIJOULEF</thirdident><ownerFullName>Claire Martin</ownerFullName><rows>" + rows + "</rows>")[0];
            var (baseCpta, gc) = company.Open();
            // The existing BIJOULEF client is passed in, so only the estimate and its lines are
            // written.
            string log = TestCompany.Console(() => Program.InsertEstimateIntoSage(gc, estimate, Program.CheckOrCreateClient(baseCpta, "BIJOULEF", "", null, new AppConfig())));
            // Close saves the company JSON that ReadCompany reads afterwards.
            baseCpta.Close();
            return log;
        }

        [Fact]
        public void EstimateGetsALineForEachKnownArticleRow()
        {
            var company = new TestCompany();

            // "2.000" is read with a dot as 2.0, and the discount of 10 is kept because it is
            // above zero. The notes' HTML is cleaned to become the designation. INCONNU is not in
            // Sage and is skipped with a warning, and the comment row is no product, which leaves
            // one line.
            string log = InsertEstimate(company,
                "<row><type>item</type><name>CERT-DIAM</name><notes><![CDATA[<p>Certificat <b>1.02 ct</b></p>]]></notes><qt>2.000</qt><unitAmount>125.50</unitAmount><discountPercent>10</discountPercent></row>" +
                "<row><type>item</type><name>INCONNU</name><qt>1</qt><unitAmount>5</unitAmount></row>" +
                "<row><type>comment</type><name>Livraison</name></row>");

            Assert.Contains("[WARNING]  Article not found in Sage for row: INCONNU", log);
            Assert.Contains("created successfully with 1 product(s)", log);
            JToken line = company.ReadCompany()["Devis"].Single()["Lignes"].Single();
            Assert.Equal("CERT-DIAM", (string)line["AR_Ref"]);
            Assert.Equal(2.0, (double)line["DL_Qte"]);
            Assert.Equal(125.5, (double)line["DL_PrixUnitaire"]);
            Assert.Equal(10.0, (double)line["DL_Remise"]);
            Assert.Equal("Certificat 1.02 ct", (string)line["DL_Design"]);
        }

        [Fact]
        public void RowWithAnUnreadableQuantityIsLoggedAndLeftOut()
        {
            // "deux" makes double.Parse throw inside AddProductToEstimate. The outer catch logs
            // the error and returns false, yet the estimate is still created.
            string log = InsertEstimate(new TestCompany(), "<row><type>item</type><name>CERT-DIAM</name><qt>deux</qt><unitAmount>125.50</unitAmount></row>");

            Assert.Contains("[ERROR]    Error adding product CERT-DIAM", log);
            Assert.Contains("created successfully with 0 product(s)", log);
        }
    }
}
