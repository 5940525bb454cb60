/*
 * Undo and redo steps for moving positions between fittings and for changing facings, flow,
 * angles, bay order, demand model and colours. The methods take their inputs from the shared
 * fields targetObject, referenceObject1 to referenceObject7, index1 to index4, long1 to long3 and
 * doingReference, and asUndo picks the old or the new value. A forward pass also saves what it
 * overwrites, such as orientation, merch style, cap facings and row numbers, back into those
 * fields, so the undo pass can put it back. For that reason a step must be done before it is
 * undone. Most handlers then add the fittings they touched to doc.awaitingRemerch.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows;
using System.Xml.Linq;
using System.Collections.Generic;



using static System.Math;

// +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
namespace Spanner2
{
 public partial class DoingObj
 {
  // ***********************************************************
  public void MovePositionPegboard(bool asUndo,PositionObj position,FittingObj fitting1,FittingObj fitting2,int rowX,int rowY,bool norm)	// Moves the position to the new fitting
  {
   // In undo the position returns to fitting1. The saved orientation, merch style and list slot
   // are restored only when the fittings differ, because the forward pass saves them only in that
   // case.
   if (asUndo)
   {
    position.Fitting=fitting1;
    if (fitting1!=fitting2)
    {
     if (referenceObject4 is List<Tuple<PositionObj,string,int>> positionsOrientation)
     {
      foreach (Tuple<PositionObj,string,int> tpl in positionsOrientation.Where(t=>t.Item1==position))
      {
       // Item3 of zero or above marks a saved orientation entry. Item3 of -1 marks a saved merch-style
       // entry. So one position can carry both kinds of entry.
       if (tpl.Item3>=0) tpl.Item1.Orientation=tpl.Item3;
       else tpl.Item1.MerchStyle=tpl.Item2;
      }
     }
     // The position is taken out of the destination and reinserted into the saved fitting at its
     // recorded index. For example, a position that was third in fitting1 goes back at index 2.
     if (fitting2.Positions.Contains(position)) fitting2.Positions.Remove(position);
     if (fitting1.Positions.Contains(position)==false)
     {
      if (referenceObject5 is List<Tuple<PositionObj,FittingObj,int>> positionsFitting)	// indexes
      {
       // Only the first entry for the position is used. The forward pass records at most one per
       // position.
       Tuple<PositionObj,FittingObj,int> tpl=positionsFitting.FirstOrDefault(tpl => tpl.Item1==position);
       if (tpl!=null) tpl.Item2.Positions.Insert(tpl.Item3,tpl.Item1); 
      }
     }
    }
   }
   else
   {
    position.Fitting=fitting2;
    if (fitting1!=fitting2)
    {
     if (fitting1.Positions.Contains(position))
     {
      // The list is created on the first move. Later moves in the same step append to it. The Any
      // check keeps the first recorded origin, so a redo cannot replace it with a later index.
      if (referenceObject5==null) referenceObject5=new List<Tuple<PositionObj,FittingObj,int>> { new Tuple<PositionObj,FittingObj,int>(position,fitting1,fitting1.Positions.IndexOf(position)) };
      else if (referenceObject5 is List<Tuple<PositionObj,FittingObj,int>> positionsFitting)
      {
       if (positionsFitting.Any(tpl => tpl.Item1==position)==false) positionsFitting.Add(new Tuple<PositionObj,FittingObj,int>(position,fitting1,fitting1.Positions.IndexOf(position)));
      }
      // The index is read before Remove, while the position is still in fitting1's list.
      fitting1.Positions.Remove(position);
     }
     if (fitting2.Positions.Contains(position)==false) fitting2.Positions.Add(position);
     // A position moved onto a pegboard is forced to orientation 4, and its old value is saved
     // with an empty Item2. On a redo after undo the old value has been restored, so it is saved
     // again.
     if (position.Orientation!=4)
     {
      if (referenceObject4==null) referenceObject4=new List<Tuple<PositionObj,string,int>> { };
      ((List<Tuple<PositionObj,string,int>>)referenceObject4).Add(new Tuple<PositionObj,string,int>(position,string.Empty,position.Orientation));
      position.Orientation=4;
     }
     // The merch style is forced to "Unit" only when the product has unit dimensions. The old
     // style is saved with Item3 of -1.
     if (position.MerchStyle!="Unit"&&position.Product.HasUnitDimensions)
     {
      if (referenceObject4==null) referenceObject4=new List<Tuple<PositionObj,string,int>> { };
      ((List<Tuple<PositionObj,string,int>>)referenceObject4).Add(new Tuple<PositionObj,string,int>(position,position.MerchStyle,-1));
      position.MerchStyle="Unit";
     }
    }
    // Row coordinates and the normal-row flag are set on every forward pass, so a move within one
    // pegboard only changes these. Undo does not reset them here.
    position.RowX=rowX;
    position.RowY=rowY;
    position.NormalRow=norm;
   }
  }

  // ***********************************************************
  public void MovePositionPegboard(bool asUndo,bool withReDraw)	// Moves the position to the new fitting
  {
   // The nested type checks skip the step if any field has an unexpected type. referenceObject1 is
   // the source fitting, referenceObject2 the destination, referenceObject3 the normal-row flag,
   // and index1 and index2 the row coordinates.
   if (targetObject is PositionObj position)
   {
    if (referenceObject1 is FittingObj fitting1)
    {
     if (referenceObject2 is FittingObj fitting2)
     {
      if (referenceObject3 is bool norm)
      {
       // RevertPositionsDetails runs before the fitting membership is reverted.
       if (asUndo) RevertPositionsDetails();
       MovePositionPegboard(asUndo,position,fitting1,fitting2,index1,index2,norm);

       // The Contains checks keep awaitingRemerch free of duplicates, including when both fittings
       // are the same.
       if (doc.awaitingRemerch.Contains(fitting1)==false) doc.awaitingRemerch.Add(fitting1);
       if (doc.awaitingRemerch.Contains(fitting2)==false) doc.awaitingRemerch.Add(fitting2);
       if (withReDraw)
       {
        // A forward move across fittings redraws the planogram only while index1 is below the
        // source fitting's count after removal.
        if (!asUndo&&fitting1!=fitting2&&index1<fitting1.Positions.Count) position.Planogram.ReDraw();
        // This runs only when the position is the first selected object of the selected planogram
        // in the selected document. The same object is removed and reinserted at index 0 of
        // SelectedObject.
        if (position.Planogram.Doc.App.SelectedDocument!=null&&position.Planogram.Doc.App.SelectedDocument==position.Planogram.Doc&&position.Planogram.Doc.SelectedPlanogram!=null&&position.Planogram.Doc.SelectedPlanogram==position.Planogram&&position.Planogram.SelectedObject.Count>0&&position.Planogram.SelectedObject[0]==position)
        {
         position.Planogram.SelectedObject.RemoveAt(0);
         position.Planogram.SelectedObject.Insert(0,position);
        }
       }
      }
     }
    }
   }
  }

  // ***********************************************************
  public void MovePositionChest(bool asUndo)	// Moves the position to the new fitting
  {
   // index1 and index2 are the target RowX and RowY. The forward pass fills index3, index4,
   // referenceObject4 and referenceObject5 for use by undo.
   if (targetObject is PositionObj position)
   {
    if (referenceObject1 is FittingObj fitting1)
    {
     if (referenceObject2 is FittingObj fitting2)
     {
      if (asUndo)		// Undo
      {
       // The cap facings are restored from the tuple saved at the start of the forward pass. The
       // forward pass records them but does not change them.
       if (referenceObject5 is Tuple<int,int,int> tplCp) { position.CapLinearFacings=tplCp.Item1; position.CapVerticalFacings=tplCp.Item2; position.CapRearFacings=tplCp.Item3;}
       RevertPositionsDetails();
       position.RowX=index3;
       position.RowY=index4;
       position.Fitting=fitting1;
       // Neighbours that were shifted to make room get their recorded RowX and RowY back.
       if (referenceObject4 is List<Tuple<PositionObj,int,int>> adjusted) adjusted.ForEach(pxy => { pxy.Item1.RowX=pxy.Item2; pxy.Item1.RowY=pxy.Item3; });
       if (fitting1.Positions.Contains(position)==false) fitting1.Positions.Add(position);
       if (fitting1!=fitting2&&fitting2.Positions.Contains(position)) fitting2.Positions.Remove(position);
      }
      else		// Action
      {
       referenceObject5=new Tuple<int,int,int>(position.CapLinearFacings,position.CapVerticalFacings,position.CapRearFacings);
       // The details snapshot is taken from both fittings only on the first forward pass, so a
       // redo keeps the original snapshot.
       if (positionsDetails==null) 
       { positionsDetails=fitting1.PositionsDetails();
        if (fitting1!=fitting2) positionsDetails.AddRange(fitting2.PositionsDetails());
       }
       index3=position.RowX;
       index4=position.RowY;
       position.RowX=index1;
       position.RowY=index2;

       List<Tuple<PositionObj,int,int>> adjusted=new List<Tuple<PositionObj,int,int>>();
       // doingReference decides how the other positions in the destination make room.
       switch (doingReference)
       {
        case "Insert Row X":
         // Every other position with RowX at or above index1 moves right by one. For example,
         // inserting at RowX 2 turns rows 2 and 3 into 3 and 4. X comes from referenceObject3 as a
         // long, or as a double rounded by Convert.ToInt64.
         foreach (PositionObj psn in fitting2.Positions) if (psn!=position&&psn.RowX>=index1) { adjusted.Add(new Tuple<PositionObj,int,int>(psn,psn.RowX,psn.RowY)); psn.RowX++; }
         if (referenceObject3 is long x32) position.X=x32;
         else if (referenceObject3 is double xD32) position.X=Convert.ToInt64(xD32);
         break;
        case "Insert Row Z":
         // This case is the same as the RowX case above, but it works on RowY against index2.
         foreach (PositionObj psn in fitting2.Positions) if (psn!=position&&psn.RowY>=index2) { adjusted.Add(new Tuple<PositionObj,int,int>(psn,psn.RowX,psn.RowY)); psn.RowY++; }
         if (referenceObject3 is long x3) position.X=x3;
         else if (referenceObject3 is double xD3) position.X=Convert.ToInt64(xD3);
         break;
        case "Move Row Z":
         // Only the occupant of the target RowY shifts, toward the old RowY. Moving from RowY 1 to
         // 3 (index2 > index4) sends the position at 3 to 2. Moving from 3 to 1 sends the position
         // at 1 to 2.
         if (index2>index4) { foreach (PositionObj psn in fitting2.Positions) if (psn!=position&&psn.RowY==index2) { adjusted.Add(new Tuple<PositionObj,int,int>(psn,psn.RowX,psn.RowY)); psn.RowY--; } }
         else { foreach (PositionObj psn in fitting2.Positions) if (psn!=position&&psn.RowY==index2) { adjusted.Add(new Tuple<PositionObj,int,int>(psn,psn.RowX,psn.RowY)); psn.RowY++; } }
         break;
       }
       // The list of shifted positions is rebuilt on each forward pass, and undo reads it.
       referenceObject4=adjusted;

       position.Fitting=fitting2;
       if (fitting2.Positions.Contains(position)==false) fitting2.Positions.Add(position);
       if (fitting1!=fitting2&&fitting1.Positions.Contains(position)) fitting1.Positions.Remove(position);
       // RowX values are closed up to 0, 1, 2 and so on. The while loop handles gaps wider than
       // one. For example, 0, 3, 4 becomes 0, 1, 2 after two decrements at i=1.
       if (fitting2.Positions.Count>0)	// Close gap in RowX numbers
       {
        int maxIndex=fitting2.Positions.Max(psn=>psn.RowX);
        for (int i=0;i<=maxIndex;i++)
        {
         while (fitting2.Positions.Where(psn=>psn.RowX==i).Count()==0&&fitting2.Positions.Any(psn=>psn.RowX>i))
         { fitting2.Positions.Where(psn=>psn.RowX>i).ToList().ForEach(psn =>psn.RowX--); }
        }
       }
       // Within each RowX, RowY is renumbered from 0 in current RowY order. For example, 1 and 4
       // become 0 and 1. OrderBy is stable, so equal values keep their list order.
       foreach (IGrouping<int,PositionObj> group in fitting2.Positions.GroupBy(psn=>psn.RowX))	// Close gap in RowY numbers
       {
        int index=0;
        group.OrderBy(psn=>psn.RowY).ToList().ForEach(psn =>psn.RowY=index++);
       }
      }
      doc.awaitingRemerch.Add(fitting1);
      doc.awaitingRemerch.Add(fitting2);
     }
    }
   }
  }

  // ***********************************************************
  public void MovePosition(bool asUndo)	// Moves the position to the new fitting
  {
   // In undo the roles of the two fittings swap, so the same remove-then-insert code moves the
   // position back.
   if (targetObject is PositionObj&&referenceObject1 is FittingObj&&referenceObject2 is FittingObj)
   {
    PositionObj position=targetObject as PositionObj;
    FittingObj fitting1=(asUndo)?referenceObject2 as FittingObj:referenceObject1 as FittingObj;
    FittingObj fitting2=(asUndo)?referenceObject1 as FittingObj:referenceObject2 as FittingObj;
    // referenceObject4 holds the old orientation. referenceObject5 holds either the old merch
    // style or the cap facing tuple. Both cannot be set in one pass, because one needs a Bar or
    // Pegboard destination and the other a Chest.
    if (asUndo&&referenceObject4!=null&&referenceObject4 is int) position.Orientation=(int)referenceObject4;
    if (asUndo&&referenceObject5!=null&&referenceObject5 is string) position.MerchStyle=(string)referenceObject5;
    if (asUndo&&referenceObject5!=null)
    {
     if (referenceObject5 is Tuple<int,int,int> tplCp)
     { position.CapLinearFacings=tplCp.Item1;
      position.CapVerticalFacings=tplCp.Item2;
      position.CapRearFacings=tplCp.Item3;
     }
    }
    if (asUndo)
    { RevertPositionsDetails();
     // The old row numbers are restored, and then the RowX of each position shifted by a manual
     // chest insert is restored from referenceObject7.
     position.RowX=index3;
     position.RowY=index4;
     if (referenceObject7 is List<Tuple<PositionObj,int>> positions) positions.ForEach(px => px.Item1.RowX=px.Item2);
    }
    if (!asUndo)
    {
     if (positionsDetails==null)
     {
      positionsDetails=fitting1.PositionsDetails();
      if (fitting1!=fitting2) positionsDetails.AddRange(fitting2.PositionsDetails());
     }
     index3=position.RowX;
     index4=position.RowY;
     // For a manually flowed chest the position is centred on long1. For example, long1 of 500
     // with width 100 gives X 450. RowX becomes one more than the highest RowX among positions
     // whose MidX lies left of X, or 0 if there are none. Positions to the right of its MidX move
     // up one RowX.
     if (fitting2.FittingType=="Chest"&&fitting2.Flow=="Manual")
     {
      position.X=long1-(position.Width/2);
      position.RowX=fitting2.Positions.Any(psn=>psn.MidX<position.X)?fitting2.Positions.Where(psn=>psn.MidX<position.X).Max(psn=>psn.RowX)+1:0;
      position.RowY=0;
      List<Tuple<PositionObj,int>> rows=new List<Tuple<PositionObj,int>> { };
      foreach (PositionObj psn in fitting2.Positions.Where(psn => psn.MidX>position.MidX)) { rows.Add(new Tuple<PositionObj,int>(psn,psn.RowX)); psn.RowX++; }
      referenceObject7=rows;
     }
     // Table destinations take Y and Z directly from long2 and long3.
     if (fitting2.FittingType=="Table")
     {
      position.Y=long2;
      position.Z=long3;
     }
    }
    // index1 is the slot in the source list and index2 the slot in the destination. The insert
    // clamps it to the list, so 7 in a list of 3 appends at 3 and -1 inserts at 0.
    int index=(asUndo)?index1:index2;
    if (fitting1.Positions.Contains(position)) fitting1.Positions.Remove(position);
    if (fitting2.Positions.Contains(position)==false) fitting2.Positions.Insert(Min(Max(0,index),fitting2.Positions.Count),position);
    // With "Manual", X is set to long1 itself, not centred on it.
    if (!string.IsNullOrEmpty(doingReference)&&doingReference=="Manual"&&!asUndo) position.X=long1;
    else if (asUndo) RevertPositionsDetails();

    // Orientation, merch style, caps, fitting and angle change only when the position crosses to a
    // different fitting.
    if (fitting1!=fitting2)
    {
     if (!asUndo)
     {
      if (fitting2.FittingType=="Bar"||fitting2.FittingType.StartsWith("Pegboard"))
      {
       if (position.Orientation!=4)
       {
        referenceObject4=position.Orientation;
        position.Orientation=4;
       }
      }
     }

     if (!asUndo)
     {
      if (fitting2.FittingType=="Bar"||fitting2.FittingType.StartsWith("Pegboard"))
      {
       if (position.MerchStyle!="Unit"&&position.Product.HasUnitDimensions)
       {
        referenceObject5=position.MerchStyle;
        position.MerchStyle="Unit";
       }
      }
     }

     // Moving into a chest zeroes all three cap facing counts when linear caps exist. The counts
     // are saved as a tuple for undo.
     if (!asUndo&&fitting2.FittingType=="Chest"&&position.CapLinearFacings>0)
     { referenceObject5=new Tuple<int,int,int>(position.CapLinearFacings,position.CapVerticalFacings,position.CapRearFacings);
      position.CapLinearFacings=0;
      position.CapVerticalFacings=0;
      position.CapRearFacings=0;
     }

     position.Fitting=fitting2;
     // The position's down angle follows the fitting. For example, fitting AngleDown 0 and
     // MerchandiseAngle 0 give 9000.
     position.AngleDown=fitting2.AngleDown-fitting2.MerchandiseAngle+(9000);
     // In undo fitting2 is the original source, so both fittings end up in awaitingRemerch.
     doc.awaitingRemerch.Add(fitting2);
    }
    doc.awaitingRemerch.Add(fitting1);
    if (!asUndo&&fitting1!=fitting2&&index1<fitting1.Positions.Count) position.Planogram.ReDraw();
    if (position.Planogram.Doc.App.SelectedDocument!=null&&position.Planogram.Doc.App.SelectedDocument==position.Planogram.Doc&&position.Planogram.Doc.SelectedPlanogram!=null&&position.Planogram.Doc.SelectedPlanogram==position.Planogram&&position.Planogram.SelectedObject.Count>0&&position.Planogram.SelectedObject[0]==position)
    {
     position.Planogram.SelectedObject.RemoveAt(0);
     position.Planogram.SelectedObject.Insert(0,position);
    }
    // The planogram is also redrawn when a disappearing point of sale has an encapsulate whose Z2
    // is at or above the position's Z.
    if (position.Planogram!=null&&position.Planogram.PointsOfSale.Any(ps=>ps.DisAppear&&ps.encapsulate!=null&&ps.encapsulate.Z2>=position.Z)) position.Planogram.ReDraw();
   }
  }

  // ***********************************************************
  public void ChangeSideCapPlacement(bool asUndo)	// Changes the side caps placement between left and right
  {
   if (targetObject is PositionObj&&referenceObject1 is bool)
   {
    PositionObj position=targetObject as PositionObj;
    // referenceObject1 holds the new side, and undo applies its negation, so one bool covers both
    // states.
    position.SideCapToRight=((asUndo)?!(bool)referenceObject1:(bool)referenceObject1);
    doc.awaitingRemerch.Add(position.Fitting);
   }
  }

  // ***********************************************************
  public void ChangeSideCapLinearFacings(bool asUndo)	// Changes the linear facings of a position's side caps
  {
   if (targetObject is PositionObj&&referenceObject1 is int&&referenceObject2 is int)
   {
    if (asUndo) RevertPositionsDetails();
    PositionObj position=targetObject as PositionObj;
    // referenceObject1 is the old count and referenceObject2 the new one. The same layout is used
    // by the other facing handlers below.
    position.SideCapLinearFacings=((asUndo)?(int)referenceObject1:(int)referenceObject2);
    doc.awaitingRemerch.Add(position.Fitting);
   }
  }

  // ***********************************************************
  public void ChangeSideCapRearFacings(bool asUndo)	// Changes the rear facings of a position's side caps
  {
   if (targetObject is PositionObj&&referenceObject1 is int&&referenceObject2 is int)
   {
    if (asUndo) RevertPositionsDetails();
    PositionObj position=targetObject as PositionObj;
    position.SideCapRearFacings=((asUndo)?(int)referenceObject1:(int)referenceObject2);
    doc.awaitingRemerch.Add(position.Fitting);
   }
  }

  // ***********************************************************
  public void ChangeVerticalFacings(bool asUndo)	// Changes the vertical facings of a position
  {
   if (targetObject is PositionObj && referenceObject1 is int && referenceObject2 is int)
   {
    PositionObj position=targetObject as PositionObj;
    if (asUndo)
    {
     RevertPositionsDetails();
     position.SetVFacings((int)referenceObject1,false);
    }
    else
    {
     // The snapshot of the fitting's position details is taken only on the first forward pass.
     if (positionsDetails==null) positionsDetails=position.Fitting.PositionsDetails();
     position.SetVFacings((int)referenceObject2,false);
    }
    doc.awaitingRemerch.Add(position.Fitting);
   }
  }

  // ***********************************************************
  public void ChangeRearFacings(bool asUndo)	// Changes the rear facings of a position
  {
   if (targetObject is PositionObj && referenceObject1 is int && referenceObject2 is int)
   {
    PositionObj position=targetObject as PositionObj;
    if (asUndo)
    {
     RevertPositionsDetails();
     position.SetRFacings((int)referenceObject1,false);
     // Rear facings are paired with a depth position: long1 is the old Z and long2 the new one.
     position.Z=long1;
    }
    else
    {
     if (positionsDetails==null) positionsDetails=position.Fitting.PositionsDetails();
     position.SetRFacings((int)referenceObject2,false);
     position.Z=long2;
    }
    doc.awaitingRemerch.Add(position.Fitting);
   }
  }

  // ***********************************************************
  public void ChangeDemandModel(bool asUndo)	// Change the document demand model
  {
   // These are direct casts. A null value is assigned as is, and any other type throws
   // InvalidCastException.
   doc.DemandModel=(asUndo)?(DemandModelObj)referenceObject1:(DemandModelObj)referenceObject2;
  }

  // ***********************************************************
  public void ChangeFacings(bool asUndo)	// Changes the facings of a single position or group selected
  {
   if (targetObject is PositionObj && referenceObject1 is int && referenceObject2 is int)
   {
    PositionObj position=targetObject as PositionObj;
    if (asUndo)
    {
     RevertPositionsDetails();
     position.SetFacings((int)referenceObject1,false);
    }
    else
    {
     if (positionsDetails==null) positionsDetails=position.Fitting.PositionsDetails();
     position.SetFacings((int)referenceObject2,false);
    }
    doc.awaitingRemerch.Add(position.Fitting);
   }
   else if (targetObject is List<PositionObj>&&referenceObject1 is List<int>&&referenceObject2 is int)
   {
    List<PositionObj> _positions=targetObject as List<PositionObj>;
    if (asUndo)
    {
     RevertPositionsDetails();
     List<int> _indicies=referenceObject1 as List<int>;
     // Min keeps the loop within both lists. Positions beyond the shorter list are left unchanged.
     for (int psx=0;psx<Min(_positions.Count,_indicies.Count);psx++) _positions[psx].LinearFacings=_indicies[psx];
    }
    else
    {
     // One snapshot covers every distinct fitting holding a selected position.
     if (positionsDetails==null) positionsDetails=_positions.Select(psn=> psn.Fitting).Distinct().SelectMany(ft=> ft.PositionsDetails()).ToList();
     foreach (PositionObj psn in _positions) psn.LinearFacings=(int)referenceObject2;
    }
    foreach (FittingObj fn in _positions.Select(fn=>fn.Fitting).Distinct()) doc.awaitingRemerch.Add(fn);
   }
  }

  // ***********************************************************
  public void ChangeZFlow(bool asUndo)	// Changes the Fitting Z Flow
  {
   FittingObj fitting=targetObject as FittingObj;
   if (fitting!=null)
   {
    string zFlow1=referenceObject1 as string;
    if (zFlow1!=null)
    {
     string zFlow2=referenceObject2 as string;
     if (zFlow2!=null)
     {
      // Both flow strings must be non-null before anything changes.
      fitting.ZFlow=(asUndo)?zFlow1:zFlow2;
      doc.awaitingRemerch.Add(fitting);
     }
    }
   }
  }

  // ***********************************************************
  public void ChangeFlow(bool asUndo)	// Changes the Fitting flow
  {
   if (targetObject is FittingObj&&referenceObject1 is string&&referenceObject2 is string)
   {
    FittingObj fitting=targetObject as FittingObj;
    if (asUndo)
    {
     RevertPositionsDetails();
     // Chest rows are rebuilt from geometry before the old flow is restored. Positions are sorted
     // by MidX. The leftmost unplaced position takes every other position whose MidX falls inside
     // its X to X2 span, and that row is ordered by descending Z. For example, MidX values 50 and
     // 60 under a 0 to 100 span share RowX 0, and 150 starts RowX 1.
     if (fitting.FittingType=="Chest")
     {
      List<PositionObj> positionsAll=fitting.Positions.OrderBy(psn=>psn.MidX).ToList();
      List<List<PositionObj>> rows=new List<List<PositionObj>> { };
      while (positionsAll.Count>0) 
      { List<PositionObj> positionRow=new List<PositionObj> { positionsAll.First() };
       positionsAll.RemoveAt(0);
       positionRow.AddRange(positionsAll.Where(psn=>psn.MidX>positionRow[0].X&&psn.MidX<positionRow[0].X2));
       for (int i=1;i<positionRow.Count;i++) positionsAll.Remove(positionRow[i]);
       rows.Add(positionRow.OrderByDescending(psn=>psn.Z).ToList());
      }
      for (int rwx=0;rwx<rows.Count;rwx++)
      { for (int rwy=0;rwy<rows[rwx].Count;rwy++)
       { rows[rwx][rwy].RowX=rwx;
        rows[rwx][rwy].RowY=rwy;
       }
      }
     }
     fitting.Setflow((string)referenceObject1);
    }
    else
    {
     if (positionsDetails==null) positionsDetails=fitting.PositionsDetails();
     fitting.Setflow((string)referenceObject2);
    }
    doc.awaitingRemerch.Add(fitting);
   }
  }

  // ***********************************************************
  public void ChangeAngle(bool asUndo)	// Changes the angle and remerchandises the planogram
  {
   if (targetObject is PhysicalObj&&referenceObject1 is int&&referenceObject2 is int&&referenceObject3 is int)
   {
    PhysicalObj physical=targetObject as PhysicalObj;
    int val1=(int)referenceObject1;
    int val2=(int)referenceObject2;
    int val3=(int)referenceObject3;
    // Any spelling of "angle down", ignoring case and spaces, or "Slope", selects the down angle.
    // The down and right angles are kept exclusive. A non-zero new down angle clears the right
    // angle, and undo restores the right angle from val3 only if it is now 0. For example, right
    // 1500 becomes 0, and undo brings back 1500.
    if (doingReference=="Angle Down"||string.Equals(doingReference.Replace(" ", string.Empty),"angledown", StringComparison.OrdinalIgnoreCase)||doingReference=="Slope")
    {
     if (asUndo)
     {
      physical.AngleDown=val1;
      if (physical.AngleRight==0&&val3!=0) physical.AngleRight=val3;
     }
     else
     {
      physical.AngleDown=val2;
      if (val2!=0&&physical.AngleRight!=0) physical.AngleRight=0;
     }
    }
    else if (doingReference=="Merchandising Angle"&&targetObject is FittingObj)
    {
     ((FittingObj)physical).MerchandiseAngle=(asUndo)?val1:val2;	// cast to FittingObj to use it's MerchandisingAngle
    }
    else if (doingReference=="Arm Angle"&&targetObject is FittingObj)
    {
     ((FittingObj)physical).ArmAngle=(asUndo)?val1:val2;	// cast to FittingObj to use it's ArmAngle
    }
    else
    {
     // The mirror of the down-angle case: a non-zero right angle clears the down angle, and val3
     // restores it on undo.
     if (asUndo)
     {
      physical.AngleRight=val1;
      if (physical.AngleDown==0&&val3!=0) physical.AngleDown=val3;
     }
     else
     {
      physical.AngleRight=val2;
      if (val2!=0&&physical.AngleDown!=0) physical.AngleDown=0;
     }
    }
    // Angle changes re-merchandise and resize the whole planogram, not only one fitting.
    physical.Planogram.ReMerch();
    physical.Planogram.ReSize();
   }
  }

  // ***********************************************************
  public void SwapBays(bool asUndo)	// Swaps two bays of the planogram
  { 
   if (targetObject is BayObj)
   {
    BayObj bay1=targetObject as BayObj;
    // The partner bay is looked up in the planogram's current Bays list: index2 on the forward
    // pass and index1 on undo.
    BayObj bay2=(asUndo)?bay1.Planogram.Bays[index1]:bay1.Planogram.Bays[index2];
    bay1.Planogram.BaySwap(bay1,bay2);
   }
  }

  // ***********************************************************
  public void ChangeColour(bool asUndo)	// Change object's colour
  {
   if (!string.IsNullOrEmpty(doingReference)&&referenceObject1 is string&&referenceObject2 is string)
   {
    string colour1=(string)referenceObject1;
    string colour2=(string)referenceObject2;

    switch (doingReference)
    {
     case "Base Colour":
     case "BaseColour":
      if (targetObject is BayObj)
      {
       // A "?" as the old colour means it is read from the object when the step is first done, and
       // kept for undo (below the switch).
       if (asUndo==false&&colour1=="?") colour1=((BayObj)targetObject).BaseColour;
       ((BayObj)targetObject).BaseColour=(asUndo)?colour1:colour2;
      }
      break;
     case "Base Border Colour":
     case "BaseBorderColour":
      if (targetObject is BayObj)
      {
       if (asUndo==false&&colour1=="?") colour1=((BayObj)targetObject).BaseBorderColour;
       ((BayObj)targetObject).BaseBorderColour=(asUndo)?colour1:colour2;
      }
      break;
     case "Colour":
      if (targetObject is PhysicalObj)
      {
       if (asUndo==false&&colour1=="?") colour1=((PhysicalObj)targetObject).Colour;
       ((PhysicalObj)targetObject).Colour=(asUndo)?colour1:colour2;
      }
      break;
     case "Border Colour":
     case "BorderColour":
      if (targetObject is PhysicalObj)
      {
       if (asUndo==false&&colour1=="?") colour1=((PhysicalObj)targetObject).BorderColour;
       ((PhysicalObj)targetObject).BorderColour=(asUndo)?colour1:colour2;
      }
      break;
     case "RiserColour":
     case "Riser Colour":
      if (targetObject is FittingObj)
      {
       if (asUndo==false&&colour1=="?") colour1=((FittingObj)targetObject).RiserColour;
       ((FittingObj)targetObject).RiserColour=(asUndo)?colour1:colour2;
      }
      break;
     case "Riser Border Colour":
     case "RiserBorderColour":
      if (targetObject is FittingObj)
      {
       if (asUndo==false&&colour1=="?") colour1=((FittingObj)targetObject).RiserBorderColour;
       ((FittingObj)targetObject).RiserBorderColour=(asUndo)?colour1:colour2;
      }
      break;
    }
    // The colour read for "?" is written back into referenceObject1. Undo then restores the real
    // earlier colour, and a later redo sees a concrete value.
    if (asUndo==false) referenceObject1=colour1;

    // The binding update runs for any PhysicalObj target, even when doingReference matched no
    // case.
    if (targetObject is PhysicalObj) doc.App.Main.UpdateBinding((PhysicalObj)targetObject,doingReference);
   }
  }
 }
}
