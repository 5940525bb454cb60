/*
 * Most methods here are undo/redo handlers on DoingObj: each takes asUndo and reads its state from
 * targetObject, referenceObject1 to referenceObject6, index1 and doingReference, applying the
 * recorded old values when asUndo is true and the new values otherwise. Several redo paths
 * (RemoveCharacters, SetAllBaysTo, Concatenate, CopyProductStrings) record the values they
 * overwrite into a referenceObject slot, so their undo only works after a redo has run on the same
 * object. Outlet and measure changes reshape each product's flat Sales array, whose layout is
 * outlet blocks of four groups of one value per measure. Four helpers read and write (product,
 * string) lists for a string property or a classification column.
 */
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office2013.Word;
using DocumentFormat.OpenXml.Spreadsheet;
using LiveChartsCore.Kernel.Sketches;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using static Spanner2.DocumentObj;

namespace Spanner2
{
  public partial class DoingObj
  {
    /// <summary>
    /// Reads referenceObject2 as (position, old merch style, old facings) and doingReference as the
    /// new style. Undo puts back the recorded facings and style; redo moves only the positions
    /// whose product has dimensions for the new style. doc.App.suppress stays true while values
    /// change and is cleared on both the normal and the exception path.
    /// </summary>
    public void SetPositionsMerchandisingStyle(bool asUndo)
    {
      if (targetObject is PlanogramObj ipgd)
      {
        if (referenceObject2 is List<Tuple<PositionObj, string, int>> rplmns && !string.IsNullOrEmpty(doingReference))
        {
          try
          {
            doc.App.suppress = true;
            if (asUndo)
            {
              foreach ((PositionObj posn, string ms, int facings) in rplmns)
              {
                posn.LinearFacings = facings;
                posn.MerchStyle = ms;
              }
              // Positions are reset through RevertPositionsDetails after their style and facings
              // are restored.
              RevertPositionsDetails();
            }
            else
            {
              foreach ((PositionObj posn, string ms, int trash) in rplmns)
              {
                if (posn.Product.HasMerchStyleDimensions(doingReference))
                {
                  // Facings are scaled by the width ratio of the old style to the new one and
                  // rounded, with a floor of one. For example, 4 facings with a ratio of 2 become
                  // 2, and 1 facing with a ratio of 3 rounds to 0 and is raised to 1.
                  posn.LinearFacings = Math.Max(1, (int)Math.Round(posn.LinearFacings / posn.FacingMerchStylesWidthsRatio(posn.MerchStyle, doingReference)));
                  posn.MerchStyle = doingReference;
                }
              }
            }
            // Every fitting of the planogram is queued for remerchandising before the resize,
            // because changed facings alter how much space the positions take.
            doc.awaitingRemerch.AddRange(ipgd.Fittings);
            ipgd.ReSize();
            doc.App.suppress = false;
          }
          catch
          {
            doc.App.suppress = false;
          }
        }
      }
    }

    /// <summary>
    /// referenceObject1 holds each fitting's flow before the change and referenceObject2 its flow
    /// after. The chosen list is applied, and only then is the planogram remerchandised and
    /// resized.
    /// </summary>
    public void SetFittingsFlow(bool asUndo)
    {
      if (targetObject is PlanogramObj pgn)
      {
        if (referenceObject1 is List<Tuple<FittingObj, string>> wsfb)//was sheet before
        {
          if (referenceObject2 is List<Tuple<FittingObj, string>> wsaf) //was sheet after
          {
            doc.App.suppress = true;
            var pairs = asUndo ? wsfb : wsaf;
            foreach ((FittingObj fit, string flow) in pairs)
              fit.Flow = flow;
            doc.App.suppress = false;
            pgn.ReMerch();
            pgn.ReSize();
          }
        }
      }
    }

