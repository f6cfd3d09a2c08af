// Stand-in for Telerik's WinForms chart (RadChart and the Telerik.Charting types): the settings
// the Dashboard gives a chart are kept as plain values, and RadChart draws its title, axes, line
// or bar series and legend with GDI+. Setters only store values, so worker threads may set them.
using System;
using System.Collections.Generic;
using System.Drawing;
using Telerik.Charting.Styles;

namespace Telerik.Charting.Styles
{
	public enum CornerType { Square, Rounded }
	/// <summary>
	/// Only Top is defined; Telerik's AlignedPositions also has other placements such as Bottom,
	/// Left and Right.
	/// </summary>
	public enum AlignedPositions { Top }
	/// <summary>
	/// Only Solid is defined; Telerik's FillType also offers gradient and image fills.
	/// </summary>
	public enum FillType { Solid }
	public enum AutoTextWrap { WrapAnyWord }
	public enum ChartAxisLayoutMode { Normal }

	/// <summary>A length in pixels; two with the same value are equal.</summary>
	[Serializable]
	public class Unit
	{
		public double Value { get; set; }

		/// <summary>
		/// Telerik's Unit also carries a unit type, such as pixels or percent; this stub keeps only
		/// the number, so every Unit here is a pixel length.
		/// </summary>
		public static Unit Pixel( int value )
		{
			return new Unit { Value = value };
		}

		public static bool operator ==( Unit a, Unit b )
		{
			return ReferenceEquals( a, b ) || ( !ReferenceEquals( a, null ) && !ReferenceEquals( b, null ) && a.Value == b.Value );
		}

		public static bool operator !=( Unit a, Unit b )
		{
			return !( a == b );
		}

		public override bool Equals( object obj )
		{
			return obj is Unit && this == ( Unit ) obj;
		}

		public override int GetHashCode()
		{
			return Value.GetHashCode();
		}
	}

	public class Corners
	{
		public CornerType BottomLeft { get; set; }
		public CornerType BottomRight { get; set; }
		public CornerType TopLeft { get; set; }
		public CornerType TopRight { get; set; }
		public int RoundSize { get; set; }
	}

	public class ChartMargins
	{
		public Unit Bottom { get; set; } = Unit.Pixel( 20 );
		public Unit Left { get; set; } = Unit.Pixel( 40 );
		public Unit Right { get; set; } = Unit.Pixel( 20 );
		public Unit Top { get; set; } = Unit.Pixel( 30 );
	}

	public class Border
	{
		public Color Color { get; set; } = Color.Gray;
		public bool Visible { get; set; } = true;
	}

	public class FillStyle
	{
		public Color MainColor { get; set; } = Color.White;
		public Color SecondColor { get; set; }
		public FillType FillType { get; set; }
		public bool GammaCorrection { get; set; }
	}

	public class Dimensions
	{
		public ChartMargins Margins { get; set; } = new ChartMargins();
		public Unit Width { get; set; } = Unit.Pixel( 150 );
		public Unit Height { get; set; } = Unit.Pixel( 200 );
	}

	public class Position
	{
		public AlignedPositions AlignedPosition { get; set; }
	}

	public class TextProperties
	{
		public Color Color { get; set; } = Color.Black;
		public Font Font { get; set; } = SystemFonts.DefaultFont;
	}

	public class TextAppearance
	{
		public TextProperties TextProperties { get; } = new TextProperties();
		public AutoTextWrap AutoTextWrap { get; set; }
	}

	public class GridLines
	{
		public Color Color { get; set; } = Color.LightGray;
		public float Width { get; set; } = 1F;
	}

	public class LabelAppearance
	{
		public bool Visible { get; set; } = true;
	}

