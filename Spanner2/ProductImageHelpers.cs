using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WpfColor=System.Windows.Media.Color;
using WpfPoint=System.Windows.Point;
namespace Spanner2{

/// <summary>
/// Pack/face image helpers for the product editor's image stack and for search/set/save products.
/// Image-key convention: PackPrefix + FaceNumber, where PackPrefix is Unit/Tray/Case/Other and
/// FaceNumber is 1 Front, 2 Right, 3 Top, 4 Bottom, 5 Left, 6 Back (Unit2 = Unit Right, etc.)
/// The non-Unit packs use the Tray/Case/Other width/height/depth dimensions.
/// </summary>
public static class ProductImageFunctions{

   public static readonly string[] Packs=new string[]{"Unit","Tray","Case","Other"};
   public static readonly string[] Faces=new string[]{"Front","Right","Top","Bottom","Left","Back"};

   ///<summary>The image key for a pack/face, eg ("Unit","Right") -> "Unit2". Null if not recognised.</summary>
   public static string ImageKey(string pack,string face){
      // Pack and face are matched ignoring case and surrounding spaces, but the returned key
      // always uses the casing from Packs.
      var packKey=Packs.FirstOrDefault(s=>string.Equals(s,pack?.Trim(),StringComparison.OrdinalIgnoreCase));
      var faceIndex=Array.FindIndex(Faces,s=>string.Equals(s,face?.Trim(),StringComparison.OrdinalIgnoreCase));
      return((packKey!=null&&faceIndex>=0)?packKey+(faceIndex+1).ToString():null);}

   ///<summary>The pack/face for an image key, eg "Unit2" -> ("Unit","Right"). Null if not an image key.</summary>
   public static(string Pack,string Face)? FromImageKey(string imageKey){
      if(string.IsNullOrEmpty(imageKey)||imageKey.Length<2){return null;}
      // The face is the last character only, so faces must stay at 9 or fewer for keys to parse.
      if(!int.TryParse(imageKey.Substring(imageKey.Length-1),out var faceNum)||faceNum<1||faceNum>Faces.Length){return null;}
      var packKey=imageKey.Substring(0,imageKey.Length-1);
      // This match is case-sensitive, unlike ImageKey, so "unit2" gives null.
      if(!Packs.Contains(packKey)){return null;}
      return(packKey,Faces[faceNum-1]);}

   public static string PackName(string pack){
      switch(pack){
         case "Tray":return SpannerLanguage.Tray;
         case "Case":return SpannerLanguage.Case;
         case "Other":return SpannerLanguage.Other;
         // Any unrecognised pack, null included, falls back to Unit.
         default:return SpannerLanguage.Unit;}}
   public static string FaceName(string face){
      switch(face){
         case "Right":return SpannerLanguage.Right;
         case "Top":return SpannerLanguage.Top;
         case "Bottom":return SpannerLanguage.Bottom;
         case "Left":return SpannerLanguage.Left;
         case "Back":return SpannerLanguage.Back;
         default:return SpannerLanguage.Front;}}

   ///<summary>The packs where dimensions are specified (Unit always).</summary>
   public static List<string> PacksWithDimensions(ProductObj product){
      // Unit is always listed; other packs need all three dimensions above zero.
      return Packs.Where(p=>p=="Unit"||PackSize(product,p) is {Item1:>0,Item2:>0,Item3:>0}).ToList();}

   ///<summary>A pack's width/height/depth in product units ({Unit} uses Width/Height/Depth). Null if there is no product.</summary>
   public static(long Width,long Height,long Depth)? PackSize(ProductObj product,string pack){
      if(product==null){return null;}
      switch(pack){
         case "Tray":return(product.TrayWidth,product.TrayHeight,product.TrayDepth);
         case "Case":return(product.CaseWidth,product.CaseHeight,product.CaseDepth);
         case "Other":return(product.OtherWidth,product.OtherHeight,product.OtherDepth);
         default:return(product.Width,product.Height,product.Depth);}}

   ///<summary>The width/height ratio of a pack's face on the page (left/right faces are side-on), or null if unknown.</summary>
   public static double? FaceAspect(ProductObj product,string pack,string face){
      var size=PackSize(product,pack);
      if(size==null){return null;}
      // Left/right faces show depth by height, top/bottom show width by depth, and the rest show
      // width by height; for example width 60, height 200, depth 40 gives a Right aspect of 40/200
      // = 0.2.
      var(w,h)=((face=="Left"||face=="Right")?(s:size.Value.Item3,t:size.Value.Item2):
                (face=="Top"||face=="Bottom")?(s:size.Value.Item1,t:size.Value.Item3):
                (s:size.Value.Item1,t:size.Value.Item2));
      return(w>0&&h>0?(double?)((double)w/(double)h):null);}

