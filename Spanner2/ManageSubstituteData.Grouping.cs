/*
 * Groups the document's substitutable products and builds models from the groups. GroupProducts
 * fills a square pair matrix with MakeProductXRecords, groups the products bottom-up, re-indexes
 * the matrix cells into grouped order and then calls MakeGroupDrawings to lay out outlines, tree
 * boxes and tree lines. The steps share ProductGrouping, productXRecords, productIndices and
 * groupNames, so they must run in that order. Buttons copy each GroupNode's X/Y points to the
 * clipboard or open a demand or coverage model editor built from the nodes, and the Excel export
 * colours the matrix cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Spanner2 {
/// <summary>ManageSubstituteData - generate a screen to manage substitution data</summary>
public partial class ManageSubstituteData:Window, System.ComponentModel.INotifyPropertyChanged{

/// <summary>
/// Runs only when the sender is a ComboBox with a string Tag and more than one product is grouped;
/// each node with several products and a rule has its point lists emptied before AssignABXsYsToNode
/// is called again.
/// </summary>
void ComboBox_Measure_SelectionChanged(object sender , System.Windows.Controls.SelectionChangedEventArgs e){
  try{
  ComboBox cmb = sender as ComboBox;
  if(cmb != null && cmb.Tag is string && this.ProductGrouping.Count > 1){
     foreach(GroupNode nd in this.GroupNodes){
        if(nd.Products.Count > 1 && nd.GroupDefinition.Rule != null){
           nd.Ys.Clear();
           nd.Xs.Clear();
           nd.FitYs.Clear();
           AssignABXsYsToNode(nd);
           }
        }
     }

  }catch(Exception ex){MainWindow.SharedApp.ProcessError(ex);}
  }

/// <summary>
/// Builds a tab-separated table with two columns per node, X at index*2 and Y at index*2+1, and one
/// row per point index up to the shorter of Xs and Ys.
/// </summary>
void Button_CopyDemandShape_Click(object sender, RoutedEventArgs e){
  try{
  List<string> headerGroups = [];
  List<List<string>> xyPairs = [];
  for(int index = 0 ; index < this.GroupNodes.Count ; index++){
     GroupNode nd = this.GroupNodes[index];
     headerGroups.Add(nd.GroupDefinition.GroupName);
     headerGroups.Add(nd.GroupDefinition.GroupName);
     for(int pnt = 0 ; pnt < Math.Min(nd.Xs.Count , nd.Ys.Count) ; pnt++){
        while(xyPairs.Count <= pnt){xyPairs.Add([]);}
        // Pads a row with empty cells when earlier nodes had fewer points. If node 0 has 3 points
        // and node 1 has 5, rows 3 and 4 get two empty cells before node 1's values.
        while (xyPairs[pnt].Count < index * 2){xyPairs[pnt].Add(string.Empty);}
        if(xyPairs[pnt].Count > index * 2){
           xyPairs[pnt][index * 2] = nd.Xs[pnt].ToString(CultureInfo.InvariantCulture);
           }
        else{xyPairs[pnt].Add(nd.Xs[pnt].ToString(CultureInfo.InvariantCulture));}
        if(xyPairs[pnt].Count > index * 2 + 1){
           xyPairs[pnt][index * 2 + 1] = nd.Ys[pnt].ToString(CultureInfo.InvariantCulture);
           }
        else{xyPairs[pnt].Add(nd.Ys[pnt].ToString(CultureInfo.InvariantCulture));}
        }
     }
  // The header, with each group name written twice to sit over its X and Y columns, is inserted
  // only after every data row exists.
  xyPairs.Insert(0,headerGroups);
  // Rows are joined with CRLF and cells with tabs, and numbers use the invariant culture, so the
  // text pastes into a spreadsheet as a grid.
  Clipboard.SetText(string.Join("\r\n", xyPairs.Select(lst => string.Join("\t",lst))));
  }catch(Exception ex){MainWindow.SharedApp.ProcessError(ex);}
  }

void JellyButton_CreateDemandModel_Click(object sender, RoutedEventArgs e){
  try{
  // CreateDemandModel reads all three measure codes and the duration index, so it is reached only
  // when every one is set and at least one node exists.
  if(this.GroupNodes.Count > 0 && this.DemandMeasure != null && this.DistributionMeasure != null && this.RateOfSaleMeasure != null && this.selectedDurationIndex >= 0 && this.Document != null){
     CreateDemandModel();
     }
  }catch(Exception ex){MainWindow.SharedApp.ProcessError(ex);}
  }

/// <summary>
/// TimeIndex combines the two selections: duration 1 with year 0 gives 2, and with year 1 gives 3.
/// </summary>
void CreateCoverageModel(){
  CoverageDemandModel cdm = new(){
     Name = SpannerLanguage.New + " " + SpannerLanguage.Demand + " " + SpannerLanguage.Model,
     DemandMeasureCode = DemandMeasure.Code,
     DistributionMeasureCode = DistributionMeasure.Code,
     RateOfSaleMeasureCode = RateOfSaleMeasure.Code,
     TimeIndex = this.selectedDurationIndex * 2 + this.selectedYearIndex
     };
  foreach(var groupNode in GroupNodes){
     // Nodes without a definition or rule are skipped, as are nodes whose name matches an existing
     // segment's Name.
     if(groupNode.GroupDefinition != null && groupNode.GroupDefinition.Rule != null && !(cdm.Segments.Any((CoverageSegment seg)=> seg.Name == groupNode.GroupDefinition.GroupName))){
        CoverageSegment segment = new();
        segment.Definition.GroupName = groupNode.GroupDefinition.GroupName;
        segment.Definition.Level = groupNode.GroupDefinition.Level;
        segment.Definition.RuleDescription = groupNode.GroupDefinition.RuleDescription;
        cdm.Segments.Add(segment);
        }
     }
  // If no node qualified, one default segment named for all products keeps the model from being
  // empty.
  if(cdm.Segments.Count == 0){
     CoverageSegment segment = new();
     segment.Definition.GroupName = SpannerLanguage.Products;
     cdm.Segments.Add(segment);
     }
  CoverageModelEditor editor = new(cdm, this.Document, this.selectedSubstituteIndex){Owner = Application.Current.MainWindow, BuildOnOpen = true};
  // This window is hidden while the editor is modal; the finally block brings it back even when
  // the dialog throws.
  this.Hide();
  try{
     // The document's coverage model changes only when the editor closes with a true result.
     if(editor.ShowDialog() == true){
        // add Coverage Model Objective
        this.Document.ChangeCoverageModel(editor.Model, null);
        }
     }
  finally{this.Show();}
  }

void CreateDemandModel(){
  try{
  // When the EarlierScreens flag is off, the coverage model path replaces the demand model path.
  if(!CoverageDemandModel.EarlierScreens){
     CreateCoverageModel();
     return;
     }
  DemandModelObj dmdObj = new(){
     Name = SpannerLanguage.New + " " + SpannerLanguage.Demand + " " + SpannerLanguage.Model,
     DemandMeasureCode = DemandMeasure.Code,
     DistributionMeasureCode = DistributionMeasure.Code,
     RateOfSaleMeasureCode = RateOfSaleMeasure.Code,
     DurationIndex = this.selectedDurationIndex,
     YearIndex = this.selectedYearIndex,
     DemandSegments = [],
     };
  foreach(var groupNode in GroupNodes){
     // Only nodes with at least two fitted coefficients become segments, using AB[0] as A and
     // AB[1] as B.
     if( groupNode.AB.Count > 1){
        DemandSegmentObj demandSegment = new(){
           GroupDefinition = groupNode.GroupDefinition,
           A = groupNode.AB[0], B = groupNode.AB[1]
           };
        dmdObj.DemandSegments.Add(demandSegment);
        }
     }
  // Adds one substitution pair for every ordered pair of distinct segments, so 3 segments give 6
  // pairs.
  foreach(DemandSegmentObj ds1 in dmdObj.DemandSegments){
     foreach(DemandSegmentObj ds2 in dmdObj.DemandSegments){
        if(ds1 != ds2){
           dmdObj.SegmentCrossTab.Add(new SubGroupTransferObj.SubstitutionPairObj(ds1.GroupDefinition.GroupName , ds2.GroupDefinition.GroupName));
           }
        }
     }
  DemandModelEditorX editor = new(dmdObj , this.Document);
  // Values are calculated before the substitution index is set and before the editor is shown.
  editor.CalculateAll();
  editor.SelectedSubstitutionIndex = this.selectedSubstituteIndex;
  editor.calledBy = "Manage Substitute Data";
  editor.Owner = Application.Current.MainWindow;
  this.Hide();
  editor.ShowDialog();
  this.Show();
  }catch(Exception ex){MainWindow.SharedApp.ProcessError(ex);this.Show();}
  }

GroupRule ParseRuleCandidate(RuleCandidateRecord candidate) {
  // For combined rules (ClassificationIndex == -1), parse the description
  if(candidate.ClassificationIndex == -1 && candidate.Classification.Contains(" AND ")) {
     // Description is like "Elem2 AND Elem1"
     GroupRule intersect = new(){TestType = GroupTestType.Rules , Operator = GroupLogicOp.All};
     // For a combined rule, the i-th field name pairs with the i-th bracketed value list. "Brand
     // AND Size" with "(A | B) AND (L)" loses its outer brackets to "A | B) AND (L", splits into
     // "A | B" and "L", and yields the rules Brand{A,B} and Size{L}.
     string[] descParts = candidate.Classification.Split(new[] { " AND " } , StringSplitOptions.None);
     string valueStr = candidate.Value;

     // Remove outer parentheses from value and split
     if(valueStr.StartsWith("(") && valueStr.EndsWith(")")) {
        valueStr = valueStr.Substring(1 , valueStr.Length - 2);
        }
     string[] valueParts = valueStr.Split(new[] { ") AND (" } , StringSplitOptions.None);

     // Parse each component
     for(int i = 0 ; i < descParts.Length ; i++) {
        string fieldName = descParts[i].Trim();
        // The value must hold at least as many ") AND (" parts as the description has " AND "
        // parts, or this index is out of range.
        string itemsStr = valueParts[i].Trim();
        // Split by " | " to get individual items
        string[] items = itemsStr.Split(new[] { " | " } , StringSplitOptions.RemoveEmptyEntries);
        // Component rules get classification index -1, and the All operator above makes the
        // combined rule their intersection.
        intersect.Rules.Add(new GroupRule(fieldName , items , -1));
        }

     return intersect;
     }
  else {
     // Single rule
     string[] items = candidate.Value.Split(new[] { " | " } , StringSplitOptions.RemoveEmptyEntries);
     return new GroupRule(candidate.Classification , items , candidate.ClassificationIndex);
     }
  }

void MakeProductXRecords(List<ProductObj> products){
  // Both structures are rebuilt from scratch, so positions always match the order of the products
  // list passed in.
  productXRecords.Clear();
  productIndices.Clear();
  SubstituteGrouping.PairMatrix pm = SubstituteGrouping.MakePairMatrix(products, this.selectedSubstituteIndex);
  for(int i = 0 ; i < products.Count ; i++){
     productIndices.Add(products[i],i);
     // Each row starts as n nulls, so cells with no pair data stay null.
     productXRecords.Add(Enumerable.Repeat<ProductXRecord>(null, products.Count).ToList());
     }
  for(int i = 0 ; i < products.Count ; i++){
     for(int j = 0 ; j < products.Count ; j++){
        SubstituteGrouping.PairCell pc = pm.Cells[i][j];
        if(pc != null){
           // Cells sit on a 16-pixel row and 20-pixel column grid. The colour is white when the
           // pair total is zero or less, which also avoids dividing by zero; otherwise
           // WhiteYellowRed gets Mutual/Total, such as 2/8 = 0.25.
           productXRecords[i][j] = new ProductXRecord(products[i], products[j], pc.Total, pc.Mutual, i, j, i * 16.0, j * 20.0, pc.Percent, pc.Total <= 0 ? "White" : WhiteYellowRed(pc.Mutual/pc.Total));
           // above color is full of magic numbers, use in Excel format
           }
        }
     }
  }

void GroupProducts(){
  try{this.GroupOutlines.Clear();
  this.TreeLines.Clear();
  this.TreeBoxes.Clear();
  this.TreeNotes.Clear();
  this.ProductGrouping.Clear();
  this.ProductXRecords.Clear();
  this.GroupedProductsLeft.Clear();
  this.GroupedProductsTop.Clear();
  this.groupNames.Clear();
  this.TextBlock_GroupingMessage.Dispatcher.Invoke(() => {this.TextBlock_GroupingMessage.Text = $"{SpannerLanguage.Start} {SpannerLanguage.Group} {SpannerLanguage.Processing}";},DispatcherPriority.Background);
  var groupables = SubstituteGrouping.GroupableProducts(this.Document.Products, this.selectedSubstituteIndex, excludeFromGrouping);
  this.TextBlock_GroupingMessage.Dispatcher.Invoke(() => {this.TextBlock_GroupingMessage.Text = $"{SpannerLanguage.Processing} {SpannerLanguage.Group} {SpannerLanguage.Matrix}";},DispatcherPriority.Background);
  // Grouping needs at least two groupable products; otherwise the cleared collections leave both
  // canvases at zero size.
  if(groupables.Count >1){
     MakeProductXRecords(groupables);
     var groups = SubstituteGrouping.GroupFromBottom(groupables , this.selectedSubstituteIndex, this.minGroupThreshold,(message) => {this.TextBlock_GroupingMessage.Dispatcher.Invoke(() => {this.TextBlock_GroupingMessage.Text = message;},DispatcherPriority.Background);});
     for(int i = 0 ; i < groups.Products.Count ; i++){
        this.ProductGrouping.Add(new ProductGroupingRecord(groups.Products[i],groups.Indices[i]));
        }
     var pgps = this.ProductGrouping.Select(rcd => rcd.product).ToList();
     // gpindx maps each original matrix position to its grouped position, or -1 if absent.
     // Original order P,Q,R grouped as R,P,Q gives [1,2,0], so the P-versus-R cell at (0,2) moves
     // to (1,0).
     var gpindx = groupables.Select(pr => pgps.IndexOf(pr)).ToList();
     List<ProductXRecord> newrcds = [];
     for(int i = 0;i<productXRecords.Count;i++){
        int row = i < gpindx.Count ? gpindx[i] : -1;
        for(int j = 0;j<productXRecords[i].Count;j++){
           var rcd = productXRecords[i][j];
           if(rcd != null){
              int col = j < gpindx.Count ? gpindx[j] : -1;
              if(row > -1 && col > -1){
                 // Each cell is copied with its new row, column and pixel position, using the same
                 // 16 by 20 grid.
                 newrcds.Add(rcd with {row = row, col = col, top = row * 16.0, left = col * 20.0});
                 }
              }
           }
        }
     //uses a magic number 16, see Note 141b&j
     //uses a magic number 20, see Note 141b&j
     productXRecords = Enumerable.Range(0, ProductGrouping.Count).Select(i1 => Enumerable.Range(0, ProductGrouping.Count).Select(i2 => (ProductXRecord)null!).ToList()).ToList();
     // The matrix is rebuilt at the grouped size before the moved cells are placed, so dropped
     // products leave no stale rows.
     newrcds.ForEach(x =>{productXRecords[x.row][x.col] = x;});
     // Product indices are synced only after the matrix reflects the grouped order.
     SyncProductIndices();
     // Group names must be filled before MakeGroupDrawings, which reads groupNames by level and
     // group index.
     this.groupNames.AddRange(groups.GroupNames);
     MakeGroupDrawings();
     }
  this.GroupCanvasHeight = ProductGrouping.Count * 16;
  this.GroupCanvasWidth = ProductGrouping.Count * 20;
  //uses a magic number 16, see Note 141b&j
  //uses a magic number 20, see Note 141b&j
  ScrollViewer_GroupedSubstitutes_ScrollChanged(ScrollViewer_GroupedSubstitutes,null);
  // target a redraw
  }catch(Exception ex){MainWindow.SharedApp.ProcessError(ex);}
  // The status message is cleared outside the try, so it is also reset after an error.
  TextBlock_GroupingMessage.Text = string.Empty;
  }//GroupProducts ends here

void MakeGroupDrawings(){
  this.GroupOutlines.Clear();
  this.TreeLines.Clear();
  this.TreeBoxes.Clear();
  // Each record's indices hold one group index per level, so width allows 200 pixels per level
  // plus 170.
  TreeCanvasWidth = ProductGrouping.Count > 0 ? ProductGrouping[0].indices.Count * 200 + 170 : 0;
  TreeCanvasHeight = ProductGrouping.Count *20;
  if(ProductGrouping.Count > 0){
     // Each row becomes [row position, level-0 group, level-1 group, ...], so lst[i+1] is the
     // row's group at level i.
     var fromPerms = Enumerable.Range(0, ProductGrouping.Count).Select(a => new List<int>{a}).ToList();
     fromPerms.ForEach(lst=> {
        lst.AddRange(ProductGrouping[lst[0]].indices);
        });
     int lvls = ProductGrouping[0].indices.Count;
     for(int i = 0;i < lvls ; i++){
        //(key,from,to,count,beneath)
        var paint = fromPerms.GroupBy(lst => lst[i+1]).Select(g => new {index = g.Key, indices = g.Select(lst => lst[0]).ToList(),
           beneath = g.Select(lst => new {top = lst[0], bottom = lst[i]}).GroupBy(fn => fn.bottom).Select(g2 => (g2.Key, g2.Select(fn=> fn.top).ToList())).ToList()})
           .Select(fn => new {fn.index, from = fn.indices.Min(), to = fn.indices.Max(), count = fn.indices.Count(), fn.beneath}).ToList();
        // we have only a vertical dimension as tree in columns
        paint.ForEach(fn => {
           // The outline covers rows from..to on the 20 by 16 matrix grid; rows 2 to 4 give x 40,
           // y 32, width 60 and height 48. The last value grows 0.5 per level.
           this.GroupOutlines.Add(new GroupOutlineRecord( // magic number
              fn.from * 20, fn.from * 16, // magic number
              (fn.to - fn.from + 1) * 20, (fn.to - fn.from + 1) * 16,
              i * 0.5 + 0.5
              ));
           });
        paint.ForEach(fn => { // magic number Tree height
           // The box sits in the level's 200-pixel column and is centred on its rows with a
           // 20-pixel tree row height: from 2 with count 3 gives y 2*20+30-10 = 60.
           TreeBoxes.Add(new TreeBoxRecord(new StringStringObj(groupNames[i][fn.index], string.Empty), i, fn.index,
              50 + i * 200 , fn.from * 20 + fn.count * 10 - 10
              ));
           });
        paint.ForEach(fn => {
           // A stub leads into the box from the left, and every level but the last also gets a
           // stub out to the right.
           TreeLines.Add(new TreeLineRecord(25 + i * 200, fn.from * 20 + fn.count * 10, 50 + i * 200, fn.from * 20 + fn.count * 10));
           if(i < lvls - 1){
              TreeLines.Add(new TreeLineRecord(200 + i * 200, fn.from * 20 + fn.count * 10, 225 + i * 200, fn.from * 20 + fn.count * 10));
              }
           if(i == 0){
              // At level 0 a vertical bar spans the group's rows, with a tick from each product
              // row at x 0 to x 25.
              TreeLines.Add(new TreeLineRecord(25, fn.from * 20 + 10, 25, fn.to * 20 + 10));
              for(int j = fn.from ; j <= fn.to ; j++){
                 TreeLines.Add(new TreeLineRecord(0, j * 20 + 10, 25, j * 20 + 10));
                 }
              }
           else if(fn.beneath.Count > 1){
              // At higher levels, with more than one sub-group, a bar joins the sub-group centres:
              // sub-groups over rows 0–1 and 2–4 give y 20 and 70.
              var tops = fn.beneath.Select(f2 => 10.0 + 10 * (f2.Item2.Min() + f2.Item2.Max())).ToList();
              TreeLines.Add(new TreeLineRecord(i * 200 + 25, tops.Min(), i * 200 + 25, tops.Max()));
              }
           });
        } // done doing tree lines
     }//if populated, done painting the group shapes and tree shapes
  // Tree notes are rebuilt after the tree shapes, whether or not any groups exist.
  MakeTreeNotes();
  } //MakeGroupDrawings

void ExportToExcel() {
  try {
     var dlg = new Microsoft.Win32.SaveFileDialog() {
        AddExtension = true
        , DefaultExt = ".xlsx"
        , Title = SpannerLanguage.Export + " " + SpannerLanguage.Table + " " + SpannerLanguage.to + " Excel"
        , Filter = "xlsx " + SpannerLanguage.Files + " (*.xlsx)| *.xlsx"
        };
     // The file is written only when the dialog is confirmed.
     if(dlg.ShowDialog() == true) {
        this.ExportToExcel(dlg.FileName);
        }
     } catch(Exception ex) {MainWindow.SharedApp.ProcessError(ex);}
  }//ExportToExcel()

void ApplyConditionalFormatting(DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart){
  try {
     // Determine the data range (starting past last row to row indices + 1)
     int numRows = ProductGrouping.Count;
     // Column A and row 1 hold labels, so the data starts at B2 and ends at column number n+1 and
     // row n+1 for n products.
     string lastColLetter = ExcelFunctions.ColName((productXRecords.Count > 0 ? productXRecords[0].Count : 0) + 1);
     string dataRange = $"B2:{lastColLetter}{numRows + 1}";
     // Create conditional formatting with color scale (0%, 16.6%, 33.3%)
     var condFormatting = new DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatting {
        SequenceOfReferences = new DocumentFormat.OpenXml.ListValue<DocumentFormat.OpenXml.StringValue> {
           InnerText = dataRange }
        };
     // The colour scale runs white at 0, yellow at 1/6 and red at 1/3; ratios above 1/3 stay red.
     var condFormattingRule = new DocumentFormat.OpenXml.Spreadsheet.ConditionalFormattingRule {
        Type = DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatValues.ColorScale,
        Priority = 1
        };
     var colorScale = new DocumentFormat.OpenXml.Spreadsheet.ColorScale();
     // Three color scale thresholds
     var cfvo1 = new DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatValueObject {
        Type = DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatValueObjectValues.Number,
        Val = "0"
        };
     var cfvo2 = new DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatValueObject {
        Type = DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatValueObjectValues.Number,
        Val = "0.166666666"
        };
     var cfvo3 = new DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatValueObject {
        Type = DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatValueObjectValues.Number,
        Val = "0.333333333333"
        };
     // Colors: white, yellow, red
     var color1 = new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = "FFFFFFFF" };
     var color2 = new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = "FFFFFF00" };
     var color3 = new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = "FFFF0000" };
     // All threshold objects are appended before any colours, the order the spreadsheet schema
     // requires inside a colour scale.
     colorScale.Append(cfvo1, cfvo2, cfvo3);
     colorScale.Append(color1, color2, color3);
     condFormattingRule.Append(colorScale);
     condFormatting.Append(condFormattingRule);
     // Insert after SheetData element which is last
     var sheetData = worksheetPart.Worksheet.Elements<DocumentFormat.OpenXml.Spreadsheet.SheetData>().First();
     worksheetPart.Worksheet.InsertAfter(condFormatting, sheetData);
  }catch{return;}
  }//ApplyConditionalFormatting

}//class ManageSubstituteData
}//namespace Spanner2
