using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Spanner2 {
    /// <summary>Spanner's own clipboard: copy and cut of bays, fittings, positions, points of sale, products and planograms,
    /// and their paste as one undoable step.</summary>
    public partial class AppObj {

        /// <summary>What was copied: the objects themselves (the paste makes copies of them).</summary>
        public List<object> SpannerClipboard { get; } = new List<object>();

        /// <summary>The kind of what was copied: 1 bays, 2 fittings, 3 positions, 4 points of sale, 5 products, 6 a planogram, 7 product dimensions.</summary>
        public int ClipboardTypeIndex { get; set; }

        /// <summary>"Copy" or "Cut": a cut takes the copied objects away when they are pasted.</summary>
        public string clipboardMode = "Copy";

        /// <summary>The image last copied from Spanner, to tell it from other images on the Windows clipboard.</summary>
        public BitmapSource copyBitmapSource;

        /// <summary>Copies the selected planogram's selected objects (all of the first one's kind).</summary>
        public void CopySelectedObjects() {
            PlanogramObj pln = SelectedDocument?.SelectedPlanogram;
            if (pln == null || pln.SelectedObjects.Count == 0) return;
            int type = pln.SelectedObjects[0].typeIndex;
            SpannerClipboard.Clear();
            SpannerClipboard.AddRange(pln.SelectedObjects.Where(o => o.typeIndex == type));
            ClipboardTypeIndex = type;
        }

        public void CopyPlanogram(PlanogramObj planogram) {
            if (planogram == null) return;
            SpannerClipboard.Clear();
            SpannerClipboard.Add(planogram);
            ClipboardTypeIndex = 6;
        }

        public void CopyProducts(IEnumerable<ProductObj> products) {
            List<ProductObj> list = products?.ToList() ?? new List<ProductObj>();
            if (list.Count == 0) return;
            SpannerClipboard.Clear();
            SpannerClipboard.AddRange(list);
            ClipboardTypeIndex = 5;
        }

        /// <summary>What one object is, for the menus: "Bay 2", "Shelf", a product's or planogram's name.</summary>
        public string DescribeObject(object obj) {
            return obj switch {
                null => string.Empty,
                BayObj bay => SpannerLanguage.Bay + " " + bay.BayIndex,
                FittingObj ft => LanguageSubstitution(ft.FittingType),
                PositionObj psn => psn.Product?.Name ?? SpannerLanguage.Position,
                PointOfSaleObj => SpannerLanguage.Point + " " + SpannerLanguage.of + " " + SpannerLanguage.Sales,
                ProductObj pr => pr.Name,
                PlanogramObj pln => pln.Name,
                DocumentObj doc => doc.Name,
                _ => obj.ToString()
            };
        }

        /// <summary>What a set of objects is: the one object, or how many of which kind.</summary>
        public string DescribeObjects(IEnumerable<object> objs) {
            List<object> list = objs?.ToList() ?? new List<object>();
            if (list.Count == 0) return string.Empty;
            if (list.Count == 1) return DescribeObject(list[0]);
            string kind = list[0] switch {
                BayObj => SpannerLanguage.Bays,
                FittingObj => SpannerLanguage.Fittings,
                PositionObj => SpannerLanguage.Positions,
                ProductObj => SpannerLanguage.Products,
                PlanogramObj => SpannerLanguage.Planograms,
                _ => string.Empty
            };
            return list.Count + " " + kind;
        }

        /// <summary>Pastes the clipboard into the selected document: products into its products, a planogram into its planograms,
        /// and bays, fittings, positions or points of sale into the selected planogram beside its selected object. Products the
        /// pasted positions need come along when they are pasted into another document. One undo takes the whole paste back
        /// (and a cut's objects back to where they were).</summary>
        public void PasteSpannerClipboard() {
            DocumentObj doc = SelectedDocument;
            if (doc == null || SpannerClipboard.Count == 0) return;
            bool cut = clipboardMode == "Cut";
            DoingObj doing = null;
            switch (ClipboardTypeIndex) {
                case 5:
                    // A cut first takes the products, with their positions, out of their own document (an undoable step there).
                    if (cut) foreach (IGrouping<DocumentObj, ProductObj> from in SpannerClipboard.OfType<ProductObj>().GroupBy(p => p.Doc))
                        from.Key.AddAndDo(new DoingObj(from.Key) { doingAction = "Cut Products", referenceObject1 = from.ToList(),
                            referenceObject2 = from.SelectMany(p => p.Positions).Select(ps => new Tuple<PositionObj, int>(ps, ps.Fitting.Positions.IndexOf(ps))).ToList() });
                    doing = PasteProductsDoing(doc);
                    break;
                case 6:
                    if (SpannerClipboard[0] is PlanogramObj source) {
                        PlanogramObj clone = doc.ClonePlanogramObject(source);
                        doing = new DoingObj(doc) {
                            doingAction = "Paste Planogram", targetObject = clone,
                            referenceObject1 = ProductsFor(doc, clone.Fittings.SelectMany(ft => ft.Positions), true),
                            referenceObject2 = cut && source.Doc == doc ? source : null
                        };
                    }
                    break;
                case 1: doing = PasteBaysDoing(doc, cut); break;
                case 2: doing = PasteFittingsDoing(doc, cut); break;
                case 3: doing = PastePositionsDoing(doc, cut); break;
                case 4: doing = PastePointsOfSaleDoing(doc, cut); break;
            }
            if (doing == null) return;
            doc.AddAndDo(doing);
            // The copies' drawings are made once they are in place; undo and redo then take them out and put them back.
            switch (doing.targetObject) {
                case List<FittingObj> fittings when ClipboardTypeIndex == 3:
                    foreach (PositionObj p in (List<PositionObj>)doing.referenceObject3) p.UpdateDrawings();
                    break;
                case List<FittingObj> fittings:
                    foreach (PositionObj p in fittings.SelectMany(ft => ft.Positions)) p.UpdateDrawings();
                    break;
                case List<(BayObj, BayObj, int)> bays:
                    foreach (var b in bays) b.Item2.InitialiseDrawings();
                    foreach (var f in (List<(FittingObj, FittingObj, BayObj, BayObj, long)>)doing.referenceObject1) foreach (PositionObj p in f.Item2.Positions) p.UpdateDrawings();
                    break;
                case List<PointOfSaleObj> points:
                    foreach (PointOfSaleObj pos in points) pos.InitialiseDrawings();
                    break;
            }
            doc.SelectedPlanogram?.ReDraw();
            if (cut) { SpannerClipboard.Clear(); ClipboardTypeIndex = 0; clipboardMode = "Copy"; }
        }

        /// <summary>The products the positions need that the document lacks (by ID), copied into it; the positions are pointed at the
        /// document's product of their ID.</summary>
        private List<ProductObj> ProductsFor(DocumentObj doc, IEnumerable<PositionObj> positions, bool register = false) {
            List<ProductObj> added = new List<ProductObj>();
            foreach (PositionObj psn in positions) {
                if (psn.Product == null) continue;
                if (psn.Product.Doc == doc) {
                    if (register && !psn.Product.Positions.Contains(psn)) psn.Product.Positions.Add(psn);
                    continue;
                }
                ProductObj have = doc.Products.FirstOrDefault(p => p.ID == psn.Product.ID) ?? added.FirstOrDefault(p => p.ID == psn.Product.ID);
                if (have == null) {
                    have = psn.Product.Clone(true);
                    have.Classifications = psn.Product.ClassificationsFor(doc);
                    have.Doc = doc;
                    have.Positions.Clear();
                    added.Add(have);
                }
                // A position the paste's undo step registers itself stays off the products until then.
                psn.Product.Positions.Remove(psn);
                psn.Product = have;
                if (register && !have.Positions.Contains(psn)) have.Positions.Add(psn);
            }
            return added;
        }

        /// <summary>Pastes copies of the products into the selected document at once ("Cut" takes nothing away: products stay where they are used).</summary>
        public void PasteProducts(List<ProductObj> products, string mode) {
            DocumentObj doc = SelectedDocument;
            if (doc == null || products == null || products.Count == 0) return;
            doc.AddAndDo(PasteProductsDoing(doc, products));
        }

        private DoingObj PasteProductsDoing(DocumentObj doc) => PasteProductsDoing(doc, SpannerClipboard.OfType<ProductObj>());

        private DoingObj PasteProductsDoing(DocumentObj doc, IEnumerable<ProductObj> products) {
            var actions = new List<Tuple<ProductObj, string, object>>();
            foreach (ProductObj pr in products) {
                ProductObj clone = pr.Clone(true);
                clone.Classifications = pr.ClassificationsFor(doc);
                clone.Doc = doc;
                clone.Positions.Clear();
                // A pasted product whose ID is taken gets the next free "ID (n)".
                string id = pr.ID;
                for (int n = 2; doc.Products.Any(p => p.ID == id) || actions.Any(a => a.Item1.ID == id); n++) id = pr.ID + " (" + n + ")";
                clone.ID = id;
                actions.Add(new Tuple<ProductObj, string, object>(clone, "Add", null));
            }
            return actions.Count == 0 ? null : new DoingObj(doc) { doingAction = "Paste Products", referenceObject1 = actions };
        }

        private DoingObj PastePositionsDoing(DocumentObj doc, bool cut) {
            PlanogramObj pln = doc.SelectedPlanogram;
            if (pln == null || pln.SelectedObjects.Count == 0) return null;
            PhysicalObj at = pln.SelectedObjects[0];
            FittingObj fitting = at as FittingObj ?? (at as PositionObj)?.Fitting;
            if (fitting == null) return null;
            int index = at is PositionObj atPsn ? fitting.Positions.IndexOf(atPsn) + 1 : fitting.Positions.Count;
            List<PositionObj> sources = SpannerClipboard.OfType<PositionObj>().ToList();
            List<PositionObj> clones = new List<PositionObj>();
            foreach (PositionObj src in sources) {
                PositionObj clone = src.Clone();
                clone.Fitting = fitting;
                clones.Add(clone);
            }
            List<ProductObj> products = ProductsFor(doc, clones);
            return new DoingObj(doc) {
                doingAction = clones.Count == 1 ? "Paste Position" : "Paste Positions",
                targetObject = new List<FittingObj> { fitting },
                referenceObject1 = products,
                referenceObject3 = clones,
                referenceObject4 = cut ? sources.Select(p => new Tuple<PositionObj, int>(p, p.Fitting.Positions.IndexOf(p))).ToList() : null,
                index1 = index
            };
        }

        private DoingObj PasteFittingsDoing(DocumentObj doc, bool cut) {
            PlanogramObj pln = doc.SelectedPlanogram;
            if (pln == null) return null;
            List<FittingObj> sources = SpannerClipboard.OfType<FittingObj>().ToList();
            PhysicalObj at = pln.SelectedObjects.FirstOrDefault();
            BayObj bay = at as BayObj ?? (at as FittingObj)?.Bay() ?? (at as PositionObj)?.Fitting?.Bay() ?? pln.Bays.LastOrDefault();
            if (bay == null || sources.Count == 0) return null;
            long dx = bay.X - (sources[0].Bay()?.X ?? sources[0].X);
            List<FittingObj> clones = new List<FittingObj>();
            foreach (FittingObj src in sources) {
                FittingObj clone = src.Clone(false);
                clone.Planogram = pln;
                clone.X = src.X + dx;
                foreach (PositionObj psn in src.Positions) {
                    PositionObj p = psn.Clone();
                    p.Fitting = clone;
                    clone.Positions.Add(p);
                }
                clone.InitialiseDrawings();
                clones.Add(clone);
            }
            return new DoingObj(doc) {
                doingAction = clones.Count == 1 ? "Paste Fitting" : "Paste Fittings",
                targetObject = clones,
                referenceObject1 = cut ? sources : null,
                referenceObject2 = ProductsFor(doc, clones.SelectMany(ft => ft.Positions))
            };
        }

        private DoingObj PasteBaysDoing(DocumentObj doc, bool cut) {
            PlanogramObj pln = doc.SelectedPlanogram;
            if (pln == null) return null;
            List<BayObj> sources = SpannerClipboard.OfType<BayObj>().ToList();
            if (sources.Count == 0) return null;
            BayObj atBay = pln.SelectedObjects.FirstOrDefault() as BayObj;
            int index = atBay != null ? pln.Bays.IndexOf(atBay) + 1 : pln.Bays.Count;
            var bays = new List<(BayObj, BayObj, int)>();
            var fittings = new List<(FittingObj, FittingObj, BayObj, BayObj, long)>();
            foreach (BayObj src in sources) {
                BayObj clone = src.Clone();
                clone.Planogram = pln;
                bays.Add((src, clone, index++));
                foreach (FittingObj ft in src.EnclosedFittings()) {
                    FittingObj ftClone = ft.Clone(false);
                    ftClone.Planogram = pln;
                    foreach (PositionObj psn in ft.Positions) {
                        PositionObj p = psn.Clone();
                        p.Fitting = ftClone;
                        ftClone.Positions.Add(p);
                    }
                    ftClone.InitialiseDrawings();
                    fittings.Add((ft, ftClone, src, clone, ft.X - src.X));
                }
            }
            DoingObj cutDoing = cut && sources[0].Planogram != null ? new DoingObj(sources[0].Planogram.Doc) { doingAction = "Delete Bays", targetObject = sources.Select(b => new Tuple<PhysicalObj, int>(b, b.Planogram.Bays.IndexOf(b))).ToList() } : null;
            return new DoingObj(doc) {
                doingAction = bays.Count == 1 ? "Paste Bay" : "Paste Bays",
                targetObject = bays,
                referenceObject1 = fittings,
                referenceObject2 = cutDoing,
                referenceObject4 = ProductsFor(doc, fittings.SelectMany(f => f.Item2.Positions), true)
            };
        }

        private DoingObj PastePointsOfSaleDoing(DocumentObj doc, bool cut) {
            PlanogramObj pln = doc.SelectedPlanogram;
            if (pln == null) return null;
            List<PointOfSaleObj> sources = SpannerClipboard.OfType<PointOfSaleObj>().ToList();
            if (sources.Count == 0) return null;
            List<PointOfSaleObj> clones = sources.Select(src => { PointOfSaleObj c = src.Clone(); c.Planogram = pln; return c; }).ToList();
            return new DoingObj(doc) {
                doingAction = "Paste Points_of_Sale",
                targetObject = clones,
                referenceObject1 = cut ? sources : null
            };
        }
    }
}
