// Stand-in for the host trading platform: the instrument, order, execution, position and account
// types that the strategy reads. It is not the platform itself.
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
	public enum MarketPosition { Flat, Long, Short }
	public enum OrderState { Working, Filled, Cancelled, Rejected }
	public enum ErrorCode { NoError }
	public enum PerformanceUnit { Points }
	public enum TimeInForce { Day }

	public class Instrument
	{
		public string FullName { get; set; }
		public MasterInstrument MasterInstrument { get; set; } = new MasterInstrument();
	}

	public class MasterInstrument
	{
		public double TickSize { get; set; }
	}

	public class Order
	{
		public string Name { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public OrderState OrderState { get; internal set; }
		internal string Id;
		internal int Quantity, Filled;
		internal double LimitPrice, StopPrice, AverageFillPrice;
	}

	public class Execution
	{
		public Order Order { get; internal set; }
	}

	public class Position
	{
		public MarketPosition MarketPosition { get; internal set; }
		public double AveragePrice { get; internal set; }
		internal int Quantity;
		internal string EntrySignal;

		// The price difference in the position's favour, in points; 0 when flat.
		public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
		{
			if (MarketPosition == MarketPosition.Long)
				return price - AveragePrice;
			if (MarketPosition == MarketPosition.Short)
				return AveragePrice - price;
			return 0;
		}
	}

	public class Account
	{
		public List<Order> Orders { get; } = new List<Order>();
	}
}
