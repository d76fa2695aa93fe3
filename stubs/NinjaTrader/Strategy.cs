// Stand-in for the host trading platform: the strategy base class, the host's start, its per-bar
// step and a plain simulation of market entries, stops, targets and exits. It is not the platform.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.Strategies
{
	public abstract class Strategy
	{
		private readonly Dictionary<string, (CalculationMode Mode, double Value)> stopSettings = new Dictionary<string, (CalculationMode, double)>();
		private readonly Dictionary<string, (CalculationMode Mode, double Value)> targetSettings = new Dictionary<string, (CalculationMode, double)>();
		private readonly ChartScale chartScale = new ChartScale();
		private bool licenseRefused;
		private Order stopOrder, targetOrder;
		private int nextId;

		public string Description { get; set; }
		public string Name { get; set; }
		public Calculate Calculate { get; set; }
		public int EntriesPerDirection { get; set; }
		public EntryHandling EntryHandling { get; set; }
		public bool IsExitOnSessionCloseStrategy { get; set; }
		public int ExitOnSessionCloseSeconds { get; set; }
		public MaximumBarsLookBack MaximumBarsLookBack { get; set; }
		public OrderFillResolution OrderFillResolution { get; set; }
		public TimeInForce TimeInForce { get; set; }
		public int BarsRequiredToTrade { get; set; }
		public int DefaultQuantity { get; set; }
		public bool IsEnabled { get; set; }
		public RealtimeErrorHandling RealtimeErrorHandling { get; set; }

		public State State { get; private set; }
		public Instrument Instrument { get; set; }
		public ChartControl ChartControl { get; set; }
		public int CurrentBar { get; private set; } = -1;
		public PriceSeries Open { get; } = new PriceSeries();
		public PriceSeries High { get; } = new PriceSeries();
		public PriceSeries Low { get; } = new PriceSeries();
		public PriceSeries Close { get; } = new PriceSeries();
		public Position Position { get; } = new Position();
		public Account Account { get; } = new Account();

		protected void VendorLicense(string vendor, string product, string url, string email)
		{
			licenseRefused = !VendorLicenseServer.Grants(vendor, product);
			if (licenseRefused)
				Print($"Licence refused: {vendor} did not grant {product} to this machine ({url}, {email}).");
		}

		// The host's start: the lifecycle, then one step for each bar. False when it did not run
		// the strategy to the end.
		public bool Start(Instrument instrument, IEnumerable<(double Open, double High, double Low, double Close)> bars)
		{
			if (licenseRefused)
			{
				Print($"{GetType().Name} not started: its vendor licence was refused.");
				return false;
			}
			Instrument = instrument;
			IsEnabled = true;
			SetState(State.SetDefaults);
			SetState(State.Configure);
			if (!IsEnabled)
			{
				SetState(State.Terminated);
				return false;
			}
			SetState(State.DataLoaded);
			// Bars run while the state is still DataLoaded, and no Historical state is ever
			// entered, unlike the platform, which passes through Historical and Transition before
			// Realtime.
			foreach (var bar in bars)
				AddBar(bar.Open, bar.High, bar.Low, bar.Close);
			SetState(State.Realtime);
			SetState(State.Terminated);
			return true;
		}

		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		// One closed bar: the stop or target it reaches fills first, then OnBarUpdate and OnRender.
		public void AddBar(double open, double high, double low, double close)
		{
			Open.Add(open);
			High.Add(high);
			Low.Add(low);
			Close.Add(close);
			CurrentBar++;
			bool isLong = Position.MarketPosition == MarketPosition.Long;
			if (IsWorking(stopOrder) && (isLong ? low <= stopOrder.StopPrice : high >= stopOrder.StopPrice))
				ClosePosition(stopOrder, stopOrder.StopPrice);
			else if (IsWorking(targetOrder) && (isLong ? high >= targetOrder.LimitPrice : low <= targetOrder.LimitPrice))
				ClosePosition(targetOrder, targetOrder.LimitPrice);
			OnBarUpdate();
			if (ChartControl != null)
				OnRender(ChartControl, chartScale);
		}

		protected virtual void OnStateChange() { }
		protected virtual void OnBarUpdate() { }
		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }
		protected virtual void OnExecutionUpdate(Execution execution, string executionId, double price,
			int quantity, MarketPosition marketPosition, string orderId, DateTime time) { }
		protected virtual void OnOrderUpdate(Order order, double limitPrice, double stopPrice,
			int quantity, int filled, double averageFillPrice, OrderState orderState, DateTime time,
			ErrorCode error, string comment) { }

		/// <summary>
		/// isSimulatedStop is ignored in this stub and the stop is always a plain stop order,
		/// whereas the platform holds a simulated stop locally until it triggers.
		/// </summary>
		public void SetStopLoss(string fromEntrySignal, CalculationMode mode, double value, bool isSimulatedStop)
		{
			stopSettings[fromEntrySignal] = (mode, value);
			if (IsWorking(stopOrder) && Position.EntrySignal == fromEntrySignal)
				Place(stopOrder, (mode, value), -Direction());
		}

		public void SetProfitTarget(string fromEntrySignal, CalculationMode mode, double value)
		{
			targetSettings[fromEntrySignal] = (mode, value);
			if (IsWorking(targetOrder) && Position.EntrySignal == fromEntrySignal)
				Place(targetOrder, (mode, value), Direction());
		}

		public void EnterLong(int quantity, string signalName) => Enter(MarketPosition.Long, quantity, signalName);
		public void EnterShort(int quantity, string signalName) => Enter(MarketPosition.Short, quantity, signalName);
		public void ExitLong(string signalName, string fromEntrySignal) => Exit(MarketPosition.Long, signalName, fromEntrySignal);
		public void ExitShort(string signalName, string fromEntrySignal) => Exit(MarketPosition.Short, signalName, fromEntrySignal);

		public void CancelOrder(Order order)
		{
			if (!IsWorking(order))
				return;
			order.OrderState = OrderState.Cancelled;
			Report(order);
		}

		/// <summary>
		/// Bid and ask are both the last close here, with no spread; the platform gives the close
		/// only on historical bars and live quotes in realtime.
		/// </summary>
		public double GetCurrentBid() => CurrentBar < 0 ? 0 : Close[0];
		public double GetCurrentAsk() => CurrentBar < 0 ? 0 : Close[0];

		// The platform's output window.
		public void Print(object value) => Console.WriteLine(value);

		// A market entry fills at once at the close; the stop and target set for its signal then work.
		private void Enter(MarketPosition side, int quantity, string signalName)
		{
			// An entry while not flat is dropped in this stub, whereas the platform's managed
			// orders reverse an opposite position.
			if (Position.MarketPosition != MarketPosition.Flat)
				return;
			Position.MarketPosition = side;
			Position.AveragePrice = Close[0];
			Position.Quantity = quantity;
			Position.EntrySignal = signalName;
			// The entry fills at this bar's close at once, whereas the platform fills a historical
			// market order at the next bar's open.
			Fill(NewOrder(signalName, quantity), Close[0], side);
			string prefix = side == MarketPosition.Long ? "Long" : "Short";
			stopOrder = stopSettings.TryGetValue(signalName, out var stop)
				? Place(NewOrder(prefix + "StopLoss", quantity), stop, -Direction()) : null;
			targetOrder = targetSettings.TryGetValue(signalName, out var target)
				? Place(NewOrder(prefix + "ProfitTarget", quantity), target, Direction()) : null;
		}

		private void Exit(MarketPosition side, string signalName, string fromEntrySignal)
		{
			// The signal must match exactly here; the platform treats an empty fromEntrySignal as
			// every entry.
			if (Position.MarketPosition == side && Position.EntrySignal == fromEntrySignal)
				ClosePosition(NewOrder(signalName, Position.Quantity), Close[0]);
		}

		// Fills the exit, flattens the position and cancels whichever protective order still works.
		private void ClosePosition(Order exit, double price)
		{
			MarketPosition side = Position.MarketPosition == MarketPosition.Long ? MarketPosition.Short : MarketPosition.Long;
			Position.MarketPosition = MarketPosition.Flat;
			Position.AveragePrice = 0;
			Position.Quantity = 0;
			Position.EntrySignal = null;
			Fill(exit, price, side);
			CancelOrder(stopOrder);
			CancelOrder(targetOrder);
			stopOrder = targetOrder = null;
		}

		// +1 for a long position, -1 for a short one: the side of the entry on which the target lies.
		private int Direction() => Position.MarketPosition == MarketPosition.Long ? 1 : -1;

		private Order Place(Order order, (CalculationMode Mode, double Value) setting, int direction)
		{
			double price = setting.Mode == CalculationMode.Price ? setting.Value
				: Position.AveragePrice + direction * setting.Value * Instrument.MasterInstrument.TickSize;
			if (order.Name.EndsWith("StopLoss"))
				order.StopPrice = price;
			else
				order.LimitPrice = price;
			Report(order);
			return order;
		}

		private Order NewOrder(string name, int quantity)
		{
			var order = new Order { Name = name, Instrument = Instrument, OrderState = OrderState.Working, Quantity = quantity, Id = (++nextId).ToString() };
			Account.Orders.Add(order);
			return order;
		}

		private void Fill(Order order, double price, MarketPosition side)
		{
			order.OrderState = OrderState.Filled;
			order.Filled = order.Quantity;
			order.AverageFillPrice = price;
			Report(order);
			OnExecutionUpdate(new Execution { Order = order }, (++nextId).ToString(), price, order.Quantity, side, order.Id, DateTime.Now);
		}

		private void Report(Order order) => OnOrderUpdate(order, order.LimitPrice, order.StopPrice, order.Quantity,
			order.Filled, order.AverageFillPrice, order.OrderState, DateTime.Now, ErrorCode.NoError, "");

		private static bool IsWorking(Order order) => order != null && order.OrderState == OrderState.Working;
	}
}
