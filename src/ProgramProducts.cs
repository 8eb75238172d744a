using System;
using System.Globalization;
using Objets100cLib;

namespace ImportPropals
{
    partial class Program
    {
        // Adds one item row of the XML estimate as a line of the Sage estimate. Returns false when
        // the article is unknown or the row can't be written; the estimate keeps its other lines.
        private static bool AddProductToEstimate(IBODocumentVente3 importedDevis, dynamic product, BSCIALApplication100c gc)
        {
            string reference = product.name;
            IBOArticle3 article = null;
            IBODocumentVenteLigne3 ligne = null;
            try
            {
                try
                {
                    article = gc.FactoryArticle.ReadReference(reference);
                }
                catch (Exception)
                {
                    Log("WARNING", $"Article not found in Sage for row: {reference}, row skipped");
                    return false;
                }

                // The XML's numbers use a dot, whatever the machine's culture
                string discountPercent = product.discountPercent;
                double quantity = double.Parse((string)product.qt, CultureInfo.InvariantCulture);
                double unitPrice = double.Parse((string)product.unitAmount, CultureInfo.InvariantCulture);
                double discount = string.IsNullOrWhiteSpace(discountPercent) ? 0 : double.Parse(discountPercent, CultureInfo.InvariantCulture);

                ligne = importedDevis.FactoryDocumentLigne.Create();
                ligne.SetDefaultArticle(article, quantity);
                ligne.DL_PrixUnitaire = unitPrice;
                if (discount > 0)
                {
                    ligne.DL_Remise = discount;
                }

                // The article's own designation stays where the row has no notes
                string designation = CleanHtmlTags(product.notes);
                if (!string.IsNullOrEmpty(designation))
                {
                    ligne.DL_Design = designation;
                }

                ligne.Write();
                Log("SUCCESS", $"Product {reference} added: {quantity} x {unitPrice}");
                return true;
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Error adding product {reference}: {ex.Message}");
                return false;
            }
            finally
            {
                SageObjectHelper.SafeReleaseMultiple(ligne, article);
            }
        }
    }
}