    /// <summary>
    /// Each of the six reference slots is optional and handled on its own, so a record may carry
    /// any subset of these changes.
    /// </summary>
    public void ManageSubstituteData(bool asUndo)
    {
      // Tuples are (substitution value, product before, product after); the value is pointed back
      // at Item2 on undo or at Item3 on redo.
      if (referenceObject1 is List<Tuple<SubstitutionObj.SubstitutionValueObj, ProductObj, ProductObj>> ssw)//sourceswaps)
      {
        if (referenceObject2 is List<Tuple<SubstitutionObj.SubstitutionValueObj, double, double, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>> sttldmndt)//sourcetotaldemandvalues)
        {
          ssw.ForEach(tpl => tpl.Item1.Product = (asUndo ? tpl.Item2 : tpl.Item3));
          // For each value, the transferred demand is set to the recorded old or new figure. The
          // values in the attached list are removed from the owning SubstitutionObj on redo and
          // put back on undo, with Contains checks so that nothing is added twice.
          foreach ((SubstitutionObj.SubstitutionValueObj sv, double wsd, double asd, SubstitutionObj ss, List<SubstitutionObj.SubstitutionValueObj> sln) in sttldmndt)
          {
            sv.transferredDemand = (asUndo ? wsd : asd);
            foreach (SubstitutionObj.SubstitutionValueObj vlu in sln)
            {
              if (asUndo)
              {
                if (!ss.Substitutes.Contains(vlu)) ss.Substitutes.Add(vlu);
              }
              else
              {
                if (ss.Substitutes.Contains(vlu)) ss.Substitutes.Remove(vlu);
              }
            }
          }
        }
      }
      // Each SubstitutionObj gets its TotalDemand and LostDemand from the tuple: Item3 and Item5
      // on undo, Item4 and Item6 on redo.
      if (referenceObject3 is List<Tuple<ProductObj, SubstitutionObj, double, double, double, double>> tdmndswtr)//totaldemandswithtotalreferences)
        tdmndswtr.ForEach(tpl => { tpl.Item2.TotalDemand = (asUndo ? tpl.Item3 : tpl.Item4); tpl.Item2.LostDemand = (asUndo ? tpl.Item5 : tpl.Item6); });
      // These substitutes were added by the change, so redo adds any that are missing and undo
      // takes them out again.
      if (referenceObject4 is List<Tuple<ProductObj, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>> ldspls)//ledproductsandledsubstitutes)
      {
        if (asUndo)
        {
          ldspls.ForEach(tpl => tpl.Item3.ForEach(sv => { if (tpl.Item2.Substitutes.Contains(sv)) tpl.Item2.Substitutes.Remove(sv); }));
        }
        else
          ldspls.ForEach(tpl => tpl.Item3.ForEach(sv => { if (!tpl.Item2.Substitutes.Contains(sv)) tpl.Item2.Substitutes.Add(sv); }));
      }
      // Lists of strings that were matched during the change leave the unmatched list at index1 on
      // redo and return to it on undo.
      if (referenceObject5 is List<List<string>> ltsfnc)// listsfncmatched)
      {
        if (asUndo)
        {
          doc.unmatchedSubstitutes[index1].AddRange(ltsfnc);
        }
        else
        {
          foreach (List<string> lst in ltsfnc)
            try { doc.unmatchedSubstitutes[index1].Remove(lst); } catch { }
        }
      }
      // Match strings are added to a product on redo only when absent; undo removes one occurrence
      // of each.
      if (referenceObject6 is List<Tuple<ProductObj, string>> ssstrng)// substitute strings)
      {
        if (asUndo)
        {
          ssstrng.ForEach(tpl => tpl.Item1.Matches.Remove(tpl.Item2));
        }
        else
          ssstrng.ForEach(tpl => { if (!tpl.Item1.Matches.Contains(tpl.Item2)) tpl.Item1.Matches.Add(tpl.Item2); });
      }
    }

    /// <summary>
    /// An empty or null space-model string clears doc.SpaceModel; otherwise a new SpaceModelObj is
    /// built from it. Sales are predicted again in both cases.
    /// </summary>
    public void ChangeSpaceModel(bool asUndo)
    {
      if (referenceObject1 is string wasfl)
      {
        if (referenceObject2 is string asafl)
        {
          string spcmd = asUndo ? wasfl : asafl;
          if (string.IsNullOrEmpty(spcmd)) doc.SpaceModel = null;
          else doc.SpaceModel = new SpaceModelObj(spcmd);
          doc.PredictSales();
        }
      }
    }