   ///<summary>Clears the background sampled at a fetched image's edges and trims it, scaling it down if it is too large.</summary>
   public static BitmapSource CleanTrimResize(BitmapSource bitmapSource,int tolerance,int largeImagePixels){
      // Images under 3 pixels on either side cannot give three distinct sample columns or rows, so
      // they are returned untouched.
      if(bitmapSource==null||bitmapSource.PixelWidth<3||bitmapSource.PixelHeight<3){return bitmapSource;}
      if(bitmapSource.Format!=PixelFormats.Bgra32){bitmapSource=new FormatConvertedBitmap(bitmapSource,PixelFormats.Bgra32,null,0);}
      // With 32-bit pixels this always works out to width×4 bytes, so a pixel's bytes start at
      // stride*row + column*4.
      var stride=((bitmapSource.PixelWidth*32+31)/32)*4;
      var pixels=new byte[bitmapSource.PixelHeight*stride];
      bitmapSource.CopyPixels(pixels,stride,0);
      var columns=new List<int>{0,bitmapSource.PixelWidth/2,bitmapSource.PixelWidth-1};
      var rows=new List<int>{0,bitmapSource.PixelHeight/2,bitmapSource.PixelHeight-1};
      // Eight edge points are sampled: corners and edge midpoints. Each clears inwards from its
      // own edge, and corners clear along both axes.
      for(var ci=0;ci<3;ci++){
         for(var ri=0;ri<3;ri++){
            if(!(ci==1&&ri==1)){//ignore the middle of the image, just edges and corners
               var c=columns[ci];
               var r=rows[ri];
               // Alpha is left out of the sampled colour, so only blue, green and red are
               // compared.
               var sampled=new WpfColor{B=pixels[stride*r+c*4],G=pixels[stride*r+c*4+1],R=pixels[stride*r+c*4+2]};
               if(ci==0){ImageManipulation.ClearRight(pixels,stride,c,r,sampled,tolerance);}
               else if(ci==2){ImageManipulation.ClearLeft(pixels,stride,c,r,sampled,tolerance);}
               if(ri==0){ImageManipulation.ClearDown(pixels,stride,c,r,sampled,tolerance);}
               else if(ri==2){ImageManipulation.ClearUp(pixels,stride,c,r,sampled,tolerance);}}}}
      // The cleared pixels are rebuilt into a bitmap before trimming, because trimming works on a
      // bitmap.
      bitmapSource=BitmapSource.Create(bitmapSource.PixelWidth,bitmapSource.PixelHeight,bitmapSource.DpiX,bitmapSource.DpiY,PixelFormats.Bgra32,null,pixels,stride);
      bitmapSource=ImageManipulation.TrimBitmapSource(bitmapSource);
      if(largeImagePixels>0&&((double)bitmapSource.PixelHeight*(double)bitmapSource.PixelWidth)>largeImagePixels){
         // The factor is the square root of the pixel ratio, so the area ends near the limit; a
         // 2000×1000 image with a limit of 500000 scales by 0.5 to 1000×500.
         bitmapSource=ImageManipulation.ScaleDown(bitmapSource,Math.Sqrt(largeImagePixels/((double)bitmapSource.PixelHeight*(double)bitmapSource.PixelWidth)));}
      return bitmapSource;}

