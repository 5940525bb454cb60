/*
 * Keeps the planogram's sales, space and prediction figures, its ID strings and the default state
 * a new instance is built with, and turns position, image, angle and fitting edits into undoable
 * DoingObj records passed to doc.AddAndDo. Sales and space totals read the positions on fittings
 * that are not excluded from the product report. 3D model batches queue in postponedModels and are
 * added to the scene one batch per idle dispatcher turn, with addingPostponed ensuring only one
 * such chain runs at a time. RepeatLastDoing replays the entry at index 0 of the document's undo
 * list on every other object of the same type.
 */
using FFMpegCore;
using FFMpegCore.Pipes;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using LiveChartsCore.SkiaSharpView.VisualElements;
using MathNet.Numerics.RootFinding;
using Microsoft.Graph.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using static Spanner2.MainWindow;

namespace Spanner2
{
    public partial class PlanogramObj : System.ComponentModel.INotifyPropertyChanged //objects on a planogram 
    {
        internal bool substitutionMeasuresStale = true;

        /// <summary>
        /// Sums one sales figure over the distinct products on included fittings by reading the
        /// same slot of each product's flat Sales array. The slot is Measures.Count * (outlet * 4 +
        /// duration * 2 + year) + measure, so each outlet spans four blocks of Measures.Count
        /// entries. For example, with 3 measures, outlet 1, duration 1, year 0 and measure 2, the
        /// slot is 3 * (4 + 2 + 0) + 2 = 20.
        /// </summary>
        public double ProductsSales(int measureIndex, int outletIndex, int durationIndex, int yearIndex)
        {
            // Distinct counts a product once even when it sits in several positions; the query is
            // deferred and only runs inside the try below, so any failure while enumerating it is
            // caught there too.
            IEnumerable<ProductObj> prodObjs = Fittings.Where(ft=>!ft.ExcludeProductReport).SelectMany(ft => ft.Positions).Select(psn => psn.Product).Distinct();
            int indx;
            // -1 resolves to the planogram's own selected outlet, then the document default; -2
            // below does the same with channel indices, which go through the same slot formula.
            if (outletIndex == -1) //in this context -1 means return the info for default outlet or channel
            {
                if (selectedOutletIndex > -1)
                {
                    indx = doc.Measures.Count * (selectedOutletIndex * 4 + durationIndex * 2 + yearIndex) + measureIndex; //lists are order duration, measure, year
                }
                else if (doc.DefaultSelectedOutletIndex > -1)
                {
                    indx = doc.Measures.Count * (doc.DefaultSelectedOutletIndex * 4 + durationIndex * 2 + yearIndex) + measureIndex; //lists are order duration, measure, year
                }
                else
                {
                    return 0; //shoudn't ever reach this, but it allows for exceptions in behaviour
                }
            }
            else if (outletIndex == -2)
            {
                if (selectedChannelIndex > -1)
                {
                    indx = doc.Measures.Count * (selectedChannelIndex * 4 + durationIndex * 2 + yearIndex) + measureIndex; //lists are order duration, measure, year
                }
                else if (doc.DefaultSelectedChannelIndex > -1)
                {
                    indx = doc.Measures.Count * (doc.DefaultSelectedChannelIndex * 4 + durationIndex * 2 + yearIndex) + measureIndex; //lists are order duration, measure, year
                }
                else
                {
                    return 0; //shoudn't ever reach this, but it allows for exceptions in behaviour
                }
            }
            else
            {
                indx = doc.Measures.Count * (outletIndex * 4 + durationIndex * 2 + yearIndex) + measureIndex; //lists are order duration, measure, year
            }
            // A negative slot, e.g. from a negative duration or year index, gives 0 before any
            // array is read.
            if (indx < 0)
            {
                return 0;
            }

            try
            {
                // NaN and infinite entries are skipped; a slot past the end of any product's Sales
                // array throws, and the catch makes the whole result 0 rather than a partial sum.
                return prodObjs.Select(pr=>pr.Sales[indx]).Where(d=>double.IsFinite(d)).Sum();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds width times height times depth for every position on included fittings, each side
        /// converted by SpannerMeasurementToDouble; unlike ProductsSales, a product placed twice
        /// counts twice.
        /// </summary>
        public double CubicSpace
        {
            get
            {
                return Fittings.Where(ft => !ft.ExcludeProductReport).SelectMany(ft => ft.Positions).Sum(psn =>
                    doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height) * doc.App.SpannerMeasurementToDouble(psn.Depth));
            }
        }

        /// <summary>
        /// The coverage model takes precedence: when it is set but has no demand measure, "-" is
        /// shown even if the demand model could supply one.
        /// </summary>
        public string PredictedSalesDisplay
        {
            get
            {
                if (doc.CoverageModel != null)
                {
                    var measure = doc.CoverageModel.DemandMeasure(doc);
                    if (measure != null)
                    {
                        return measure.SelectedNumberFormat.ValueString(predictedSales);
                    }
                    else
                    {
                        return "-";
                    }
                }
                else
                {
                    // Formats predictedSales with the chosen measure's number format;
                    // DemandMeasure is evaluated twice here, once for the null test and once for
                    // the format.
                    if (doc.DemandModel != null && (doc.DemandModel.DemandMeasure(doc) != null))
                    {
                        return (doc.DemandModel.DemandMeasure(doc).SelectedNumberFormat.ValueString(predictedSales));
                    }
                    else
                    {
                        return "-";
                    }
                }
			}
        }

		public double PredictedSales
		{
			get
			{
				return predictedSales;
			}
			// The setter does not compare old and new values, so both notifications fire on every
			// assignment; PredictedSalesDisplay is raised as well because its text is built from
			// the same field.
			set
			{
				predictedSales = value;
				NotifyPropertyChanged("PredictedSales");
				NotifyPropertyChanged("PredictedSalesDisplay");
			}
		}

		/// <summary>
		/// Multiplies movement by product volume for the first position of each product on the
		/// plan, so a product is counted once; only non-finite movements are filtered out, not
		/// volumes.
		/// </summary>
		public double MovementLitres
		{
			get
			{
				var output = FirstPositionForProductsOnPlan.Select(psn => new { mov = psn.Movement, vol = psn.Product.ProductVolume }).
					Where(fn => double.IsFinite(fn.mov)).Sum(fn => fn.mov * fn.vol);
				return output;
			}
		}

        public ObservableCollection<PhysicalObj> SelectedObjects { get; set; } //currently selected furniture

        /// <summary>
        /// Returns 0 instead of throwing when the selection collection has not been assigned.
        /// </summary>
        public int SelectedObjectsCount
        {
            get
            {
                if(SelectedObjects == null)
                {
                    return 0;
                }
                return SelectedObjects.Count;
            }
        }
        public ObservableCollection<PhysicalObj> SelectedObject { get; set; } //object selected in live interface (single)

        public ObservableCollection<FrontOnDrawingObj>? FrontOnDrawings { get; set; }
        public ObservableCollection<Tuple<PhysicalObj?, PhysicalObj?>>? Clashes { get; set; } //list of the unique clashing objects
        public ObservableCollection<Tuple<PhysicalObj?, ObservableCollection<PhysicalObj?>>?>? GroupedClashes { get; set; } //each blocker will have a list of the things it clashes with
        public ObservableCollection<PhysicalObj?>? Overhangs { get; set; } //list of fittings overhanging range above or below (due to size change) 

        public int BaysCount
        {
            get
            {
                return Bays.Count;
            }
        }

        public int PointsOfSaleCount
        {
            get
            {
                return PointsOfSale.Count;
            }
        }
        /// <summary>
        /// Invariant culture keeps the digits the same under every locale, e.g. id 12 gives
        /// "PLN12".
        /// </summary>
        public string ID
        {
            get
            {
                return "PLN" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public string DocumentID
        {
            get
            {
                return "D" + Doc.id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Joins the bay IDs with ", ", or returns "none" for an empty list; the fitting and
        /// point-of-sale lists below follow the same pattern.
        /// </summary>
        public string BayIDs
        {
            get
            {
                if(Bays.Count > 0)
                {
                    return string.Join(", ", Bays.Select(b => b.ID));
                }
                return "none";
                
            }
        }

        public string FittingIDs
        {
            get
            {

                if(Fittings.Count > 0)
                {
                    return string.Join(", ", Fittings.Select(f => f.ID));
                }
                return "none";
                
            }
        }

        public string PointOfSaleIDs
        {
            get
            {
                if(PointsOfSale.Count >0)
                {
                    return string.Join(", ", PointsOfSale.Select(p => p.ID));
                }
                return "none";
            }
        }

        /// <summary>
        /// IndexOf yields -1 when this planogram is not in the document's list, matching the value
        /// returned when there is no document.
        /// </summary>
        public int Index
        {
            get
            {
                if(doc != null)
                {
                    return doc.Planograms.IndexOf(this);
                }
                return -1;
            }
        }

        /// <summary>
        /// Takes the next value of the shared planogram counter (post-increment, so each instance
        /// gets a fresh id), copies outlet, channel, case and days-cover defaults from the document
        /// when one is given, and sets camera and collection defaults. With no document the outlet
        /// and channel selections are -1, which ProductsSales treats as unresolved.
        /// </summary>
        public PlanogramObj(DocumentObj? planDocument) //generate planogram
        {
            id = MainWindow.SharedApp.planogramID++;
            editting = string.Empty;
            group = string.Empty;
            department = string.Empty;
            category = string.Empty;
            subCategory = string.Empty;
            cluster = string.Empty;
            region = string.Empty;
            status = string.Empty;
            comments = string.Empty;
            if(planDocument != null)
            {
                selectedOutletIndex = planDocument.DefaultSelectedOutletIndex;
            }
            else
            {
                selectedOutletIndex = -1;
            }

			if (planDocument != null)
			{
				selectedChannelIndex = planDocument.DefaultSelectedChannelIndex;
			}
			else
			{
				selectedChannelIndex = -1;
			}
			this.is3DInitialised = false;
            this.FieldOfView = 90;
			this.ViewPointX = 0;
			this.ViewPointY = 1400000;
			this.ViewPointZ = 3500000;
			this.LookX=0;
			// With LookX 0 and LookZ -1, this gives a look direction of about (0, -0.133, -1):
			// mostly along negative Z with a slight downward tilt.
			this.LookY = -160000.0 / 1200000;
			this.LookZ = -1;

			this.Doc = planDocument;
            this.Bays = new ObservableCollection<BayObj>();
            this.Fittings = new ObservableCollection<FittingObj>();
            this.PointsOfSale = new ObservableCollection<PointOfSaleObj>();
            this.FrontOnDrawings = new ObservableCollection<FrontOnDrawingObj>();
            this.SelectedObjects = new ObservableCollection<PhysicalObj>();
            this.SelectedObject = new ObservableCollection<PhysicalObj>();
            Clashes = new ObservableCollection<Tuple<PhysicalObj?, PhysicalObj?>>();
            GroupedClashes = new ObservableCollection<Tuple<PhysicalObj?, ObservableCollection<PhysicalObj?>>?>();
            Overhangs = new ObservableCollection<PhysicalObj?>();
            postponedModels = new List<Tuple<ThreeDModelObj, Model3DCollection>>();

            Rotations = new ObservableCollection<List<long>>();
            ViewPoints = new ObservableCollection<List<long>>();
            ZoomCoefficient = -1301030;
            if (planDocument != null)
            {
                caseRule = planDocument.CaseRule;
            }

            if (planDocument != null)
            {
                minimumDaysCover = planDocument.MinimumDaysCover;
            }

            if (planDocument != null)
            {
                desiredDaysCover = planDocument.DesiredDaysCover;
            }
            // Counts up from 1 until "<Planogram> i" is unused, so the lowest free number is
            // chosen: with names 1 and 2 taken it picks 3, with only 2 taken it picks 1.
            string planDesc = SpannerLanguage.Planogram;
            int i = 1;
            if (doc != null) { while (doc.Planograms.Any(fn => fn.Name == (planDesc + " " + i))) { i++; } }

            Name = planDesc + " " + i;
            // The two insert faces get indices 0 and 1 and are combined into one model only when a
            // document is available.
            outerInsertFace = new ThreeDFaceObj(this, 0);
            innerInsertFace = new ThreeDFaceObj(this, 1);
            if (doc != null)
            {
                insertModel = doc.App.MakeModelFromFaces(new List<ThreeDFaceObj>() { outerInsertFace, innerInsertFace });
            }
			insertInserted = false;
			movingBlockFaces = new List<ThreeDFaceObj>();
            
            // Builds six faces with indices 1 to 6, each created with the extra true flag, for the
            // moving block model.
            for(int i1 = 1; i1 < 7; i1++)
            {
                movingBlockFaces.Add(new ThreeDFaceObj(this, i1, true));
            }
			
           if(doc != null) { movingBlockModel = doc.App.MakeModelFromFaces(movingBlockFaces); }
			movingBlockInserted = false;
			updateClashes = false;
		}

        /// <summary>
        /// Packs ID, Name, the bay, fitting and point-of-sale counts with their per-item data
        /// arrays, and PositionsCount into a value tuple returned as object; only fittings receive
        /// the classification indices.
        /// </summary>
        public object LogicalFixtureData(List<int> classificationIndices)
        {
            return (ID, Name, Bays.Count, Bays.Select(b => b.LogicalFixtureData()).ToArray(),
                Fittings.Count, Fittings.Select(f => f.LogicalFixtureData(classificationIndices)).ToArray(), PointsOfSale.Count, PointsOfSale.Select(p => p.LogicalFixtureData()).ToArray(), PositionsCount);
        }

        /// <summary>
        /// Does nothing on a Manual fitting. A position that is not first on its fitting moves one
        /// slot earlier on the same fitting (index 3 becomes 2); a first position goes to the end
        /// of the nearest non-Manual fitting whose MidX is left of its own. The move is recorded
        /// with source and destination fitting and index so AddAndDo can undo it.
        /// </summary>
        public void MovePositionLeft(PositionObj position)
        {
            if(position.Fitting.Flow != "Manual")
            {
                FittingObj? refFitting = null;
                int index = position.Fitting.Positions.IndexOf(position);
                int nextIndex = -1;
                if(index > 0)
                {
                    refFitting = position.Fitting;
                    nextIndex = index - 1;
                }
                else if(Fittings.Any(ft=>ft.MidX < position.Fitting.MidX && ft.Flow != "Manual"))
                {
                    // Nearness is the Manhattan distance between fitting midpoints, so a fitting
                    // slightly left but far above can lose to one further left at the same height.
                    refFitting = Fittings.Where(ft=>ft.MidX < position.Fitting.MidX && ft.Flow != "Manual").OrderBy(ft=>Math.Abs(ft.MidX - position.Fitting.MidX) + Math.Abs(ft.MidY - position.Fitting.MidY)) . FirstOrDefault();
                    if(refFitting != null)
                    {
                        // Using Count as the index appends the position after every existing
                        // position on the target fitting.
                        nextIndex = refFitting.Positions.Count;
                    }
                }
                if(refFitting != null && refFitting.Flow != "Manual" && nextIndex > -1)
                {
                    doc.AddAndDo(new DoingObj(doc) { targetObject = position, doingAction = "Move Position",
                        index1 = index, index2= nextIndex, referenceObject1 = position.Fitting, referenceObject2 = refFitting });
                }
            }
        }

		/// <summary>
		/// Starts one chain of batch additions at ApplicationIdle priority; the flag stops a second
		/// call from starting a parallel chain while one is still running.
		/// </summary>
		public void AddPostponed()
		{
			if(postponedModels.Count > 0 && !addingPostponed)
			{
				addingPostponed = true;
				Dispatcher.CurrentDispatcher.BeginInvoke(() =>
				{
					AddAPostponed(postponedModels[0]);
				}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				
			}
		}

		/// <summary>
		/// Adds every Model3D in the batch to the target's ui3D group, removes the batch from the
		/// queue and schedules the next batch at idle priority, so the scene fills gradually
		/// instead of in one long pass. If ui3D.Model is not a Model3DGroup, nothing is added but
		/// the batch is still dequeued.
		/// </summary>
		public void AddAPostponed(Tuple<ThreeDModelObj, Model3DCollection> postponedModel)
		{
            if(postponedModel.Item1.ui3D.Model is Model3DGroup group)
            {
				foreach (var model3d in postponedModel.Item2) //go through a batch and add each model to ui3D.Model
				{
					group.Children.Add(model3d);
				}
			}
			try
			{
				if (postponedModels.Contains(postponedModel))
				{
					postponedModels.Remove(postponedModel);
				}
				if (postponedModels.Count > 0)
				{
					Dispatcher.CurrentDispatcher.BeginInvoke(() =>
					{
						AddAPostponed(postponedModels[0]);
					}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				}
				else
				{
					addingPostponed = false;
				}
            }
            catch
			{
				postponedModels.Clear();
				addingPostponed = false;
			}
			
		}

		/// <summary>
		/// Moves a position onto the nearest non-Manual fitting whose Y is above the position's
		/// MidY and whose MidY is above its current fitting's MidY, with nearness measured as
		/// Manhattan distance between midpoints. It then picks an insertion index that keeps the
		/// target's positions ordered left to right around the moved position's MidX.
		/// </summary>
		public void MovePositionUp(PositionObj position)
		{
            if(position.Fitting.Flow != "Manual" && Fittings.Any(ft=>ft.Y > position.MidY && ft.MidY > position.Fitting.MidY && ft.Flow != "Manual"))
            {
                // First cannot throw here, because the same filter was just checked with Any.
                FittingObj? lower = Fittings.Where(ft=>ft.Y > position.MidY && ft.MidY > position.Fitting.MidY && ft.Flow != "Manual").OrderBy(ft => Math.Abs(ft.MidY - position.Fitting.MidY) + Math.Abs(ft.MidX - position.Fitting.MidX)).First();
                if(lower != null)
                {
                    int nextIndex;
                    // An empty target, or one whose leftmost position is right of the moved
                    // position, takes it at index 0; when all positions lie to its left it is
                    // appended.
                    if(lower.Positions.Count == 0 || lower.Positions.OrderBy(psn => psn.MidX).First().MidX > position.MidX)
                    {
                        nextIndex = 0;
                    }
                    else if(lower.Positions.OrderByDescending(psn=>psn.MidX).First().MidX < position.MidX)
                    {
                        nextIndex = lower.Positions.Count;
                    }
                    else
                    {
                        // Otherwise the nearest position decides the slot. With positions at MidX
                        // 100, 300 and 500 and a moved MidX of 320, the nearest is 300, which lies
                        // left, so the index is 1 + 1 = 2, between 300 and 500.
                        PositionObj refPos = lower.Positions.OrderBy(psn => Math.Abs(psn.MidX - position.MidX) + Math.Abs(psn.MidY - position.MidY)).First();
                        if(refPos.MidX > position.MidX)
                        {
                            nextIndex = lower.Positions.IndexOf(refPos);
                        }
                        else
                        {
                            nextIndex = lower.Positions.IndexOf(refPos) + 1;
                        }
                    }
                    doc.AddAndDo(new DoingObj(doc) { targetObject = position, doingAction = "Move Position",
                        index1 = position.Fitting.Positions.IndexOf(position), index2 = nextIndex, referenceObject1 = position.Fitting, referenceObject2 = lower });
                }
			}
		}

		/// <summary>
		/// Reads the entry at index 0 of the undo list and, when it targets a physical object,
		/// builds one DoingObj per other planogram object with the same typeIndex, copying action,
		/// reference and long2. All of them are wrapped in a single "Repeat Edit" so the whole
		/// repeat undoes as one step. Actions not listed in the switch issue nothing.
		/// </summary>
		public void RepeatLastDoing()
		{
			if (Doc.Undos.Count > 0)
			{
				var physObj = doc.Undos[0].targetObject as PhysicalObj;
                if(physObj != null && PlanogramPhysicalObjects().Where(obj => obj.typeIndex == physObj.typeIndex && obj != physObj).Count() > 0)
				{
					var lastDoing = doc.Undos[0];
					List<PhysicalObj> objs = PlanogramPhysicalObjects().Where(obj => obj.typeIndex == physObj.typeIndex && obj != physObj).ToList(); //apply to every other object of the same type
					List<DoingObj> doings = objs.Select(obj => new DoingObj(doc) { doingAction = lastDoing.doingAction, doingReference = lastDoing.doingReference, targetObject = obj, long1 = -7993,
						long2 = lastDoing.long2 }).ToList();
					DoingObj multiDoing = new DoingObj(doc) { doingAction = "Repeat Edit", targetObject = doings };
					switch (lastDoing.doingAction) 
					{
						case "Change Dimension":
							doc.AddAndDo(multiDoing);
							break;
						case "Change Angle":
							// Each target's own current angles are stored as the old values in
							// referenceObject1 and referenceObject3, and the new value is copied
							// from the last doing into referenceObject2; referenceObject3 starts
							// at 0 for the branches that never set it.
							doings.ForEach(d => d.referenceObject3 = 0);
							if (lastDoing.doingReference == "Angle Down" || lastDoing.doingReference == "Slope")
							{
								doings.ForEach(d => d.referenceObject1 = ((PhysicalObj)d.targetObject).AngleDown);
								doings.ForEach(d => d.referenceObject3 = ((PhysicalObj)d.targetObject).AngleRight);
								doings.ForEach(d => d.referenceObject2 = lastDoing.referenceObject2);
							}
							else if (lastDoing.doingReference == "Merchandising Angle")
							{
								// Merchandising and arm angles are read through a FittingObj cast,
								// so these branches expect every matching object to be a fitting.
								doings.ForEach(d => d.referenceObject1 = ((FittingObj)d.targetObject).MerchandiseAngle);
								doings.ForEach(d => d.referenceObject2 = lastDoing.referenceObject2);
							}
							else if (lastDoing.doingReference == "Arm Angle")
							{
								doings.ForEach(d => d.referenceObject1 = ((FittingObj)d.targetObject).ArmAngle);
								doings.ForEach(d => d.referenceObject2 = lastDoing.referenceObject2);
							}
							else
							{
								doings.ForEach(d => d.referenceObject1 = ((PhysicalObj)d.targetObject).AngleRight);
								doings.ForEach(d => d.referenceObject3 = ((PhysicalObj)d.targetObject).AngleDown);
								doings.ForEach(d => d.referenceObject2 = lastDoing.referenceObject2);
							}
							doc.AddAndDo(multiDoing);
							break;
						case "Change Flow":
							// Each target's current flow is kept as its old value, and every
							// target receives the last doing's new flow.
							doings.ForEach(d => d.referenceObject1 = ((FittingObj)d.targetObject).Flow);
							doings.ForEach(d => d.referenceObject2 = lastDoing.referenceObject2);
							doc.AddAndDo(multiDoing);
							break;
						case "Change Colour":
							// For colour, referenceObject1 is set to the literal "?" rather than
							// each target's current colour.
							doings.ForEach(d => d.referenceObject1 = "?");
							doings.ForEach(d => d.referenceObject2 = lastDoing.referenceObject2);
							doc.AddAndDo(multiDoing);
							break;
						case "Change Image":
						case "Add Image":
							doings.ForEach(d => d.referenceObject2 = lastDoing.referenceObject2);
							doc.AddAndDo(multiDoing);
							break;
						case "Delete Image":
							var rDoings = new List<DoingObj>();
							string[] fittingImages = new string[] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left", "Fitting Back" };
							string[] bayImages = new string[] { "Bay Back", "Base Front", "Base Right", "Base Top", "Base Bottom", "Base Left", "Base Back" };
							string[] positImages = new string[] { "Not Used", "Point_of_Sale Front", "Point_of_Sale Right", "Point_of_Sale Top", "Point_of_Sale Bottom", "Point_of_Sale Left", "Point_of_Sale Back" };
							// The doing reference is mapped to an image slot by its position in
							// the fitting, bay or point-of-sale name arrays, searched in that
							// order; for example "Base Top" gives slot 3. Targets with an image in
							// that slot keep it as their old value, and the rest are dropped.
							if (fittingImages.Contains(lastDoing.doingReference) || bayImages.Contains(lastDoing.doingReference) || positImages.Contains(lastDoing.doingReference))
							{ //if undoing image deletion - try adding the old image if there is one
								int imageIndex = Array.IndexOf(fittingImages, lastDoing.doingReference);
								if (imageIndex < 0)
								{
									imageIndex = Array.IndexOf(bayImages, lastDoing.doingReference);
								}
								if (imageIndex < 0)
								{
									imageIndex = Array.IndexOf(positImages, lastDoing.doingReference);
								}
								foreach (var doing in doings)
								{
									if (((PhysicalObj)doing.targetObject).ImagesDictionary().ContainsKey(imageIndex))
									{
										doing.referenceObject1 = ((PhysicalObj)doing.targetObject).ImagesDictionary()[imageIndex];
									}
									else
									{
										rDoings.Add(doing);
									}
								}
							}
							// Removing from doings also changes multiDoing, which holds this same
							// list object, so no reassignment is needed here.
							rDoings.ForEach(rd => doings.Remove(rd));
							// The multi-doing is issued only if at least one remaining target
							// holds a BitmapSource to restore.
							if (doings.Where(d => d.referenceObject1 is System.Windows.Media.Imaging.BitmapSource).Count() > 0) //if there are targets of the type with the image then add DoingObj
							{
								doc.AddAndDo(multiDoing);
							}
							break;
						case "Change Obstructs":
							if(lastDoing.doingReference == "Obstruct")
                            {
                                // Targets already in the requested state are filtered out:
                                // "Obstruct" keeps only non-obstructing points of sale, and any
                                // other reference keeps only obstructing ones.
                                doings = doings.Where(d => !((PointOfSaleObj)d.targetObject).Obstructs).ToList();
                            }
                            else
                            { 
                                doings = doings.Where(d => ((PointOfSaleObj)d.targetObject).Obstructs).ToList();
                            }
							if (doings.Count > 0)
							{
								// Where and ToList build a new list, so multiDoing must be pointed
								// at it; otherwise the filtered-out targets would still be
								// changed.
								multiDoing.targetObject = doings;
								doc.AddAndDo(multiDoing);
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// If any selected object overlaps a fitting horizontally, only fittings overlapping some
		/// selected object move; otherwise every fitting moves. Overlap is strict, so a fitting
		/// whose right edge equals the object's left edge is not included.
		/// </summary>
		public void MoveAllFittings(string upOrDown)
		{
            if(Fittings.Count > 0)
            { 
			List<FittingObj> targetFittings = new List<FittingObj>();
                if (SelectedObjects.Count > 0 && 
                    SelectedObjects.Any(obj => Fittings.Any(ft => ft.X2 > obj.X && ft.X < obj.X2)))
                {
                    targetFittings.AddRange(Fittings.Where(ft => SelectedObjects.Any(obj => ft.X2 > obj.X && ft.X < obj.X2)));
                }
                else
                {
                    targetFittings.AddRange(Fittings);
                }
			if (targetFittings.Count > 0)
			{
				// Any string containing "Up" moves fittings to their next notch up, and every
				// other string moves them down. Each fitting is recorded with its current Y and
				// target Y, ordered by current Y from highest to lowest.
				if (upOrDown.Contains("Up"))
				{
					doc.AddAndDo(new DoingObj(doc) { targetObject = targetFittings, doingAction = "Move Fittings", 
                        referenceObject1 = targetFittings.Select(ft=>new Tuple<FittingObj,long,long>(ft, ft.Y, ft.NextNotchUpY())).OrderByDescending(ft=>ft.Item2).ToList() }); 
				}
				else
				{
					doc.AddAndDo(new DoingObj(doc)
					{
						targetObject = targetFittings, doingAction = "Move Fittings",
						referenceObject1 = targetFittings.Select(ft => new Tuple<FittingObj, long, long>(ft, ft.Y, ft.NextNotchDownY())).OrderByDescending(ft=>ft.Item2).ToList()
					});
				}
			}
			}
		}
    }
}
