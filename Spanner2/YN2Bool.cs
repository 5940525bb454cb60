/*
 * Converts between "Y" strings and true. Null, empty and every other value read as false, and
 * false or any non-bool value writes back "N".
 */
using System.Windows.Data;
namespace Spanner2{
public class YN2Bool: IValueConverter{
public object Convert(object value,System.Type targetType,object parameter,System.Globalization.CultureInfo culture){
if(value!=null&&value is string&&!string.IsNullOrEmpty((string)value)){
return ((string)value)=="Y";}
return false;}
public object ConvertBack(object value,System.Type targetType,object parameter,System.Globalization.CultureInfo culture){
if(value!=null&&value is bool){
return (!(bool)value?"N":"Y");}
return "N";}}}
