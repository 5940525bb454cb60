/*
 * Recomputes which physical objects in the planogram clash and which positions overhang their
 * fittings, and deletes several selected objects as one recorded change. UpdateClashesRoutine
 * builds fresh lists, then edits Clashes, GroupedClashes and Overhangs in place, removing stale
 * entries and adding new ones rather than replacing the collections. It ends by queuing
 * UpdateClashDescriptions, which later raises TypeDescription change notifications on every listed
 * object. The delete methods pair each object with its current index in a DoingObj, clear the
 * selection, and pass the change to doc.AddAndDo.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Windows.Threading;
namespace Spanner2 {
	public partial class PlanogramObj: INotifyPropertyChanged {
		public void UpdateClashesRoutine() {
			//	Perform clash calculation
			var physicalObjects = PlanogramPhysicalObjects();
			// Each index pair from SpannerFunctions.ComparisonIndices for the object count is
			// tested with PhysicalObjectsClash, and the clashing pairs are kept as object tuples.
			var clashindices = SpannerFunctions.ComparisonIndices(physicalObjects.Count);
			//	Make a list of all clashing objects - do this as list not an observable
			var newClashes = clashindices.Where(ci => PhysicalObjectsClash(physicalObjects[ci.Item1], physicalObjects[ci.Item2])).Select(ci => new Tuple<PhysicalObj, PhysicalObj>(physicalObjects[ci.Item1], physicalObjects[ci.Item2])).ToList();
			//	Remove from clashes any positions clashing with their fittings
			var noneZeroOverlap = newClashes.Where(tpl => tpl.Item1.typeIndex == PhysicalObj.TypeIndexPosition && tpl.Item2.typeIndex == PhysicalObj.TypeIndexFitting && ((PositionObj)tpl.Item1).Fitting == (FittingObj)tpl.Item2).ToList();
			// A position overlapping its own fitting is not counted as a clash; both orders are
			// checked because the position can be either Item1 or Item2 of a pair.
			noneZeroOverlap.AddRange(newClashes.Where(tpl => tpl.Item2.typeIndex == PhysicalObj.TypeIndexPosition && tpl.Item1.typeIndex == PhysicalObj.TypeIndexFitting && ((PositionObj)tpl.Item2).Fitting == (FittingObj)tpl.Item1));
			// Remove works here because Tuple equality compares both items, so each matched pair
			// is found in newClashes.
			noneZeroOverlap.ForEach(tpl => { if (newClashes.Contains(tpl)) { newClashes.Remove(tpl); } });
			///	Remove from Clashes any NOT in the new list
			Clashes.GroupJoin(newClashes, cl => cl, nc => nc, (cl, nc) => new { clash = cl, isNew = nc.Count() > 0 }, new ClashComparer()).Where(fn => !fn.isNew).Select(fn => fn.clash).ToList().ForEach(cl => { Clashes.Remove(cl); });
			///	Add to clashes any NEW in the new list
			newClashes.GroupJoin(Clashes, nc => nc, cl => cl, (nc, cl) => new { clash = nc, isNew = cl.Count() > 0 }, new ClashComparer()).Where(fn => !fn.isNew).Select(fn => fn.clash).ToList().ForEach(cl => { Clashes.Add(cl); });
			//	Now bring the GroupedClashes collection up to date.
			//	Make a list of all clashes in both directions, then group them by the first object.
			List<Tuple<PhysicalObj, PhysicalObj>> revclashes = Clashes.ToList();
			// Each clash is added a second time with its items swapped, so every object appears as
			// Item1 for all of its partners before grouping.
			foreach (Tuple<PhysicalObj, PhysicalObj> clash in Clashes) {
					revclashes.Add(new Tuple<PhysicalObj, PhysicalObj>(clash.Item2, clash.Item1));
				
			}
			// Only objects with two or more partners become groups; with clashes A-B and A-C, A
			// gets [B, C] while B and C, each with one partner, are dropped.
			var grpclashes = revclashes.GroupBy(cd => cd.Item1) .Select(fn => new { clasher = fn.Key, clashes = fn.Select(f2 => f2.Item2).ToList() }).Where(fn => fn.clashes.Count > 1).ToList();
			//	Remove from GroupedClashes any not in the new list
			foreach (var updateClash in GroupedClashes.GroupJoin(grpclashes, GC => GC.Item1, cg => cg.clasher, (GC, cg) => new { original = GC, update = cg.FirstOrDefault() }).ToList()) {
				// A null update means this object no longer has two or more partners, so its whole
				// group goes; the GroupJoin was materialised with ToList first, so this removal
				// does not disturb the loop.
				if (updateClash.update == null) {
					GroupedClashes.Remove(updateClash.original);
				} else {
					//	Remove the colliders not in the update
					updateClash.original.Item2.GroupJoin(updateClash.update.clashes, org => org, upd => upd, (org, upd) => new { obj = org, exists = upd.Count() > 0 }).Where(fn => !fn.exists).ToList().ForEach(pdw => { updateClash.original.Item2.Remove(pdw.obj); });
					//	Add the colliders not in the original
					updateClash.update.clashes.GroupJoin(updateClash.original.Item2, upd => upd, org => org, (upd, org) => new { obj = upd, exists = org.Count() > 0 }).Where(fn => !fn.exists).ToList().ForEach(pdx => { updateClash.original.Item2.Add(pdx.obj); });
				}
			}
			//	Add to GroupedClashes all those NEW
			grpclashes.GroupJoin(GroupedClashes, cg => cg.clasher, GC => GC.Item1, (cg, GC) => new { update = cg, exists = GC.Count() > 0 }).Where(fn => !fn.exists).ToList().ForEach(fn => {
				// A new group gets its own ObservableCollection so later runs can edit its
				// partners in place, as the branch above does.
				Tuple<PhysicalObj, ObservableCollection<PhysicalObj>> newClashGroup = new Tuple<PhysicalObj, ObservableCollection<PhysicalObj>>(fn.update.clasher, new ObservableCollection<PhysicalObj>());
				fn.update.clashes.ForEach(cl => { newClashGroup.Item2.Add(cl); });
				GroupedClashes.Add(newClashGroup);
			});
			//	Find the overhanging Positions
			var overHanging = Fittings.SelectMany(ft => ft.Positions).Where(psn => psn.X < psn.Fitting.X + psn.Fitting.EdgeSeparation + psn.Fitting.LeftWall || psn.X2 > psn.Fitting.X2 - psn.Fitting.EdgeSeparation - psn.Fitting.RightWall).ToList();
			///	Remove from Overhangs any NOT in the new list
			Overhangs.GroupJoin(overHanging, OV => OV, ov => ov, (OV, ov) => new { obj = OV, remains = ov.Count() > 0 }).Where(fn => !fn.remains).ToList().ForEach(fn => { Overhangs.Remove(fn.obj); });
			///	Add to Overhangs any NEW in the new list
			overHanging.GroupJoin(Overhangs, ov => ov, OV => OV, (ov, OV) => new { obj = ov, exists = OV.Count() > 0 }).Where(fn => !fn.exists).ToList().ForEach(fn => { Overhangs.Add(fn.obj); });
			//	Now update the text that gives the overhang and clash info
			UpdateClashDescriptions();
		}
		public void UpdateClashDescriptions() {
			// The notifications are queued at ApplicationIdle on the calling thread's dispatcher,
			// so UpdateClashesRoutine returns before any descriptions refresh.
			Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => {
				UpdateClashTuplesDescriptions();
			}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}
		public void UpdateClashTuplesDescriptions() {
			// An object found in several lists is notified once for each appearance.
			foreach (Tuple<PhysicalObj, PhysicalObj> clash in Clashes) {
				clash.Item1.PhysicalObjectCallPropertyChanged("TypeDescription");
				clash.Item2.PhysicalObjectCallPropertyChanged("TypeDescription");
			}
			foreach (Tuple<PhysicalObj, ObservableCollection<PhysicalObj>> grpclash in GroupedClashes) {
				grpclash.Item1.PhysicalObjectCallPropertyChanged("TypeDescription");
				foreach (PhysicalObj clash in grpclash.Item2) {
					clash.PhysicalObjectCallPropertyChanged("TypeDescription");
				}
			}
			foreach (PhysicalObj overhang in Overhangs) {
				overhang.PhysicalObjectCallPropertyChanged("TypeDescription");
			}
		}
		public void DeletePositions(IEnumerable<PositionObj> positions) {
			// Indexes in the fitting's Positions are captured before anything is deleted, and the
			// count goes in index1.
			DoingObj theChange = new DoingObj(Doc){doingAction = "Delete Positions",targetObject = positions.Select(psn => new Tuple<PhysicalObj, int>(psn, psn.Fitting.Positions.IndexOf(psn))).ToList(), index1 = positions.Count(), doingReference = string.Empty};
			// The change is built before DeSelectAll runs, and only after that is it handed to
			// AddAndDo.
			DeSelectAll();
			doc.AddAndDo(theChange);
		}
		public void DeleteSelectedObjects() {
			// With one selection the single-object path is used; nothing happens when nothing is
			// selected or when the selection mixes types.
			if(SelectedObjects.Count == 1) {
				DeleteSelectedObject();
			} else if (SelectedObjects.Count > 1 && SelectedObjects.All(fn => fn.typeIndex == SelectedObjects[0].typeIndex)) {
				PhysicalObj selob = SelectedObjects[0];
				string description;
				List<Tuple<PhysicalObj, int>> physicalobjectlist = new List<Tuple<PhysicalObj, int>>();
				// Each case records every object with its index in its owning collection, taken
				// before the deletion runs.
				switch (selob.typeIndex) {
				case PhysicalObj.TypeIndexBay:
					description = "Bays";
					var bays = SelectedObjects.OfType<BayObj>();
					foreach (var bay in bays) {
						physicalobjectlist.Add(new Tuple<PhysicalObj, int>(bay, bay.Planogram.Bays.IndexOf(bay)));
					}
					break;
				case PhysicalObj.TypeIndexFitting:
					description = "Fittings";
					var fittings = SelectedObjects.OfType<FittingObj>();
					foreach (var fitting in fittings) {
						// Selecting three fittings gives the action "Delete Fittings" with three
						// (fitting, index in Planogram.Fittings) entries and index1 of 3.
						physicalobjectlist.Add(new Tuple<PhysicalObj, int>(fitting, fitting.Planogram.Fittings.IndexOf(fitting)));
					}
					break;
				case PhysicalObj.TypeIndexPosition:
					description = "Positions";
					var positions = SelectedObjects.OfType<PositionObj>();
					foreach (var position in positions) {
						physicalobjectlist.Add(new Tuple<PhysicalObj, int>(position, position.Fitting.Positions.IndexOf(position)));
					}
					break;
				// This branch collects PointOfSaleObj items with their indexes in
				// Planogram.PointsOfSale.
				case 4:
					description = "Points_of_Sale";
					var posss = SelectedObjects.OfType<PointOfSaleObj>();
					foreach (var poss in posss) {
						physicalobjectlist.Add(new Tuple<PhysicalObj, int>(poss, poss.Planogram.PointsOfSale.IndexOf(poss)));
					}
					break;
				// An unlisted type leaves the list empty, yet a change named "Delete " is still
				// created and performed.
				default:
					description = string.Empty;
					break;
				}
				// index1 reads SelectedObjects.Count here, before DeSelectAll is called on the
				// next line.
				DoingObj theChange = new DoingObj(Doc){doingAction = "Delete " + description,targetObject = physicalobjectlist, index1 = SelectedObjects.Count, doingReference = string.Empty};
				DeSelectAll();
				doc.AddAndDo(theChange);
			}
		}
	}
}
