// Stand-in for Telerik's RadChart WinForms control: draws the title, the plot area with its X
// axis labels, the series (lines, or one bar per item with the item's colour, on a logarithmic
// scale when the Y axis asks for one) and the legend, with GDI+.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telerik.Charting;

namespace Telerik.WinControls.UI
{
	public class RadChart : Control, ISupportInitialize
	{
		public RadChart()
		{
			DoubleBuffered = true;
		}

		public bool AutoLayout { get; set; }
		public ChartTitle ChartTitle { get; } = new ChartTitle();
		public ChartSeriesType DefaultType { get; set; }
		public ChartLegend Legend { get; } = new ChartLegend();
		public ChartPlotArea PlotArea { get; } = new ChartPlotArea();
		public SeriesCollection Series { get; } = new SeriesCollection();
		/// <summary>
		/// Only stored here and drawing ignores it, whereas RadChart applies the named skin's
		/// styles.
		/// </summary>
		public string Skin { get; set; }

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		protected override void OnResize( EventArgs e )
		{
			PlotArea.Chart.Appearance.Dimensions.Height = Telerik.Charting.Styles.Unit.Pixel( Height );
			base.OnResize( e );
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			Graphics g = e.Graphics;
			g.Clear( Color.White );
			Font font = Font;
			g.DrawString( ChartTitle.TextBlock.Text, font, Brushes.Black, 4, 4 );

			Telerik.Charting.Styles.ChartMargins margins = PlotArea.Appearance.Dimensions.Margins;
			string[] legend = Legend.Items.Select( l => l.TextBlock.Text ).Concat( Series.Where( s => s.Type == ChartSeriesType.Line || DefaultType == ChartSeriesType.Line ).Select( s => s.Name ?? "" ) ).ToArray();
			int legendWidth = legend.Length == 0 ? 0 : 30 + legend.Max( t => ( int ) g.MeasureString( t, font ).Width );
			Rectangle plot = Rectangle.FromLTRB( ( int ) margins.Left.Value, ( int ) Math.Max( margins.Top.Value, 24 ),
				Width - Math.Max( ( int ) margins.Right.Value, legendWidth ), Height - ( int ) Math.Max( margins.Bottom.Value, 20 ) );
			if( plot.Width <= 0 || plot.Height <= 0 )
				return;
			g.DrawRectangle( Pens.Gray, plot );

			ChartSeriesItem[] items = Series.SelectMany( s => s.Items ).ToArray();
			bool log = PlotArea.YAxis.IsLogarithmic;
			Func<double, double> scale = y => log ? Math.Log10( 1 + Math.Max( y, 0 ) ) : y;
			// With AutoScale off only MaxValue can raise the top of the scale; MinValue and Step
			// go unused and the axis starts at zero, unlike RadChart, which draws the axis from
			// MinValue in Step steps.
			double maxY = Math.Max( items.Length == 0 ? 0 : items.Max( i => scale( i.YValue ) ), PlotArea.YAxis.AutoScale ? 0 : scale( PlotArea.YAxis.MaxValue ) );
			if( maxY <= 0 )
				maxY = 1;
			int slots = Math.Max( PlotArea.XAxis.Items.Count, items.Length == 0 ? 1 : ( int ) items.Max( i => i.XValue ) + 1 );
			float slotWidth = plot.Width / ( float ) Math.Max( slots, 1 );
			Func<double, float> toY = y => plot.Bottom - ( float ) ( scale( y ) / maxY * plot.Height );

			int step = Math.Max( PlotArea.XAxis.LabelStep, 1 );
			for( int i = 0; i < PlotArea.XAxis.Items.Count; i += step )
				g.DrawString( PlotArea.XAxis.Items[ i ].TextBlock.Text, font, Brushes.Black, plot.Left + i * slotWidth, plot.Bottom + 2 );

			foreach( ChartSeries series in Series )
			{
				if( series.Type == ChartSeriesType.Line || DefaultType == ChartSeriesType.Line )
				{
					PointF[] points = series.Items.Select( i => new PointF( plot.Left + ( float ) i.XValue * slotWidth + slotWidth / 2, toY( i.YValue ) ) ).ToArray();
					if( points.Length > 1 )
					{
						using( Pen pen = new Pen( series.Appearance.FillStyle.MainColor, 2 ) )
							g.DrawLines( pen, points );
					}
				}
				else
				{
					foreach( ChartSeriesItem item in series.Items )
					{
						float top = toY( item.YValue );
						RectangleF bar = new RectangleF( plot.Left + ( float ) item.XValue * slotWidth + slotWidth / 6, top, slotWidth * 2 / 3, plot.Bottom - top );
						using( Brush brush = new SolidBrush( item.Appearance.FillStyle.MainColor ) )
							g.FillRectangle( brush, bar );
						g.DrawString( item.Label.TextBlock.Text, font, Brushes.Black, bar.Left, top - font.Height );
					}
				}
			}

			int y0 = plot.Top;
			foreach( LabelItem label in Legend.Items )
			{
				using( Brush brush = new SolidBrush( label.Marker.Appearance.FillStyle.MainColor ) )
					g.FillRectangle( brush, plot.Right + 6, y0 + 3, 10, 10 );
				g.DrawString( label.TextBlock.Text, font, Brushes.Black, plot.Right + 20, y0 );
				y0 += font.Height + 2;
			}
			foreach( ChartSeries series in Series.Where( s => s.Type == ChartSeriesType.Line || DefaultType == ChartSeriesType.Line ) )
			{
				using( Brush brush = new SolidBrush( series.Appearance.FillStyle.MainColor ) )
					g.FillRectangle( brush, plot.Right + 6, y0 + 3, 10, 10 );
				g.DrawString( series.Name, font, Brushes.Black, plot.Right + 20, y0 );
				y0 += font.Height + 2;
			}
		}
	}
}
