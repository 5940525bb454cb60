using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Microsoft.Win32;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using DataTable = System.Data.DataTable;
using DataTableExtensions = System.Data.DataTableExtensions;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using SkiaSharp.HarfBuzz;
using System.Windows.Media.Media3D;
using System.Windows.Ink;
using System.Drawing.Printing;
using Microsoft.Win32.SafeHandles;

namespace Spanner2;

public partial class ManageSubstituteData : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
{
	public partial record ProductXRecord(ProductObj product1, ProductObj product2, double total, double mutual, int row, int col, double top, double left, double percent, string colour);

	/// <summary>
	/// Endpoints of one connecting line in the group tree, as two x,y pairs in the tree's drawing
	/// coordinates.
	/// </summary>
	public record TreeLineRecord(double x1, double y1, double x2, double y2);

	/// <summary>
	/// One box in the group tree. Level gives its depth in the tree and groupIndex its position
	/// among the groups; x and y place it on the drawing.
	/// </summary>
	public record TreeBoxRecord(StringStringObj description, int level, int groupIndex, double x, double y);

	/// <summary>
	/// A note drawn on the tree at x,y. The tooltip holds text beyond the short label, and colour
	/// is kept as a string rather than a brush.
	/// </summary>
	public record TreeNoteRecord(string text, string toolTip, string colour, double x, double y);

	/// <summary>
	/// A proposed grouping rule: a classification value scored by how much it dominates the group
	/// and how much it bleeds into others. ClassificationIndex follows the same classification
	/// order as the group lists.
	/// </summary>
	public record RuleCandidateRecord(string Group, string Classification, int ClassificationIndex, string Value, double Dominance, double Bleed)
	{
		/// <summary>
		/// Set with an init accessor, so a candidate needing refinement is marked when it is
		/// created and stays marked, without changing the positional constructor.
		/// </summary>
		public bool RequiresRefinement { get; init; }
	}

	/// <summary>
	/// This is the data for a single group. All lists are in Classification order.
	/// </summary>
	/// <param name="GroupDefinition"> The definition of the group. </param>
	/// <param name="GroupRules"> Group Rules for the group. </param>
	/// <param name="Products"> All the products that are in the group. </param>
	/// <param name="AB"> Average Bleeds. </param>
	/// <param name="Xs"> Defines a particular value for each group member. All values are put into a rectangle, so 
	/// each member may be assigned 0.1 to 10 units. A single interval may range from 0 to 100. AB * Xs gives Ys. </param>
	/// <param name="Ys"> AB(n) * Xs(n), where n goes from 0 to total group members - 1. Provides a normalizsed value for each
	/// member of the group. </param>
	/// <param name="FitYs"> Project the curve defined by Ys up to meet the line 'default value * current group exclusivity index'. This 
	/// forms a new interval that can be divided up between the group's classifications to define a table of likelihood. </param>
	public partial record GroupNode(GroupDefinition GroupDefinition, ObservableCollection<GroupRule> GroupRules, ObservableCollection<ProductObj> Products, ObservableCollection<double> AB, ObservableCollection<double> Xs, ObservableCollection<double> Ys, ObservableCollection<double> FitYs);
}
