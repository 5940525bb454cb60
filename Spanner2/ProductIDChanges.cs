/*
 * Shows proposed product ID changes in a window, each held as a row of four strings: a Y/N flag,
 * the product name, the current ID and the new ID. The user ticks or unticks rows through
 * checkboxes or by clicking a row, and confirming turns the ticked rows into ID-change actions on
 * the selected document. A plain List<string> raises no change notifications, so each handler
 * writes the flag and then refreshes the checkbox binding itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
namespace Spanner2{
public class SalesDisplayColumHeadersHeight: IValueConverter{
public object Convert(object value,System.Type targetType,object parameter,System.Globalization.CultureInfo culture){
// Each count unit is 20 pixels, so 3 gives 60.0, and anything not an int gives 0.
if(value is int){return 20d*((int)value);}
return 0d;}
public object ConvertBack(object value,System.Type targetType,object parameter,System.Globalization.CultureInfo culture){
throw new System.NotSupportedException();}}
public partial class ProductIDChanges: Window{
public List<List<string>> IDChanges{get;set;}
public ProductIDChanges(IEnumerable<System.Tuple<ProductObj,string>> potentialChanges){
this.InitializeComponent();
IDChanges=new List<List<string>>();
foreach(var x in potentialChanges){
// Every row starts ticked.
IDChanges.Add(new List<string>{"Y",x.Item1.Name,x.Item1.ID,x.Item2});}
// Fewer than 20 rows size the window to fit, for example 5 rows give 80+5*21=185, while 20 or more
// keep the window's existing height.
if(potentialChanges.Count()<20){this.Height=80+(potentialChanges.Count()*21);}
this.DataContext=this;}
private void RedCross_Click(object sender,RoutedEventArgs e){
try{
this.Close();
}catch(System.Exception f){MainWindow.SharedApp.ProcessError(f);}}
private void GreenTick_Click(object sender,RoutedEventArgs e){
try{
var doThese=IDChanges.Where(fn=>fn[0]=="Y").ToList();
if(doThese.Count>0&&MainWindow.SharedApp.SelectedDocument!=null){
// The join matches the document's products on their current ID against each row's index 2, so a
// row with no matching product is dropped.
var changes=MainWindow.SharedApp.SelectedDocument.Products.Join(doThese,pr=>pr.ID,
ac=>ac[2],(pr,ac)=>new System.Tuple<ProductObj,string,string>(pr,pr.ID,ac[3])).ToList();
if(changes.Count>0){
var dos=new List<DoingObj>();
foreach(var x in changes){
dos.Add(new DoingObj(MainWindow.SharedApp.SelectedDocument){doingAction="ID Change",targetObject=x.Item1,referenceObject1=x.Item2,referenceObject2=x.Item3});}
// A single change is added on its own, while several are wrapped in one "ID Changes" action whose
// reference holds the whole list.
if(dos.Count==1){MainWindow.SharedApp.SelectedDocument.AddAndDo(dos[0]);}
else if(dos.Count>1){MainWindow.SharedApp.SelectedDocument.AddAndDo(new DoingObj(MainWindow.SharedApp.SelectedDocument){doingAction="ID Changes",
targetObject=MainWindow.SharedApp.SelectedDocument,referenceObject1=dos});}}}
// The window closes even when nothing was ticked or matched.
this.Close();
}catch(System.Exception f){MainWindow.SharedApp.ProcessError(f);}}
private void CheckBox_Checked(object sender,RoutedEventArgs e){
try{
CheckBox cb=sender as CheckBox;
if(cb!=null){
var li=cb.DataContext as List<string>;
if(li!=null){
li[0]="Y";
// The flag was changed behind the binding, so the target is re-read to keep the checkbox in step.
var be=cb.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty);
if(be!=null){
be.UpdateTarget();}}}
}catch(System.Exception f){MainWindow.SharedApp.ProcessError(f);}}
private void CheckBox_Unchecked(object sender,RoutedEventArgs e){
try{
System.Windows.Controls.CheckBox cb=sender as System.Windows.Controls.CheckBox;
if(cb!=null){
var li=cb.DataContext as List<string>;
if(li!=null){
li[0]="N";
var be=cb.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty);
if(be!=null){
be.UpdateTarget();}}}
}catch(System.Exception f){MainWindow.SharedApp.ProcessError(f);}}
private void Grid_MouseDown(object sender,MouseButtonEventArgs e){
try{
Grid gd=sender as Grid;
if(gd!=null){
var li=gd.DataContext as List<string>;
if(li!=null){
// A click on the row flips the flag, and the row's first checkbox is then refreshed.
li[0]=(li[0]=="Y"?"N":"Y");
var ms=gd.Children.OfType<CheckBox>().FirstOrDefault();
if(ms!=null){
var be=ms.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty);
if(be!=null){
be.UpdateTarget();}}}}
}catch(System.Exception f){MainWindow.SharedApp.ProcessError(f);}}}}
