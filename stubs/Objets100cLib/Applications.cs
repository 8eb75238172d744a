// Stand-in for Sage 100c's Objets metiers library (Objets100cLib): the accounting and commercial
// bases and their factories, working on a company held in a plain JSON file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Objets100cLib
{
    public enum DocumentType
    {
        DocumentTypeVenteDevis
    }

    public class Loggable
    {
        // Logins are not checked by the stand-in.
        public string UserName { get; set; }
        public string UserPwd { get; set; }
    }

    /// <summary>
    /// A company's data, as saved in its file: references to other objects are kept by their
    /// number or name.
    /// </summary>
    internal class CompanyData
    {
        public List<IBOCollaborateur> Collaborateurs { get; set; } = new List<IBOCollaborateur>();
        public List<IBOCompteG3> ComptesG { get; set; } = new List<IBOCompteG3>();
        public List<IBOArticle3> Articles { get; set; } = new List<IBOArticle3>();
        public List<IBOClient3> Clients { get; set; } = new List<IBOClient3>();
        public List<IBODocumentVente3> Devis { get; set; } = new List<IBODocumentVente3>();

        internal IBOCollaborateur FindCollaborateur(string key) => Collaborateurs.Find(c => c.Key == key);
    }

    public abstract class BSApplication100c
    {
        internal CompanyData Company;

        public string CompanyServer { get; set; }
        public string CompanyDatabaseName { get; set; }
        public string CompanyName { get; set; }
        public Loggable Loggable { get; } = new Loggable();

        // The company file is <CompanyDatabaseName>.json in the CompanyServer folder; a relative
        // folder is taken from the program's folder.
        internal string CompanyFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CompanyServer, CompanyDatabaseName + ".json");

        /// <summary>
        /// In this stub the company is saved to its file only here, on Close. In the Sage 100c
        /// Objets metiers library each object reaches the database when its own Write is called.
        /// </summary>
        public void Close()
        {
            if (Company == null)
                return;
            File.WriteAllText(CompanyFile, JsonConvert.SerializeObject(Company, Formatting.Indented));
            Company = null;
        }
    }

    public class BSCPTAApplication100c : BSApplication100c
    {
        public FactoryCollaborateur FactoryCollaborateur => new FactoryCollaborateur { Company = Company };
        public FactoryClient FactoryClient => new FactoryClient { Company = Company };
        public FactoryCompteG FactoryCompteG => new FactoryCompteG { Company = Company };

        public void Open()
        {
            if (!File.Exists(CompanyFile))
                throw new FileNotFoundException($"Company database not found: {CompanyFile}");
            var company = JsonConvert.DeserializeObject<CompanyData>(File.ReadAllText(CompanyFile));
            company.Clients.ForEach(c => c.Company = company);
            company.Devis.ForEach(d =>
            {
                d.Company = company;
                d.Lignes.ForEach(l => l.Document = d);
            });
            Company = company;
        }
    }

    public class BSCIALApplication100c : BSApplication100c
    {
        public BSCPTAApplication100c CptaApplication { get; set; }
        public FactoryDocumentVente FactoryDocumentVente => new FactoryDocumentVente { Company = Company };
        public FactoryArticle FactoryArticle => new FactoryArticle { Company = Company };

        // The commercial base works on the company data of its opened accounting base.
        public void Open()
        {
            if (CptaApplication?.Company == null)
                throw new InvalidOperationException("The accounting base must be opened first");
            Company = CptaApplication.Company;
        }
    }

    public class FactoryCollaborateur
    {
        internal CompanyData Company;
        public IEnumerable List => Company.Collaborateurs;
    }

    public class FactoryClient
    {
        internal CompanyData Company;
        public IEnumerable List => Company.Clients;
        public IBOClient3 Create() => new IBOClient3 { Company = Company };
    }

    public class FactoryCompteG
    {
        internal CompanyData Company;
        public IEnumerable List => Company.ComptesG;

        public IBOCompteG3 ReadNumero(string numero)
        {
            return Company.ComptesG.Find(c => c.CG_Num == numero)
                ?? throw new KeyNotFoundException($"General account not found: {numero}");
        }
    }

    public class FactoryArticle
    {
        internal CompanyData Company;

        public IBOArticle3 ReadReference(string reference)
        {
            return Company.Articles.Find(a => a.AR_Ref == reference)
                ?? throw new KeyNotFoundException($"Article not found: {reference}");
        }
    }

    public class FactoryDocumentVente
    {
        internal CompanyData Company;

        // Only sales estimates are held by the stand-in.
        public IBODocumentVente3 CreateType(DocumentType type) => new IBODocumentVente3 { Company = Company };
    }

    public class FactoryDocumentLigne
    {
        internal IBODocumentVente3 Document;
        public IBODocumentVenteLigne3 Create() => new IBODocumentVenteLigne3 { Document = Document };
    }
}