    /// <summary>
    /// index1 is the position of the substitute column. Redo inserts a blank SubstitutionObj at
    /// that position in every product and doingReference as the column name; undo removes the entry
    /// at index1 wherever the list is long enough.
    /// </summary>
    public void AddSubstituteData(bool asUndo)
    {
      if (asUndo)
      {
        if (index1 > -1)
        {
          foreach (ProductObj pr in doc.Products)
          {
            if (pr.Substitutes.Count > index1) pr.Substitutes.RemoveAt(index1);
          }
          if (doc.Substitutes.Count > index1)
          {
            doc.Substitutes.RemoveAt(index1);
          }
        }
      }
      else
      {
        if (index1 > -1)
        {
          foreach (ProductObj pr in doc.Products)
          {
            // Each product's list is padded first so that Insert at index1 cannot go out of range.
            // For example, with 2 document substitutes, a product holding 1 entry and index1 = 2,
            // one blank is added and the new one is inserted at 2, giving 3.
            while (pr.Substitutes.Count < doc.Substitutes.Count || pr.Substitutes.Count < index1)
              pr.Substitutes.Add(new SubstitutionObj());
            pr.Substitutes.Insert(index1, new SubstitutionObj());
          }
          // Name gaps before index1 are filled with random 8-character names so that the names
          // stay aligned with the per-product lists.
          while (doc.Substitutes.Count < index1)
            doc.Substitutes.Add(ToolkitFunctions.RandAlphNumString(8));
          doc.Substitutes.Insert(index1, doingReference);
        }
      }

    }

    /// <summary>
    /// Each outlet owns a block of 4 × measure-count values in Sales. For example, with 3 measures
    /// mdl is 12, so outlet index1 = 2 starts at bst = 24. Redo inserts 12 zeros at 24; undo keeps
    /// the first 24 values and the tail after 36.
    /// </summary>
    public void AddOutlet(bool asUndo)
    {

      int mdl = 4 * doc.Measures.Count;
      int bst = mdl * index1;
      if (asUndo)
      {
        foreach (ProductObj pr in doc.Products)
        {
          var sles = pr.Sales.Take(bst).ToList();
          sles.AddRange(pr.Sales.TakeLast(pr.Sales.Length - bst - mdl));
          pr.Sales = sles.ToArray();
        }
        // The outlet name is removed after every product's Sales has been cut, and redo inserts
        // the name after the zeros, so the outlet list and the block count change together.
        doc.Outlets.RemoveAt(index1);
      }
      else
      {
        List<double> nwsl = Enumerable.Range(0, mdl).Select(fn => 0.0).ToList();
        foreach (ProductObj pr in doc.Products)
        {
          var sles = pr.Sales.Take(bst).ToList();
          sles.AddRange(nwsl);
          sles.AddRange(pr.Sales.TakeLast(pr.Sales.Length - bst));
          pr.Sales = sles.ToArray();
        }
        doc.Outlets.Insert(index1, doingReference);
      }

    }

    /// <summary>
    /// referenceObject1 selects the target: a product PropertyInfo, or an int classification index.
    /// Redo trims index1 characters from the start when doingReference is "Start" and from the end
    /// otherwise. For example, with index1 = 2, "ABCDE" becomes "CDE" or "ABC", and "A" becomes ""
    /// either way because of the Min and Max clamps.
    /// </summary>
    public void RemoveCharacters(bool asUndo)
    {
      if (referenceObject1 is PropertyInfo)
      {
        PropertyInfo prp = referenceObject1 as PropertyInfo;
        if (asUndo)
        {
          if (referenceObject2 is List<Tuple<ProductObj, string>> pvls)//property values)
          {
            pvls.ForEach(tpl => prp.SetValue(tpl.Item1, tpl.Item2));

          }
        }
        else
        {
          List<Tuple<ProductObj, string>> pvls = new List<Tuple<ProductObj, string>>();
          foreach (ProductObj pr in doc.Products)
          {
            // Only products whose property value is a non-null string are recorded and trimmed.
            object v = prp.GetValue(pr);
            if (v != null)
              if (v is string vlu)
              {
                pvls.Add(new Tuple<ProductObj, string>(pr, vlu));
                if (doingReference == "Start")
                  prp.SetValue(pr, vlu.Substring(Math.Min(vlu.Length, index1)));
                else
                  prp.SetValue(pr, vlu.Substring(0, Math.Max(0, vlu.Length - index1)));
              }
          }
          referenceObject2 = pvls; // Keep reference so can undo.
        }
      }
      else
      {
        if (referenceObject1 is int indx)
        {
          if (indx > -1 && indx < doc.ClassificationHeadings.Count)
          {
            if (asUndo)
            {
              if (referenceObject2 is List<Tuple<ProductObj, string>> pvls)//property values)
              {
                pvls.ForEach(tpl => tpl.Item1.Classifications[indx] = tpl.Item2);
              }
            }
            else
            {
              // The classification values of every product are snapshotted into referenceObject2
              // before they are trimmed, so undo can write them back by index.
              referenceObject2 = doc.Products.Select(pr => new Tuple<ProductObj, string>(pr, pr.Classifications[indx])).ToList();
              foreach (ProductObj pr in doc.Products)
              {
                if (doingReference == "Start")
                  pr.Classifications[indx] = pr.Classifications[indx].Substring(Math.Min(pr.Classifications[indx].Length, index1));
                else
                  pr.Classifications[indx] = pr.Classifications[indx].Substring(0, Math.Max(0, pr.Classifications[indx].Length - index1));

              }
            }
          }
        }
      }
    }

