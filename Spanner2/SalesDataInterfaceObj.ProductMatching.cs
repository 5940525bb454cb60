/*
 * Pairs the selected document's products with the imported sales products and stores the pairs in
 * the matches list as MatchObj entries. Imported IDs are first rewritten according to the first
 * recognised custom command. A case-insensitive join of product ID to imported ID then seeds the
 * list. The matchToSpanner field picks the direction: either each document product is tried
 * against a series of looser keys until it finds a pair, or each imported product is. After any
 * stage that adds pairs, the unmatched list is rebuilt from matches so that later stages see only
 * what is still unpaired. Leftovers are then appended as one-sided entries and matched items are
 * flagged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Office2010.Excel;
using System.Data.OleDb;
using System.Net.Http.Headers;
using static Spanner2.MainWindow;
using static System.Runtime.InteropServices.JavaScript.JSType;
using static Spanner2.SalesDataInterfaceObj;

namespace Spanner2
{
    public partial class SalesDataInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Does nothing when no document is selected. Imported IDs are rewritten in place, so the
        /// rewritten values outlive this call and a later call starts from them.
        /// </summary>
        public void MatchProducts()
        {
            if (MainWindow.SharedApp.SelectedDocument != null)
            {
                // The selected document is read once into a local, so every stage below works
                // against the same document.
                DocumentObj document = MainWindow.SharedApp.SelectedDocument;

                // The ID rewrites form an else-if chain, so only the first command found applies,
                // checked in this order: check digit, iri2upc, iri2upc813, iri2upc13, upc13,
                // upc813, id=desc. Command names are compared ignoring case.
                if (CustomCommands.Any(sss => sss.String1 != null && (string.Equals(sss.String1, "checkdigit", StringComparison.OrdinalIgnoreCase) || string.Equals(sss.String1, "check digit", StringComparison.OrdinalIgnoreCase) || string.Equals(sss.String1, "import check digit", StringComparison.OrdinalIgnoreCase))))
                {
                    // Only all-digit IDs of 7 or 12 characters qualify. ToList fixes the set
                    // before any ID changes, so a lengthened ID (now 8 or 13 characters) is not
                    // picked up again by this loop.
                    foreach (ImportProductObj imp in ImportedProducts.Where(ip => ip.ID != null && (ip.ID.Length == 7 || ip.ID.Length == 12) && ip.ID.All(c => char.IsBetween(c, '0', '9'))).ToList())
                    {
                        int checkDigitInt = SpannerFunctions.CheckDigit(imp.ID);
                        // A check digit outside 0 to 9 leaves the ID unchanged; for example, a
                        // 12-digit ID with digit 5 becomes a 13-character ID ending in 5.
                        if (checkDigitInt > -1 && checkDigitInt < 10)
                        {
                            imp.ID = imp.ID + checkDigitInt.ToString();
                        }
                    }
                }
                else if (CustomCommands.Any(sss => sss.String1 != null && string.Equals(sss.String1, "iri2upc", StringComparison.OrdinalIgnoreCase)))
                {
                    // Every imported ID is replaced by the IRI2UPC result, with no length or digit
                    // filter.
                    ImportedProducts.ForEach(ip => ip.ID = SpannerFunctions.IRI2UPC(ip.ID));
                }
                else if (CustomCommands.Any(sss => sss.String1 != null && string.Equals(sss.String1, "iri2upc813", StringComparison.OrdinalIgnoreCase)))
                {
                    ImportedProducts.ForEach(ip =>
                    {
                        string iri2upc = SpannerFunctions.IRI2UPC(ip.ID);
                        // Example: a converted value 0000012345670 has 13 characters and five
                        // leading zeros, so it becomes 12345670. Any other converted value is kept
                        // whole.
                        if (iri2upc.Length == 13 && iri2upc.StartsWith("00000"))
                        {
                            ip.ID = iri2upc.Substring(5);
                        }
                        else
                        {
                            ip.ID = iri2upc;
                        }
                    });
                }
                else if (CustomCommands.Any(sss => sss.String1 != null && string.Equals(sss.String1, "iri2upc13", StringComparison.OrdinalIgnoreCase)))
                {
                    ImportedProducts.ForEach(ip =>
                    {
                        string iri2upc = SpannerFunctions.IRI2UPC(ip.ID);
                        // Left-pads the converted value to 13 with zeros: a 10-character result
                        // takes Substring(0, 3), so three zeros are prepended. Results of 13 or
                        // more characters are kept as they are.
                        if (iri2upc.Length < 13)
                        {
                            ip.ID = ("0000000000000").Substring(0, 13 - iri2upc.Length) + iri2upc;
                        }
                        else
                        {
                            ip.ID = iri2upc;
                        }
                    });
                }
                else if (CustomCommands.Any(sss => sss.String1 != null && string.Equals(sss.String1, "upc13", StringComparison.OrdinalIgnoreCase)))
                {
                    ImportedProducts.ForEach(ip =>
                    {
                        // Substring(length) leaves 13 minus length zeros, so the ID 12345 gets
                        // eight zeros and becomes 0000000012345. IDs of 13 or more characters are
                        // untouched.
                        if (ip.ID.Length < 13)
                        {
                            ip.ID = ("0000000000000").Substring(ip.ID.Length) + ip.ID;
                        }
                    });
                }
                else if (CustomCommands.Any(sss => sss.String1 != null && string.Equals(sss.String1, "upc813", StringComparison.OrdinalIgnoreCase)))
                {
                    ImportedProducts.ForEach(ip =>
                    {
                        // IDs shorter than 8 are padded to 8, so 123456 becomes 00123456. IDs of 8
                        // to 12 characters are padded to 13, and longer ones stay as they are.
                        if (ip.ID.Length < 8)
                        {
                            ip.ID = ("00000000").Substring(ip.ID.Length) + ip.ID;
                        }
                        else if (ip.ID.Length < 13)
                        {
                            ip.ID = ("0000000000000").Substring(ip.ID.Length) + ip.ID;
                        }
                    });
                }
                else if (CustomCommands.Any(sss => sss.String1 != null && (string.Equals(sss.String1, "id=desc", StringComparison.OrdinalIgnoreCase) || string.Equals(sss.String1, "id = desc", StringComparison.OrdinalIgnoreCase))))
                {
                    // The imported product's Name replaces its ID, so every join below compares
                    // against the name text.
                    ImportedProducts.ForEach(ip => ip.ID = ip.Name);
                }

                // matches is rebuilt on every call. All pairs below accumulate in it, and every
                // unmatched list is derived from it.
                matches = new List<MatchObj>();

                // First pass: product ID against imported ID, ignoring case. A join yields one
                // pair per equal pair, so duplicates on either side produce several MatchObj
                // entries for the same product or import. A null imported ID gives a null key,
                // which the join never pairs.
                List<MatchObj> codeMatches = ((from pr in document.Products
                                         join imp in ImportedProducts on pr.ID.ToLower() equals imp.ID?.ToLower()
                                         select new MatchObj { Product = pr, ImportProduct = imp }).ToList());


                (matches).AddRange(codeMatches);

                // When set, the following stages run product-first. Each stage considers only
                // document products still without a pair, but joins them against every imported
                // product, paired or not, so an import can end up in several pairs.
                if (this.matchToSpanner)
                {

                    // A group join filtered to a zero count acts as an anti-join: the result is
                    // the products that no MatchObj in matches refers to yet.
                    List<ProductObj> unmatchedSpanner = (from pr in document.Products
                                                         join mtch in matches on pr equals mtch.Product into ZZZ
                                                         where ZZZ.Count() == 0
                                                         select pr).ToList();



                    // Second pass: product UPC against imported ID, ignoring case. Every import
                    // that shares the code is paired with the product.
                    List<(ProductObj prod, List<ImportProductObj> imp)> ohzs = (from un in unmatchedSpanner
                                                                         join imp in ImportedProducts on un.UPC.ToLower() equals imp.ID?.ToLower()
                                                                         into YYYY
                                                                         where YYYY.Count() > 0
                                                                         select (prod: un, imp: YYYY.ToList())).ToList();


                    ohzs.ForEach(fn =>
                    {

                        fn.imp.ForEach(imp => matches.Add(new MatchObj { Product = fn.prod, ImportProduct = imp }));
                    });

                    // The list is rebuilt only when something was added; otherwise the previous
                    // list is still accurate.
                    if (ohzs.Count > 0)
                    {
                        unmatchedSpanner = (from pr in document.Products
                                            join mtch in matches on pr equals mtch.Product into ZZZ
                                            where ZZZ.Count() == 0
                                            select pr).ToList();
                    }



                    // Third pass: imports with a non-blank ID against unmatched products whose UPC
                    // has at least 8 characters, with both sides passed through ProductCodes.Pad14
                    // before comparing. Grouping is per import and only the first product in each
                    // group is used. An import with two equal-key products pairs with just one of
                    // them, while one product may gain several imports.
                    List<(ImportProductObj imported, ProductObj spanner)> ojs = (from fn in (from imp in ImportedProducts
                                                                               where !string.IsNullOrWhiteSpace(imp.ID)
                                                                               select imp)
                                                                  join un in (from pr in unmatchedSpanner where pr.UPC.Length > 7 select pr) on ProductCodes.Pad14(fn.ID) equals ProductCodes.Pad14(un.UPC)
                                                                  into YYYY
                                                                  where YYYY.Count() > 0
                                                                  select (imported: fn, spanner: YYYY.FirstOrDefault())).ToList();




                    ojs.ForEach(fn =>
                    {

                        matches.Add(new MatchObj { Product = fn.spanner, ImportProduct = fn.imported });

                    });

                    if (ojs.Count > 0)
                    {
                        unmatchedSpanner = (from pr in document.Products
                                            join mtch in matches on pr equals mtch.Product into ZZZ
                                            where ZZZ.Count() == 0
                                            select pr).ToList();
                    }

                    // Fourth pass: flattens each unmatched product's Matches codes into (code,
                    // product) rows and group-joins them to imports by exact, case-sensitive ID.
                    // It drops codes with no import, then groups the remaining rows by product.
                    List<(ProductObj prod, List<((string code, ProductObj prod) prod, List<ImportProductObj> imp)> imp)> ohs = (from fn in
                                                                                                             from un in unmatchedSpanner
                                                                                                             from alter in un.Matches
                                                                                                             select (code: alter, prod: un)


                                                                                                         join imp
                                                                                                             in ImportedProducts on fn.code equals imp.ID
                                                                                                             into XXX
                                                                                                         select (prod: fn, imp: XXX.ToList())).Where(fn => fn.imp.Count > 0)
                                                                  .GroupBy(fn => fn.prod.prod, fn => (prod: fn.prod, imp: fn.imp))
                                                                  .Select(fn => (prod: fn.Key, imp: fn.ToList()))
                                                                  .Where(fn => fn.imp.Count > 0).ToList();



                    ohs.ForEach(fn =>
                    {
                        // Only one pair per product here: the first import of the product's first
                        // code that found any. The other passes pair every hit.
                        matches.Add(new MatchObj { Product = fn.prod, ImportProduct = fn.imp.First().imp.First() });

                    });

                    if (ohs.Count > 0)
                    {
                        unmatchedSpanner = (from pr in document.Products
                                            join mtch in matches on pr equals mtch.Product into ZZZ
                                            where ZZZ.Count() == 0
                                            select pr).ToList();
                    }

                    // Fifth pass: the product ID is compared exactly with
                    // SpannerFunctions.BarcodeInDescription applied to the imported ID, and all
                    // hits are paired.
                    List<(ProductObj prod, List<ImportProductObj> imp)> spr = (from un in unmatchedSpanner
                                                                        join imp in ImportedProducts on un.ID equals SpannerFunctions.BarcodeInDescription(imp.ID)
                                                                        into XXX
                                                                        where XXX.Count() > 0
                                                                        select (prod: un, imp: XXX.ToList())).ToList();


                    spr.ForEach(fn =>
                    {
                        fn.imp.ForEach(imp => matches.Add(new MatchObj { Product = fn.prod, ImportProduct = imp }));
                    });

                    if (spr.Count > 0)
                    {
                        unmatchedSpanner = (from pr in document.Products
                                            join mtch in matches on pr equals mtch.Product into ZZZ
                                            where ZZZ.Count() == 0
                                            select pr).ToList();
                    }


                    // Sixth pass: the same comparison as the previous pass, but against the
                    // product's UPC instead of its ID.
                    List<(ProductObj prod, List<ImportProductObj> imp)> ibs = (from un in unmatchedSpanner
                                                                        join imp in ImportedProducts on un.UPC equals SpannerFunctions.BarcodeInDescription(imp.ID)
                                                                        into XXX
                                                                        where XXX.Count() > 0
                                                                        select (prod: un, imp: XXX.ToList())).ToList();


                    ibs.ForEach(fn =>
                    {
                        fn.imp.ForEach(imp => matches.Add(new MatchObj { Product = fn.prod, ImportProduct = imp }));
                    });

                    if (ibs.Count > 0)
                    {
                        unmatchedSpanner = (from pr in document.Products
                                            join mtch in matches on pr equals mtch.Product into ZZZ
                                            where ZZZ.Count() == 0
                                            select pr).ToList();
                    }

                    // Optional last pass. It runs only for a command whose first string reads
                    // matchto once spaces are removed, so "match to" also counts, and whose second
                    // string names a classification heading. Only the first such command is used.
                    if (CustomCommands.Any(sss => sss.String1 != null && sss.String2 != null && string.Equals(sss.String1.Replace(" ", string.Empty), "matchto", StringComparison.OrdinalIgnoreCase)))
                    {
                        StringStringStringObj sss = CustomCommands.First(sss => sss.String1 != null && sss.String2 != null && string.Equals(sss.String1.Replace(" ", string.Empty), "matchto", StringComparison.OrdinalIgnoreCase));
                        int classIndx = document.ClassificationHeadings.IndexOf(sss.String2);
                        // A heading not found in ClassificationHeadings gives -1, and the pass is
                        // skipped.
                        if (classIndx > -1)
                        {
                            if (unmatchedSpanner.Count > 0)
                            {
                                // Compares the product's classification value at that heading's
                                // index exactly with the imported ID, and pairs every import that
                                // equals it.
                                List<(ProductObj prod, List<ImportProductObj> imp)> iw = (from un in unmatchedSpanner
                                                                                   join imp in ImportedProducts on un.Classifications[classIndx] equals imp.ID
                                                                                   into XXX
                                                                                   where XXX.Count() > 0
                                                                                   select (prod: un, imp: XXX.ToList())).ToList();

                                iw.ForEach(fn =>
                                {
                                    fn.imp.ForEach(imp => matches.Add(new MatchObj { Product = fn.prod, ImportProduct = imp }));
                                });

                                if (iw.Count > 0)
                                {
                                    unmatchedSpanner = (from pr in document.Products
                                                        join mtch in matches on pr equals mtch.Product into ZZZ
                                                        where ZZZ.Count() == 0
                                                        select pr).ToList();
                                }

                            }
                        }
                    }

                    // Products still unmatched are kept as entries with no ImportProduct, so every
                    // document product appears in matches at least once. Afterwards each import
                    // referenced by a pair is flagged AmMatched. Imports that were never paired
                    // keep whatever flag they already had.
                    unmatchedSpanner.ForEach(fn => matches.Add(new MatchObj { Product = fn }));

                    (from mtch in matches where mtch.ImportProduct != null select mtch).ToList().ForEach(fn => { fn.ImportProduct.AmMatched = true; });

                }
                else
                {

                    // Import-first direction. The same kinds of keys are tried, but each stage
                    // takes imported products still without a pair and searches all document
                    // products. A product can therefore collect imports from several stages.
                    List<ImportProductObj> unmatchedImports = (from imp in ImportedProducts
                                                               join mtch in matches on imp equals mtch.ImportProduct into ZZZ
                                                               where ZZZ.Count() == 0
                                                               select imp).ToList();




                    // Imported ID against product UPC, ignoring case; every product with that UPC
                    // is paired with the import.
                    List<(List<ProductObj> prod, ImportProductObj imp)> ohs = (from imp in unmatchedImports
                                                                        join un in document.Products on imp.ID?.ToLower() equals un.UPC.ToLower()
                                                                        into YYYY
                                                                        where YYYY.Count() > 0
                                                                        select (prod: YYYY.ToList(), imp: imp)).ToList();



                    ohs.ForEach(fn =>
                    {
                        fn.prod.ForEach(prod => matches.Add(new MatchObj { Product = prod, ImportProduct = fn.imp }));

                    });
                    if (ohs.Count > 0)
                    {
                        unmatchedImports = (from imp in ImportedProducts
                                            join mtch in matches on imp equals mtch.ImportProduct into ZZZ
                                            where ZZZ.Count() == 0
                                            select imp).ToList();
                    }

                    // Pad14 comparison as in the product-first path, keeping its UPC length
                    // filter. Here every equal-key product is paired with the import, not only the
                    // first.
                    List<(List<ProductObj> prod, ImportProductObj imp)> rm = (from fn in (from imp in unmatchedImports
                                                                                    where !string.IsNullOrWhiteSpace(imp.ID)
                                                                                    select imp)
                                                                       join un in (from pr in document.Products where pr.UPC.Length > 7 select pr) on ProductCodes.Pad14(fn.ID) equals ProductCodes.Pad14(un.UPC)
                                                                       into YYYY
                                                                       where YYYY.Count() > 0
                                                                       select (prod: YYYY.ToList(), imp: fn)).ToList();




                    rm.ForEach(fn =>
                    {
                        fn.prod.ForEach(prod => matches.Add(new MatchObj { Product = prod, ImportProduct = fn.imp }));

                    });

                    if (rm.Count > 0)
                    {
                        unmatchedImports = (from imp in ImportedProducts
                                            join mtch in matches on imp equals mtch.ImportProduct into ZZZ
                                            where ZZZ.Count() == 0
                                            select imp).ToList();
                    }

                    // Alternate codes of every document product, not only unpaired ones, are
                    // flattened into (code, product) rows.
                    List<(string code, ProductObj prod)> alternates = (from un in document.Products
                                                               from alter in un.Matches
                                                               select (code: alter, prod: un)).ToList();

                    // This group join has no count filter, so it yields one entry per unmatched
                    // import, and entries with empty lists add nothing. wwe.Count is therefore
                    // above zero whenever any import was unmatched, and the rebuild below runs.
                    // Codes are compared case-sensitively.
                    List<(ImportProductObj imp, List<(string code, ProductObj prod)> prods)> wwe = (from imp in unmatchedImports
                                                                                    join alter in alternates on imp.ID equals alter.code
                                                                                    into XXX
                                                                                    select (imp: imp, prods: XXX.ToList())).ToList();

                    wwe.ForEach(fn =>
                    {
                        fn.prods.ForEach(alter => matches.Add(new MatchObj { Product = alter.prod, ImportProduct = fn.imp }));

                    });
                    if (wwe.Count > 0)
                    {
                        unmatchedImports = (from imp in ImportedProducts
                                            join mtch in matches on imp equals mtch.ImportProduct into ZZZ
                                            where ZZZ.Count() == 0
                                            select imp).ToList();
                    }

                    // BarcodeInDescription of the imported ID is compared exactly with the product
                    // ID, and every hit product is paired with the import.
                    List<(List<ProductObj> prod, ImportProductObj imp)> lw = (from imp in unmatchedImports
                                                                       join un in (from pr in document.Products select pr) on SpannerFunctions.BarcodeInDescription(imp.ID) equals un.ID
                                                                       into XXX
                                                                       where XXX.Count() > 0
                                                                       select (prod: XXX.ToList(), imp: imp)).ToList();




                    lw.ForEach(fn =>
                    {
                        fn.prod.ForEach(prod => matches.Add(new MatchObj { Product = prod, ImportProduct = fn.imp }));

                    });
                    if (lw.Count > 0)
                    {
                        unmatchedImports = (from imp in ImportedProducts
                                            join mtch in matches on imp equals mtch.ImportProduct into ZZZ
                                            where ZZZ.Count() == 0
                                            select imp).ToList();
                    }

                    // The same comparison as the previous pass, but against product UPC.
                    List<(List<ProductObj> prod, ImportProductObj imp)> iwss = (from imp in unmatchedImports
                                                                         join un in (from pr in document.Products select pr) on SpannerFunctions.BarcodeInDescription(imp.ID) equals un.UPC
                                                                         into XXX
                                                                         where XXX.Count() > 0
                                                                         select (prod: XXX.ToList(), imp: imp)).ToList();


                    iwss.ForEach(fn =>
                    {
                        fn.prod.ForEach(prod => matches.Add(new MatchObj { Product = prod, ImportProduct = fn.imp }));

                    });
                    if (iwss.Count > 0)
                    {
                        unmatchedImports = (from imp in ImportedProducts
                                            join mtch in matches on imp equals mtch.ImportProduct into ZZZ
                                            where ZZZ.Count() == 0
                                            select imp).ToList();
                    }

                    // The same optional matchto classification pass as in the product-first path,
                    // with the join turned round: each unmatched import collects every product
                    // whose classification value at that index equals its ID.
                    if (CustomCommands.Any(sss => sss.String1 != null && sss.String2 != null && string.Equals(sss.String1.Replace(" ", string.Empty), "matchto", StringComparison.OrdinalIgnoreCase)))
                    {
                        StringStringStringObj sss = CustomCommands.First(sss => sss.String1 != null && sss.String2 != null && string.Equals(sss.String1.Replace(" ", string.Empty), "matchto", StringComparison.OrdinalIgnoreCase));
                        int classIndx = document.ClassificationHeadings.IndexOf(sss.String2);
                        if (classIndx > -1)
                        {
                            if (unmatchedImports.Count > 0)
                            {
                                List<(List<ProductObj> prod, ImportProductObj imp)> iw = (from imp in unmatchedImports
                                                                                   join un in (from pr in document.Products select pr) on imp.ID equals un.Classifications[classIndx]
                                                                                   into XXX
                                                                                   where XXX.Count() > 0
                                                                                   select (prod: XXX.ToList(), imp: imp)).ToList();

                                iw.ForEach(fn =>
                                {
                                    fn.prod.ForEach(prod => matches.Add(new MatchObj { Product = prod, ImportProduct = fn.imp }));

                                });
                                if (iw.Count > 0)
                                {
                                    unmatchedImports = (from imp in ImportedProducts
                                                        join mtch in matches on imp equals mtch.ImportProduct into ZZZ
                                                        where ZZZ.Count() == 0
                                                        select imp).ToList();
                                }

                            }
                        }
                    }





                    // Remaining imports become entries with no Product. Then each MatchObj that
                    // has a Product is flagged AmMatched. In this direction the flag is set on the
                    // pair itself, not on its ImportProduct as in the product-first path.
                    unmatchedImports.ForEach(fn =>
                    {
                        matches.Add(new MatchObj { ImportProduct = fn });

                    });
                    (from mtch in matches where mtch.Product != null select mtch).ToList().ForEach(fn => { fn.AmMatched = true; });
                }
            }


        }
    }
}