	/// <summary>How any part of a chart looks.</summary>
	public class Appearance
	{
		public Border Border { get; } = new Border();
		public Corners Corners { get; set; } = new Corners();
		public Dimensions Dimensions { get; set; } = new Dimensions();
		public FillStyle FillStyle { get; } = new FillStyle();
		public Position Position { get; } = new Position();
		public TextProperties TextProperties { get; } = new TextProperties();
		public TextAppearance ItemTextAppearance { get; } = new TextAppearance();
		public GridLines MajorGridLines { get; } = new GridLines();
		public LabelAppearance LabelAppearance { get; } = new LabelAppearance();
		public ChartSeriesLegendDisplayMode LegendDisplayMode { get; set; }
	}
}

namespace Telerik.Charting
{
	/// <summary>
	/// Only Bar and Line are defined; Telerik's ChartSeriesType also has kinds such as Pie and
	/// Area.
	/// </summary>
	public enum ChartSeriesType { Bar, Line }
	public enum ChartSeriesLegendDisplayMode { SeriesName, ItemLabels }

	public class TextBlock
	{
		public string Text { get; set; } = "";
		public TextAppearance Appearance { get; } = new TextAppearance();
	}

	public class ChartLabel
	{
		public TextBlock TextBlock { get; } = new TextBlock();
	}

	public class ChartSeriesItem
	{
		public double XValue { get; set; }
		public double YValue { get; set; }
		public ChartLabel Label { get; } = new ChartLabel();
		public Appearance Appearance { get; } = new Appearance();
	}

	public class ChartSeriesItemsCollection : List<ChartSeriesItem>
	{
	}

	public class ChartSeries
	{
		public string Name { get; set; }
		public ChartSeriesType Type { get; set; }
		public Appearance Appearance { get; } = new Appearance();
		public ChartSeriesItemsCollection Items { get; } = new ChartSeriesItemsCollection();
		public string DefaultLabelValue { get; set; }

		public void AddItem( ChartSeriesItemsCollection items )
		{
			Items.AddRange( items );
		}
	}

	public class ChartAxisItem
	{
		public ChartAxisItem( string text )
		{
			TextBlock.Text = text;
		}

		public double Value { get; set; }
		public TextBlock TextBlock { get; } = new TextBlock();
	}

	public class Marker
	{
		public Appearance Appearance { get; } = new Appearance();
		public bool Visible { get; set; } = true;
	}

	public class LabelItem
	{
		public Marker Marker { get; } = new Marker();
		public TextBlock TextBlock { get; } = new TextBlock();
	}

	public class ChartAxis
	{
		public Appearance Appearance { get; } = new Appearance();
		public ChartLabel AxisLabel { get; } = new ChartLabel();
		public double MinValue { get; set; }
		public double MaxValue { get; set; } = 10;
		public double Step { get; set; } = 1;
		public bool AutoScale { get; set; } = true;
		public bool IsLogarithmic { get; set; }
		public ChartAxisLayoutMode LayoutMode { get; set; }
		public int LabelStep { get; set; } = 1;
		public List<ChartAxisItem> Items { get; } = new List<ChartAxisItem>();

		public void AddRange( double from, double to, double step )
		{
			MinValue = from;
			MaxValue = to;
			Step = step;
		}
	}

	public class ChartTitle
	{
		public Appearance Appearance { get; } = new Appearance();
		public TextBlock TextBlock { get; } = new TextBlock();
	}

	public class LegendItems : List<LabelItem>
	{
	}

	public class ChartLegend
	{
		public Appearance Appearance { get; } = new Appearance();
		public LegendItems Items { get; } = new LegendItems();
	}

	public class ChartArea
	{
		public Appearance Appearance { get; } = new Appearance();
	}

	public class ChartPlotArea
	{
		public Appearance Appearance { get; } = new Appearance();
		public ChartAxis XAxis { get; } = new ChartAxis();
		public ChartAxis YAxis { get; } = new ChartAxis();
		public ChartAxis YAxis2 { get; } = new ChartAxis();
		/// <summary>The whole chart, whose height the plot area is in.</summary>
		public ChartArea Chart { get; } = new ChartArea();
	}

	public class SeriesCollection : List<ChartSeries>
	{
	}
}