    /// <summary>
    /// referenceObject1 holds the (property name, value string) settings, referenceObject2 the
    /// fitting geometry as (fitting, X, Width, Y), and referenceObject3 the old bay values. Redo
    /// fills referenceObject3; undo reads it back.
    /// </summary>
    public void SetAllBaysTo(bool asUndo)
    {
      if (referenceObject1 is List<(string, string)> sttstr)//settingstrings)
      {
        if (referenceObject2 is List<(FittingObj, long, long, long)> fittingdrws)//fittingoldanddrws)
        {
          if (referenceObject3 is List<(BayObj, string, object)> propertyinfos)//propertyinfos)
          {
            if (targetObject is PlanogramObj pgn)
            {
              if (asUndo)
              {
                for (int i = pgn.Bays.Count - 1; i >= 0; i--) // Going backward means no trouble caused by width alterations.
                {
                  foreach ((BayObj by, string prop, dynamic refval) in propertyinfos)
                  {
                    string refvalstr;
                    // Recorded values are turned into strings for UpdateObjectValue, with numbers
                    // formatted in the invariant culture, so 1.5 becomes "1.5" whatever the
                    // current locale is.
                    switch (refval)
                    {
                      case int n: refvalstr = n.ToString(CultureInfo.InvariantCulture); break;
                      case long n: refvalstr = n.ToString(CultureInfo.InvariantCulture); break;
                      case string s: refvalstr = s; break;
                      case double d: refvalstr = d.ToString(CultureInfo.InvariantCulture); break;
                      default: refvalstr = refval.ToString(); break;
                    }
                    doc.App.UpdateObjectValue(by, prop, refvalstr);
                  }
                }
                // Fittings get back their recorded width, X and Y after the bays are restored, and
                // then the positions are reverted.
                fittingdrws.ForEach(fd => { fd.Item1.Width = fd.Item3; fd.Item1.X = fd.Item2; fd.Item1.Y = fd.Item4; });
                RevertPositionsDetails();
              }
              else
              {
                // The list is cleared before recording, so a repeated redo stores only the values
                // it is about to overwrite.
                propertyinfos.Clear();
                for (int i = pgn.Bays.Count - 1; i >= 0; i--) // Going backward means no trouble caused by width alterations.
                {
                  BayObj by = pgn.Bays[i];
                  foreach ((string prop, string val) in sttstr)
                  {
                    // The current value is read through reflection before the update, and recorded
                    // so that undo can restore it.
                    propertyinfos.Add((by, prop, typeof(BayObj).GetProperty(prop).GetValue(by)));
                    doc.App.UpdateObjectValue(by, prop, val);
                  }
                }
              }
            }
          }
        }
      }
    }

    public void RenameClassification(bool asUndo)
    {
      // The heading's name before the change is taken first, because the next line overwrites it.
      // Both names are passed to the calculated-classification rename; on undo the names are
      // swapped, so formulas are renamed back.
      string wasCalled = ((index1 >= 0) && (index1 < doc.ClassificationHeadings.Count)) ? doc.ClassificationHeadings[index1] : null;
      doc.ClassificationHeadings[index1] = asUndo ? (string)referenceObject1 : (string)referenceObject2;
      string nowCalled = doc.ClassificationHeadings[index1];
      CalculatedClassificationsFollow(asUndo, (List<string> current) => { return CalculatedClassification.RenameHeading(current, wasCalled, nowCalled); });
    }

    /// <summary>
    /// referenceObject1 is the old substitute name and referenceObject2 the new one; nothing
    /// changes when index1 is out of range.
    /// </summary>
    public void RenameSubstitutes(bool asUndo)
    {
      if ((index1 > -1) && (index1 < doc.Substitutes.Count))
        doc.Substitutes[index1] = asUndo ? (string)referenceObject1 : (string)referenceObject2;
    }