   ///<summary>Saves an image for a product. Where any search method's folder applies, a check list is shown, otherwise a save dialog.</summary>
   public static bool? SaveToSearchLocations(ProductObj product,string imageKey,BitmapSource image,string originalFileName,Window owner){
      if(product==null||image==null||string.IsNullOrEmpty(imageKey)||imageKey.Length<2){return null;}
      var packKey=imageKey.Substring(0,imageKey.Length-1);
      // The key is split like FromImageKey but the pack name is not checked here.
      if(!int.TryParse(imageKey.Substring(imageKey.Length-1),out var faceNumber)){return null;}
      if(originalFileName==null){originalFileName=string.Empty;}
      //build the candidate paths from the image search methods, remembering which ones already exist
      var app=MainWindow.SharedApp;
      var paths=new List<string>();
      foreach(var method in app.ImageSearchMethods){
         // Methods whose folder is missing are skipped, so they are never offered as save
         // locations.
         var folder=System.IO.Path.TrimEndingDirectorySeparator(method.ParsedFolder.TrimEnd('*','?'));//a trailing * or ? (sub-folders searched too) is no part of the folder
         if(!System.IO.Directory.Exists(folder)){continue;}
         var flnm=product.ImageMatchCode(method);
         if(string.IsNullOrEmpty(flnm)){continue;}
         var preferred=method.PreferredSuffix(packKey,faceNumber);
         var suffixes=method.ImageSuffixes(packKey,faceNumber);
         var candidates=suffixes.Select(fn=>folder+@"\"+flnm+fn).ToList();
         //where a barcode method uses UPC, also accept the same UPC written with or without its leading zeros
         if(method.FileKey=="UPC"&&product.UPC==flnm){
            // An 8-digit UPC is also tried padded to 13 with five zeros, and a 13-digit one
            // starting with five zeros is also tried with them removed.
            if(product.UPC.Length==8||(product.UPC.Length==13&&product.UPC.StartsWith("00000"))){
               var altName=(product.UPC.Length==8?"00000"+product.UPC:product.UPC.Substring(5));
               candidates.AddRange(suffixes.Select(fn=>folder+@"\"+altName+fn));}}
         if(originalFileName.Length>0){
            if(candidates.Any(fn=>string.Equals(fn,originalFileName,StringComparison.OrdinalIgnoreCase))){
               // When the image was loaded from one of this method's files, only that file is
               // offered for the method.
               paths.Add(originalFileName);//saving back to the original file
               continue;}}
         var exists=candidates.Where(System.IO.File.Exists).ToList();
         // When no file exists yet, the method's preferred suffix gives one new path; otherwise
         // every existing match is offered.
         if(exists.Count==0){paths.Add(folder+@"\"+flnm+preferred);}
         else{paths.AddRange(exists);}}
      if(paths.Count==0){
         //nothing found, just ask where to save it
         var preferred=(app.ImageSearchMethods.Count>0?app.ImageSearchMethods.First().PreferredSuffix(packKey,faceNumber):".png");
         var flnm=(app.ImageSearchMethods.Count>0?product.ImageMatchCode(app.ImageSearchMethods.First()):
                  (!string.IsNullOrEmpty(product.UPC)?product.UPC:product.ID));
         if(string.IsNullOrEmpty(flnm)){return null;}
         // The suffix may or may not begin with a dot; this keeps the default extension and filter
         // from having a missing or doubled dot.
         var withDot=(!string.IsNullOrEmpty(preferred)&&preferred.StartsWith("."));
         var dialog=new SaveFileDialog{AddExtension=true,DefaultExt=(withDot?preferred.Substring(1):preferred),FileName=flnm,
            Title=app.LanguageSubstitution("Save")+" "+app.LanguageSubstitution("Image"),
            Filter=preferred+" "+app.LanguageSubstitution("Files")+" (*"+(withDot?string.Empty:".")+preferred+")| *"+(withDot?preferred:"."+preferred)};
         var result=(owner==null?dialog.ShowDialog():dialog.ShowDialog(owner));
         if(!result.GetValueOrDefault()){return null;}
         app.SaveImage(image,dialog.FileName);
         return true;}
      //show the paths, ticked if they already exist, and save to those ticked
      var items=new List<(bool Check,string What)>();
      foreach(var pth in paths){
         // With no original file, paths that already exist start ticked; otherwise only the
         // original file starts ticked.
         try{items.Add((originalFileName.Length==0?System.IO.File.Exists(pth):
                        string.Equals(originalFileName,pth,StringComparison.OrdinalIgnoreCase),pth));}
         catch{items.Add((false,pth));}}
      var checkDialog=new CheckListDialog(items){MessageText=app.LanguageSubstitution("Save")+" "+paths.Count.ToString()+
            " "+(paths.Count==1?app.LanguageSubstitution("File"):app.LanguageSubstitution("Files")),
         TitleText=app.LanguageSubstitution("Save")+" "+app.LanguageSubstitution("Product")+" "+app.LanguageSubstitution("Image"),Owner=owner};
      checkDialog.ShowDialog();
      var ok=checkDialog.DialogResult;
      if(ok.GetValueOrDefault()){
         foreach(var item in checkDialog.CheckList){
            // Ticked paths whose folder has since disappeared are skipped.
            if(item.Check&&System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(item.What))){
               app.SaveImage(image,item.What);}}}
      // Returns true only when the list was confirmed; cancelling gives false or null and saves
      // nothing.
      return checkDialog.DialogResult;}

   ///<summary>Sets a product's image for a pack/face and notifies everything that shows it.</summary>
   public static void SetProductImage(ProductObj product,string imageKey,BitmapSource image){
      if(product==null||image==null||string.IsNullOrEmpty(imageKey)){return;}
      product.Images[imageKey]=image;
      // Rotations kept for the old image are cleared, as they may not suit the new one.
      product.ClearImageRotations(imageKey);
      foreach(var pos in product.Positions){pos.ProductImageUpdated(imageKey);}
      product.CallPropertyChanged("Image"+imageKey);
      // Unit1, the unit front, is also the main image.
      if(imageKey=="Unit1"){product.CallPropertyChanged("MainImage");}
      // Grayscale is made at idle priority so it does not hold up showing the new image.
      System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(()=>{product.MakeGrayScale(imageKey);}),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
      //refresh any other product editors whose product shares these images, so they pick up the new image and grayscale
      foreach(var other in System.Windows.Application.Current.Windows.OfType<ProductEditor>()){
         var otherProduct=other.EditProduct;
         // Other products sharing this product's image collection already hold the new image, so
         // they only need telling.
         if(otherProduct!=null&&otherProduct!=product&&otherProduct.Images==product.Images){
            otherProduct.CallPropertyChanged("Image"+imageKey);
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(
               ()=>{otherProduct.MakeGrayScale(imageKey);}),System.Windows.Threading.DispatcherPriority.ApplicationIdle);}}}}




/// <summary>
/// A candidate image from an image search, tracking the page, any barcode match and whether it has been used.
/// </summary>
public class ImageCandidate: INotifyPropertyChanged{

   private string pageUrl;
   private string site;
   /// <summary>
   /// New candidates start as loading until their fetch finishes.
   /// </summary>
   private string status="Loading";
   private BitmapSource image;
   private string pageTitle;
   private bool barcodeMatch;
   private bool? shapeMatch;
   private string usedAs;

   public event PropertyChangedEventHandler PropertyChanged;

   private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName=""){
      PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(propertyName));}

   public string Url{get;init;}
   /// <summary>
   /// SiteText depends on PageUrl and Site, so it is notified with them.
   /// </summary>
   public string PageUrl{get{return pageUrl;}set{pageUrl=value;NotifyPropertyChanged();NotifyPropertyChanged("SiteText");}}
   ///<summary>The site the image came from, shown in place of the page's host where given.</summary>
   public string Site{get{return site;}set{site=value;NotifyPropertyChanged();NotifyPropertyChanged("SiteText");}}
   public string Note{get;init;}
   public string Status{get{return status;}set{status=value;NotifyPropertyChanged();NotifyPropertyChanged("IsLoading");}}
   public bool IsLoading{get{return (status=="Loading");}}
   public string Problem{get;set;}
   public BitmapSource Image{get{return image;}set{image=value;NotifyPropertyChanged();NotifyPropertyChanged("PixelSize");}}
   public string PixelSize{get{return(image!=null?$"{image.PixelWidth}×{image.PixelHeight}":string.Empty);}}
   public string PageTitle{get{return pageTitle;}set{pageTitle=value;NotifyPropertyChanged();}}
   public bool BarcodeMatch{get{return barcodeMatch;}set{barcodeMatch=value;NotifyPropertyChanged();}}
   ///<summary>The width/height ratio of the image's content. Null if unknown.</summary>
   public double? ContentAspect{get;set;}
   public bool? ShapeMatch{get{return shapeMatch;}set{shapeMatch=value;NotifyPropertyChanged();}}
   public string UsedAs{get{return usedAs;}set{usedAs=value;NotifyPropertyChanged();}}
   public string SiteText{
      get{
         if(string.IsNullOrWhiteSpace(Site)){
            // Without a site name the host of the page, or of the image when there is no page, is
            // shown; an unparsable address gives an empty string.
            return Uri.TryCreate(PageUrl??Url,UriKind.Absolute,out var uri)?uri.Host:string.Empty;}
         return Site;}}}}
