// Stand-in for the host trading platform's chart. ChartControl is a plain class holding a WPF
// panel, not a WPF type itself, so that code which only names it loads where WPF does not run.
using System.Windows.Controls;
using System.Windows.Threading;

namespace NinjaTrader.Gui.Chart
{
	public class ChartControl
	{
		private readonly Canvas panel = new Canvas();

		public Dispatcher Dispatcher => panel.Dispatcher;
		public UIElementCollection Children => panel.Children;
		public void InvalidateVisual() => panel.InvalidateVisual();
	}

	public class ChartScale { }
}