    public void RenameOutlet(bool asUndo)
    {
      doc.Outlets[index1] = asUndo ? (string)referenceObject1 : (string)referenceObject2;
    }
    /// <summary>
    /// Returns (product, value) for each product whose value is a non-null string. The list is
    /// empty when prp is null or the property is not string-typed.
    /// </summary>
    public List<Tuple<ProductObj, string>> ProductPropertyStrings(PropertyInfo prp)
    {
      List<Tuple<ProductObj, string>> vls = new List<Tuple<ProductObj, string>>();
      if (prp != null)
        if (prp.PropertyType.Name == "String")
        {
          foreach (ProductObj pr in doc.Products)
          {
            object v = prp.GetValue(pr);
            if (v != null)
              if (v is string vlu)
              {
                vls.Add(new Tuple<ProductObj, string>(pr, vlu));
              }
          }
        }
      return vls;
    }
    /// <summary>
    /// Returns one (product, classification value) entry per product, or an empty list when the
    /// index is outside the headings.
    /// </summary>
    public List<Tuple<ProductObj, string>> ProductClassificationStrings(int classIndx)
    {
      List<Tuple<ProductObj, string>> vls = new List<Tuple<ProductObj, string>>();
      if (classIndx > -1 && classIndx < doc.ClassificationHeadings.Count)
      {
        foreach (ProductObj pr in doc.Products)
        {
          vls.Add(new Tuple<ProductObj, string>(pr, pr.Classifications[classIndx]));
        }
      }
      return vls;
    }

    /// <summary>
    /// The ID property is special: a value is applied only when it is non-empty and no product
    /// already has that ID, so IDs stay unique. A product is also skipped when it already holds
    /// that same ID.
    /// </summary>
    public void SetProductPropertyStrings(List<Tuple<ProductObj, string>> productClassificationStrings, PropertyInfo prp)
    {
      if (prp != null)
        if (prp.PropertyType.Name == "String")
          foreach ((ProductObj pr, string vlu) in productClassificationStrings)
            if (prp.Name == "ID")
            {
              if (!string.IsNullOrEmpty(vlu))
                if (!pr.Doc.Products.Any(p => p.ID == vlu))
                  pr.ID = vlu;
            }
            else
            {
              prp.SetValue(pr, vlu);
            }
    }

    /// <summary>
    /// Writes are skipped entirely when classIndx is outside the headings.
    /// </summary>
    public void SetProductClassificationStrings(List<Tuple<ProductObj, string>> productClassificationStrings, int classIndx)
    {
      if (classIndx > -1 && classIndx < doc.ClassificationHeadings.Count)
        foreach ((ProductObj pr, string vlu) in productClassificationStrings)
          pr.Classifications[classIndx] = vlu;
    }

