/*
 * Places a prepared page image on the printable area of a sheet and hands the images to WPF
 * printing as a DocumentPaginator. GetPage converts each page's point size to 96-per-inch units
 * (612 by 792 points becomes 816 by 1056), asks PrintPlacement.Calculate for a scale, a centred
 * frame and a possible quarter turn, then loads the image and has DrawPage paint it. The paper
 * size and imageable rectangle are state shared by every page, and they change only together
 * through PageSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
namespace Lorvidex {
 internal sealed class PrintPlacement{public Rect Frame;public double Scale;public bool Rotated;public bool Clipped;
  /// <summary>
  /// Throws ArgumentException for non-finite or non-positive sizes, a sizing other than fit,
  /// actual, shrink or custom, or a percent outside 1 to 1000, and percent matters only for custom.
  /// Example: an 816 by 1056 page on a 1000 by 700 area gives portrait 0.663 and landscape 0.858,
  /// so with autoRotate it turns, scales by 0.858 to about 906 by 700 and sits 47 units in from the
  /// left.
  /// </summary>
  public static PrintPlacement Calculate(double width,double height,Rect area,string sizing,double percent,bool autoRotate){
   if(!Finite(width)||!Finite(height)||width<=0||height<=0||!Finite(area.X)||!Finite(area.Y)||!Finite(area.Width)||!Finite(area.Height)||area.Width<=0||area.Height<=0)throw new ArgumentException("Invalid page or paper dimensions");
   if(sizing!="fit"&&sizing!="actual"&&sizing!="shrink"&&sizing!="custom")throw new ArgumentException("Invalid sizing");
   if(!Finite(percent)||percent<1||percent>1000)throw new ArgumentException("Invalid scale");
   double portrait=Math.Min(area.Width/width,area.Height/height);
   double landscape=Math.Min(area.Width/height,area.Height/width);
   // The tiny margin keeps the page upright when both orientations fit equally, as a square page
   // does.
   bool rotated=autoRotate&&landscape>portrait+.000000001;
   if(rotated){double t=width;width=height;height=t;}
   double fit=rotated?landscape:portrait;
   // actual keeps 1:1, custom uses percent/100, shrink never enlarges a page that already fits,
   // and fit may enlarge or reduce.
   double scale=sizing=="actual"?1:sizing=="custom"?percent/100:sizing=="shrink"?Math.Min(1,fit):fit;
   double drawWidth=width*scale,drawHeight=height*scale;
   return new PrintPlacement{Scale=scale,Rotated=rotated,Frame=new Rect(area.X+(area.Width-drawWidth)/2,area.Y+(area.Height-drawHeight)/2,drawWidth,drawHeight),Clipped=drawWidth>area.Width+.01||drawHeight>area.Height+.01};
  }
  static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
 }
 internal sealed class PrintPagePaginator:DocumentPaginator{
  readonly IList<PreparedPrintPage> pages;Rect imageable;readonly string sizing;readonly double percent;readonly bool rotate;Size paper;
  public PrintPagePaginator(IList<PreparedPrintPage> pages,Size paper,Rect imageable,string sizing,double percent,bool rotate){ValidatePaper(paper,imageable);this.pages=pages;this.paper=paper;this.imageable=imageable;this.sizing=sizing;this.percent=percent;this.rotate=rotate;}
  /// <summary>
  /// Besides the sheet checks, the imageable rectangle must lie inside the sheet within 0.01, and a
  /// throwaway Calculate makes a non-finite or empty area throw here rather than on the first page.
  /// </summary>
  internal static void ValidatePaper(Size paper,Rect area){if(double.IsNaN(paper.Width)||double.IsInfinity(paper.Width)||double.IsNaN(paper.Height)||double.IsInfinity(paper.Height)||paper.Width<=0||paper.Height<=0||area.X<0||area.Y<0||area.Right>paper.Width+.01||area.Bottom>paper.Height+.01)throw new ArgumentException("The printer returned invalid paper dimensions.");PrintPlacement.Calculate(100,100,area,"fit",100,false);}
  public override bool IsPageCountValid { get { return true; } }
  public override int PageCount { get { return pages.Count; } }
  /// <summary>
  /// Keeps the old margins: the new imageable size is the new paper size minus the old total
  /// margins, floored at zero, with the same top-left corner. Validation runs before assignment, so
  /// a rejected size, including one that leaves a zero area, changes neither value.
  /// </summary>
  public override Size PageSize { get { return paper; } set { Rect next=new Rect(imageable.X,imageable.Y,Math.Max(0,value.Width-(paper.Width-imageable.Width)),Math.Max(0,value.Height-(paper.Height-imageable.Height)));ValidatePaper(value,next);paper=value;imageable=next;} }
  public override IDocumentPaginatorSource Source { get { return null; } }
  public override DocumentPage GetPage(int index){
   if(index<0||index>=pages.Count)return DocumentPage.Missing;
   PreparedPrintPage page=pages[index];
   double width=page.WidthPoints*96/72,height=page.HeightPoints*96/72;
   var placement=PrintPlacement.Calculate(width,height,imageable,sizing,percent,rotate);
   var bitmap=new BitmapImage();
   // OnLoad decodes the whole image before the stream closes at the end of the using block, and
   // Freeze lets the bitmap be used from other threads.
   using(var stream=File.OpenRead(page.Path)){bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();}
   return new DocumentPage(DrawPage(bitmap,width,height,paper,imageable,placement),paper,new Rect(paper),imageable);
  }
  /// <summary>
  /// Paints the sheet white, clips to the imageable area, then maps image coordinates into Frame.
  /// When rotated, the matrix turns the image a quarter turn clockwise: image (0,0) lands at the
  /// frame's top-right, frame.X plus height times scale, because the frame is height*scale wide,
  /// and image (0,height) lands at the frame's top-left. The two Pops undo the transform and the
  /// clip.
  /// </summary>
  internal static DrawingVisual DrawPage(BitmapSource bitmap,double width,double height,Size paper,Rect imageable,PrintPlacement placement){var visual=new DrawingVisual();using(var draw=visual.RenderOpen()){draw.DrawRectangle(Brushes.White,null,new Rect(paper));draw.PushClip(new RectangleGeometry(imageable));var frame=placement.Frame;double scale=placement.Scale;draw.PushTransform(new MatrixTransform(placement.Rotated?new Matrix(0,scale,-scale,0,frame.X+height*scale,frame.Y):new Matrix(scale,0,0,scale,frame.X,frame.Y)));draw.DrawImage(bitmap,new Rect(0,0,width,height));draw.Pop();draw.Pop();}return visual;}
 }
}
