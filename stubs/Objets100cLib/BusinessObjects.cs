// Stand-in for Sage 100c's Objets metiers library (Objets100cLib): the business objects of a
// company, saved with it in its JSON file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Objets100cLib
{
    public class IBOCollaborateur
    {
        public string Nom { get; set; }
        public string Prenom { get; set; }

        // How other objects refer to a collaborator in the company file.
        internal string Key => Nom + " " + Prenom;
    }

    public class IBOCompteG3
    {
        public string CG_Num { get; set; }
    }

    public class IBOArticle3
    {
        public string AR_Ref { get; set; }
        public string AR_Design { get; set; }
        public double AR_PrixVen { get; set; }
    }

    public class IAdresse
    {
        public string Adresse { get; set; }
        public string Complement { get; set; }
        public string CodePostal { get; set; }
        public string Ville { get; set; }
        public string Pays { get; set; }
    }

    public class IBOClient3
    {
        internal CompanyData Company;

        public string CT_Num { get; set; }
        public string CT_Intitule { get; set; }
        public string CT_Siret { get; set; }
        public IAdresse Adresse { get; set; } = new IAdresse();
        public string CG_NumPrinc { get; set; }
        public string RepresentantNom { get; set; }

        [JsonIgnore]
        public IBOCompteG3 CompteGPrinc
        {
            get => Company.ComptesG.Find(c => c.CG_Num == CG_NumPrinc);
            set => CG_NumPrinc = value?.CG_Num;
        }

        [JsonIgnore]
        public IBOCollaborateur Representant
        {
            get => Company.FindCollaborateur(RepresentantNom);
            set => RepresentantNom = value?.Key;
        }

        public void Write()
        {
            if (Company.Clients.Contains(this))
                return;
            if (string.IsNullOrWhiteSpace(CT_Num))
                throw new InvalidOperationException("CT_Num is required");
            if (Company.Clients.Any(c => c.CT_Num == CT_Num))
                throw new InvalidOperationException($"Client {CT_Num} already exists");
            Company.Clients.Add(this);
        }
    }

    public class IBODocumentVente3
    {
        internal CompanyData Company;

        public string DO_Piece { get; set; }
        public string DO_Ref { get; set; }
        public DateTime DO_Date { get; set; }
        public DateTime DO_DateLivr { get; set; }
        public string CT_Num { get; set; }
        public string CollaborateurNom { get; set; }
        public List<IBODocumentVenteLigne3> Lignes { get; set; } = new List<IBODocumentVenteLigne3>();

        [JsonIgnore]
        public IBOCollaborateur Collaborateur
        {
            get => Company.FindCollaborateur(CollaborateurNom);
            set => CollaborateurNom = value?.Key;
        }

        [JsonIgnore]
        public FactoryDocumentLigne FactoryDocumentLigne => new FactoryDocumentLigne { Document = this };

        public void SetDefaultClient(IBOClient3 client)
        {
            CT_Num = client.CT_Num;
        }

        // The next free estimate number: DE followed by five digits.
        public void SetDefaultDO_Piece()
        {
            int last = Company.Devis.Select(d => int.TryParse(d.DO_Piece?.Substring(2), out int n) ? n : 0).DefaultIfEmpty(0).Max();
            DO_Piece = $"DE{last + 1:D5}";
        }

        public void Write()
        {
            if (string.IsNullOrEmpty(CT_Num))
                throw new InvalidOperationException("The estimate has no client");
            if (!Company.Devis.Contains(this))
                Company.Devis.Add(this);
        }
    }

    public class IBODocumentVenteLigne3
    {
        internal IBODocumentVente3 Document;

        public string AR_Ref { get; set; }
        public double DL_Qte { get; set; }
        public string DL_Design { get; set; }
        public double DL_PrixUnitaire { get; set; }
        public double DL_Remise { get; set; }

        /// <summary>
        /// This stub copies only the article's reference, designation and sale price, plus the
        /// quantity. The library's SetDefaultArticle also fills the line's other defaults, such as
        /// its taxes.
        /// </summary>
        public void SetDefaultArticle(IBOArticle3 article, double quantite)
        {
            AR_Ref = article.AR_Ref;
            DL_Design = article.AR_Design;
            DL_PrixUnitaire = article.AR_PrixVen;
            DL_Qte = quantite;
        }

        public void Write()
        {
            if (!Document.Company.Devis.Contains(Document))
                throw new InvalidOperationException("The estimate header was never written");
            if (!Document.Lignes.Contains(this))
                Document.Lignes.Add(this);
        }
    }
}