    /// <summary>
    /// doingReference names the target and referenceObject1 the sources. Each name resolves as a
    /// ProductObj property first, then as a classification heading, then as a numeric
    /// classification index.
    /// </summary>
    public void Concatenate(bool asUndo)
    {
      if (referenceObject1 is List<string> props)
      {
        PropertyInfo tprp = typeof(ProductObj).GetProperty(doingReference);
        int classificationIndex = -1;
        if (tprp == null)
          classificationIndex = doc.ClassificationHeadings.IndexOf(doingReference);
        // int.TryParse writes 0 when it fails, so the index is reset to -1; otherwise an unknown
        // name would resolve to the first classification. A parsed index beyond the headings
        // passes this test, but later range checks skip its reads and writes.
        if (tprp == null && classificationIndex == -1 && !int.TryParse(doingReference, out classificationIndex))
          classificationIndex = -1;

        if (tprp != null || classificationIndex > -1)
        {
          List<string> strs = referenceObject1 as List<string>;// All of these props then either concatenated with or written to the doing reference...
          List<Tuple<bool, PropertyInfo, int>> pis = new List<Tuple<bool, PropertyInfo, int>>(); // true = property info, else classification index...
          foreach (string str in strs)
          {
            PropertyInfo prp = typeof(ProductObj).GetProperty(str);
            int indx = -1;
            if (prp == null)
              indx = doc.ClassificationHeadings.IndexOf(str);
            // Source names that resolve to nothing are dropped, and the join goes ahead only if at
            // least one source resolved.
            if (prp == null && indx == -1 && !int.TryParse(str, out indx))
              indx = -1;
            if (prp != null || indx > -1)
              pis.Add(new Tuple<bool, PropertyInfo, int>(prp != null, prp, indx));
          }
          if (pis.Count > 0)
          {
            if (asUndo)
            {
              if (referenceObject2 is List<Tuple<ProductObj, string>> props2)
              {
                foreach ((ProductObj pr, string val) in props2)
                {
                  if (tprp != null)
                    tprp.SetValue(pr, val);
                  else
                    if (classificationIndex > -1 && classificationIndex < doc.ClassificationHeadings.Count)
                    pr.Classifications[classificationIndex] = val;
                }
              }
            }
            else
            {
              List<Tuple<ProductObj, string>> valux = new List<Tuple<ProductObj, string>>();
              foreach (ProductObj pr in doc.Products)
              {
                List<string> svls = new List<string>();

                if (tprp != null)
                {
                  object v = tprp.GetValue(pr);
                  if (v == null || v is string)
                    {
                      // The target's old value is recorded before the join overwrites it. A
                      // property whose value is null is recorded as null, so undo restores null.
                      valux.Add(new Tuple<ProductObj, string>(pr, v as string));
                    }
                }
                else
                    if (classificationIndex > -1 && classificationIndex < doc.ClassificationHeadings.Count)
                  valux.Add(new Tuple<ProductObj, string>(pr, pr.Classifications[classificationIndex]));

                foreach ((bool wpr, PropertyInfo pri, int index) in pis)
                  if (wpr && pri != null)
                  {
                    object v = pri.GetValue(pr);
                    if (v != null)
                      if (v is string str)
                        svls.Add(str);
                  }
                  else
                    if (index > -1 && index < doc.ClassificationHeadings.Count)
                    svls.Add(pr.Classifications[index]);

                // Blank sources are left out and the others are trimmed, then joined with single
                // spaces. For example, " Red ", "" and "Large" give "Red Large".
                string concatenated = string.Join(" ", svls.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
                if (tprp != null)
                {
                  tprp.SetValue(pr, concatenated);
                }
                else
                 if (classificationIndex > -1 && classificationIndex < doc.ClassificationHeadings.Count)
                  pr.Classifications[classificationIndex] = concatenated;
              }
              // The old target values are stored for undo, which writes them back through the same
              // property or classification index.
              referenceObject2 = valux;
            }
          }

        }

      }
    }

    /// <summary>
    /// referenceObject2 holds (product, old value, new value). index1 = -1 means the target is the
    /// PropertyInfo in referenceObject1; any valid index1 means that classification column instead.
    /// </summary>
    public void CopyTableColumnToProductProperty(bool asUndo)
    {
      if (referenceObject2 is List<Tuple<ProductObj, string, string>> chav)//change values)
      {
        if (index1 == -1)
        {
          if (referenceObject1 is PropertyInfo prp)
          {
            chav.ForEach(ch => prp.SetValue(ch.Item1, asUndo ? ch.Item2 : ch.Item3));
          }
        }
        if (index1 > -1 && index1 < doc.ClassificationHeadings.Count)
        {
          chav.ForEach(ch => ch.Item1.Classifications[index1] = (asUndo ? ch.Item2 : ch.Item3));
        }
      }
    }

    /// <summary>
    /// referenceObject1 is the source (a PropertyInfo, a CalculatedMeasureObj or an int
    /// classification index) and referenceObject2 is the target (a PropertyInfo or an int). Redo
    /// snapshots the target into referenceObject3 and then copies the source over it; undo writes
    /// that snapshot back through the same setters, including the ID uniqueness rule.
    /// </summary>
    public void CopyProductStrings(bool asUndo)
    {

      if (referenceObject1 != null && referenceObject2 != null)
      {
        if (asUndo)
        {
          if (referenceObject3 is List<Tuple<ProductObj, string>> productStrings)
          {
            if (referenceObject2 is PropertyInfo pri)
            {
              SetProductPropertyStrings(productStrings, pri);
            }
            else
            {
              int indx = (int)referenceObject2;
              SetProductClassificationStrings(productStrings, indx);
            }
          }
        }
        else
        {
          List<Tuple<ProductObj, string>> productStrings;
          if (referenceObject2 is PropertyInfo pri2)
          {
            // For a property target, the snapshot records every product, with null for a value
            // that is not a string.
            referenceObject3 = productStrings = doc.Products.Select(pr => new Tuple<ProductObj, string>(pr, pri2.GetValue(pr) as string)).ToList();
          }
          else
          {
            int indx2 = (int)referenceObject2;
            referenceObject3 = productStrings = ProductClassificationStrings(indx2);
          }

          if (referenceObject1 is PropertyInfo pri1)
          {
            // Products whose source value is null or not a string are left out, so their target is
            // not touched.
            productStrings = ProductPropertyStrings(pri1);
          }
          else
            if (referenceObject1 is CalculatedMeasureObj calcme)
          {
            // A measure's slot in pr.Calculations is its position among the calculated measures
            // whose Type starts with "Product". A measure not in that set copies nothing.
            int cmi = doc.CalculatedMeasures.Where(cm => cm.Type.StartsWith("Product")).ToList().IndexOf(calcme);
            if (cmi >= 0)
              productStrings = doc.Products.Select(pr => new Tuple<ProductObj, string>(pr, (string)pr.Calculations[cmi])).ToList();
            else
              productStrings = new List<Tuple<ProductObj, string>>();
          }
          else
          {
            int indx1 = (int)referenceObject1;
            productStrings = ProductClassificationStrings(indx1);
          }
          if (referenceObject2 is PropertyInfo pri3)
          {
            SetProductPropertyStrings(productStrings, pri3);
          }
          else
          {
            int indx3 = (int)referenceObject2;
            SetProductClassificationStrings(productStrings, indx3);
          }
        }
      }
    }

    /// <summary>
    /// Sales holds, for each outlet, four groups of one value per measure, so measure m of outlet i
    /// in group (j, k) is at i*4*fc + j*2*fc + k*fc + m. The measure list and the Sales layout are
    /// changed together, and calculations are rebuilt afterwards in both directions.
    /// </summary>
    public void AddMeasure(bool asUndo)
    {
      if (referenceObject1 is string formula)
      {
        if (asUndo)
        {
          int fc = doc.Measures.Count;
          int oc = doc.Outlets.Count;
          var indxs = new List<int>(); // a total = oc * 4 * fc
          for (int i = 0; i < oc; i++)
          {
            for (int j = 0; j < 2; j++)
            {
              for (int k = 0; k < 2; k++)
              {
                indxs.Add(i * 4 * fc + j * 2 * fc + k * fc + index1);
              }
            }
          }
          // Indices are removed from highest to lowest so that earlier removals do not shift later
          // ones. For example, with fc = 3, 2 outlets and index1 = 1, the removed indices are 22,
          // 19, 16, 13, 10, 7, 4 and 1.
          indxs = indxs.OrderByDescending(i => i).ToList();
          foreach (ProductObj pr in doc.Products)
          {
            List<double> newVals = pr.Sales.ToList();
            indxs.ForEach(i => newVals.RemoveAt(i));
            pr.Sales = newVals.ToArray();
          }
          doc.Measures.RemoveAt(index1);
        }
        else
        {
          var indxs = new List<int>(); // a total = oc * 4 * fc
          for (int i = 0; i < doc.Outlets.Count; i++)
          {
            for (int j = 0; j < 2; j++)
            {
              for (int k = 0; k < 2; k++)
              {
                // Indices are computed for the enlarged layout with fc + 1 measures and inserted
                // in ascending order, so each zero lands where the new layout puts it. For
                // example, with 2 old measures and index1 = 0, the zeros go in at 0, 3, 6 and 9.
                indxs.Add(i * 4 * (doc.Measures.Count + 1) + j * 2 * (doc.Measures.Count + 1) + k * (doc.Measures.Count + 1) + index1);
              }
            }
          }
          var undoWrap = new List<Tuple<ProductObj, double[]>>();
          foreach (ProductObj pr in doc.Products)
          {
            undoWrap.Add(new Tuple<ProductObj, double[]>(pr, pr.Sales));
            List<double> newVals = pr.Sales.ToList();
            indxs.ForEach(ii => newVals.Insert(ii, 0));
            pr.Sales = newVals.ToArray();
          }
          // The measure is inserted after the Sales arrays are widened, because the index
          // arithmetic above uses the old count plus one.
          doc.Measures.Insert(index1, new MeasureObj(referenceObject1 as string));
        }
        doc.SetCalculations();
        doc.Calculate();
      }
    }
  }
}
