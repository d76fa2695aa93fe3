/*
 * Runs a chart-driven trading strategy. Once armed from on-chart buttons, it looks for a large
 * candle that closes near its extreme, then enters either at market on the next bar or after a
 * pullback and retest of that candle's close. OnBarUpdate drives everything per tick: it evaluates
 * a setup once per new bar through DetectSetup, enforces the respiro timer and cancel rules,
 * advances the pullback state machine in ExecutePullback, and applies auto break-even. Button
 * handlers run on the chart's UI thread and share the same fields (entry mode, pullback state,
 * TP/SL prices, isOrderProcessing) with the bar logic. The overlay's WPF updates go through
 * SafeUI, and the chosen TP/SL preset is kept in a text file between runs.
 */
#region Using declarations
using System;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Threading;
#endregion

namespace NinjaTrader.NinjaScript.Strategies.IxnoTix_Tools
{
	/// <summary>
	/// Strategy whose whole state lives in instance fields that are read and written both by the
	/// per-tick bar logic and by the overlay's click handlers.
	/// </summary>
	public class DraleDor : Strategy
	{
		/// <summary>
		/// Price of one tick, read in Configure. Every tick-based setting (TP, SL, RespiroTicks,
		/// PontoEngolfoTicks, BreakEvenTicks, MoveTpSlTicks) is multiplied by it to get a price
		/// offset, e.g. 8 ticks × 0.25 = 2.0 points.
		/// </summary>
		private double tickSize;

		// ------------------------------------------
		// Enum e controle de modos (label p/ UI, ex: "Market")
		// ------------------------------------------
		private enum EntryMode
		{
			None,
			ImmediateMarket,  // Ordens a mercado no mesmo bar (sem pullback)
			RespiroMarket     // Pullback e retorno → no "Reteste" opera a mercado
		}
		/// <summary>
		/// Mode chosen by the arm buttons. DetectSetup consumes it on the next evaluated bar and
		/// sets it back to None whether or not a setup is found, so an arm lasts for one bar
		/// evaluation while flat.
		/// </summary>
		private EntryMode currentEntryMode = EntryMode.None;

		/// <summary>
		/// Respiro state machine: a Waiting state after a setup is stored, a Triggered state once
		/// price has pulled back to pullbackPrice, and back to None on entry, timeout, a cancel
		/// rule or a disarm.
		/// </summary>
		private enum PullbackState
		{
			None, 
			WaitingLongMarket, 
			WaitingShortMarket,
			LongMarketTriggered,
			ShortMarketTriggered,
		}

		private PullbackState pullbackState = PullbackState.None;
		/// <summary>
		/// setupClose is the setup bar's close and is the reference for the retest trigger and for
		/// the cancel rules; pullbackPrice lies RespiroTicks away from it, against the trade
		/// direction.
		/// </summary>
		private double setupClose, pullbackPrice;
		/// <summary>
		/// High, low and range of the setup bar. forceBarRange also works as the flag that a
		/// respiro setup is stored: ResetPullbackState zeroes it, and a detected bar's range always
		/// exceeds TamanhoBarra, which is at least 1.
		/// </summary>
		private double forceBarHigh, forceBarLow, forceBarRange;
		/// <summary>
		/// Pixel sizes used to lay out the overlay relative to ButtonX/ButtonY.
		/// </summary>
		private const double BUTTON_SPACING = 35.0;
		private const double BUTTON_WIDTH = 100.0;
		private const double BUTTON_HEIGHT = 30.0;
		
		/// <summary>
		/// Range and closing wick of the last evaluated bar, shown by UpdateBarInfoText.
		/// </summary>
		private double lastBarSize, lastWickSize;
		private const string LOG_PREFIX = "[VELVIMEX] ";

		/// <summary>
		/// Index of the last bar DetectSetup ran for. With Calculate.OnEachTick, comparing
		/// CurrentBar against it makes detection run once, on the first tick of each new bar.
		/// </summary>
		private int lastBarEvaluated = -1;

		// Botões e UI
		private Canvas overlayCanvas;
		private Button armButton, armRespiroMarketButton;
		private Button breakButtonTop, breakButtonBottom;
		private Button flattenButtonSide;
		private Button tpSlButton1, tpSlButton2, tpSlButton3, tpSlButton4;
		private Button autoBreakEvenButtonTop, autoBreakEvenButtonBottom;
		private TextBlock barInfoText, versionText;
		/// <summary>
		/// Wall-clock start of the respiro wait. It is non-null only while a respiro setup is
		/// pending, and it is read by OnBarUpdate for expiry and by UpdateUI for the countdown.
		/// </summary>
		private DateTime? respiroStartTime = null;
		private TextBlock countdownText;
		
		/// <summary>
		/// Toggled by either A button and turned off by the manual +SL/-SL buttons. While set,
		/// OnBarUpdate checks each tick whether to move the stop to break-even.
		/// </summary>
		private bool isAutoBreakEvenActive = false;
		
		/// <summary>
		/// savedTpSlIndex is the value read from or written to the file; selectedTpSlIndex is the
		/// zero-based preset in use. The default 1 picks the second button's values when no file
		/// exists.
		/// </summary>
		private int savedTpSlIndex = 1; 
		private int selectedTpSlIndex = 1;
		/// <summary>
		/// Preset arrays built in Configure from the four button properties, in button order; index
		/// 0 is button 1.
		/// </summary>
		private int[] tpLevels;
		private int[] slLevels;
		private bool overlayCreated = false;
		/// <summary>
		/// Compile-time switch; while false, Log drops every message logged at level DEBUG.
		/// </summary>
		private const bool DEBUG = false;
		/// <summary>
		/// Set when an entry order is sent. While true, DetectSetup and ExecutePullback return
		/// early, so no second entry is sent before OnExecutionUpdate or OnOrderUpdate resolves the
		/// first.
		/// </summary>
		private bool isOrderProcessing = false;

		// UI update throttle
		private DateTime lastUIUpdate = DateTime.MinValue;

		/// <summary>
		/// Absolute stop and target prices of the open position. They are set from the average fill
		/// price and moved by the +/- buttons and by break-even, and AtualizaTPStop_Absolute pushes
		/// them to the orders.
		/// </summary>
		private double currentSLPrice;
		private double currentTPPrice;
		private Button buyButton, sellButton;

		/// <summary>
		/// Backing fields for the clamped properties further down.
		/// </summary>
		private int tp;
		private int sl;
		private double tamanhoBarra;
		private double pavioFechamento;
		private int respiroTicks;

		/// <summary>
		/// Text shown in the overlay's version label.
		/// </summary>
		public string VELVIMEXVersao = "IxnoTix | V1.0.4.0";

		/// <summary>
		/// Registers the vendor license check with the platform when the strategy instance is
		/// constructed.
		/// </summary>
		public DraleDor()
		{
			VendorLicense("IxnoTix", "AutoTradeV1", "https://vendor.example", "contact@vendor.example");
		}

		/// <summary>
		/// Lifecycle handler. SetDefaults fills the property defaults, Configure checks the
		/// instrument and restores the TP/SL preset, and Terminated removes the overlay and saves
		/// the preset.
		/// </summary>
		protected override void OnStateChange()
		{
			if(State == State.SetDefaults)
			{
				Description = "Estratégia com 2 modos:\n1) Ordem imediata (Market) no engolfo;\n2) Respiro Market (ArM) – entra a mercado quando o preço fizer pullback e reteste Close[1].";
				Name = "DraleDor";
				// Ticks drive the pullback, the cancel rules and auto break-even within the bar;
				// lastBarEvaluated still keeps setup detection to once per bar.
				Calculate = Calculate.OnEachTick;
				EntriesPerDirection = 1;
				// With UniqueEntries, the per-direction limit applies to each signal name, so
				// LongEntry and LongRespiro_M are counted separately.
				EntryHandling = EntryHandling.UniqueEntries;
				// Open positions are closed 30 seconds before the session ends.
				IsExitOnSessionCloseStrategy = true;
				ExitOnSessionCloseSeconds = 30;
				MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
				OrderFillResolution = OrderFillResolution.High;
				TimeInForce = TimeInForce.Day;
				// OnBarUpdate returns until this many bars exist, which also ensures the index-1
				// lookups in DetectSetup have a bar.
				BarsRequiredToTrade = 20;

				Lote = 1;
				EnableBuySellButtons = false; // Checkbox para ativar/desativar botões manuais

				// Mirrors Lote; Configure assigns it again because the user can change Lote after
				// the defaults are set.
				DefaultQuantity = Lote;
				// Preset values are in ticks; button n gets TpButtonn/SlButtonn.
				TpButton1 = 30; SlButton1 = 30;
				TpButton2 = 40; SlButton2 = 40;
				TpButton3 = 50; SlButton3 = 50;
				TpButton4 = 60; SlButton4 = 60;

				MoveTpSlTicks = 2;
				TamanhoBarra = 10.0;
				PavioFechamento = 10.0;
				// 0 places the retest trigger exactly at the setup bar's close.
				PontoEngolfoTicks = 0;
				RespiroTicks = 8;

				// Seconds of wall-clock time a respiro setup may wait before it is disarmed.
				TempoMaxRespiro = 8;
				MaxRespiroPercent = 50.0;
				MaxTPAdvancePercent = 50.0;

				AutoBreakEvenTriggerPercent = 80.0;
				BreakEvenTicks = 2;

				ButtonX = 100.0;
				ButtonY = 100.0;
			}
			else if(State == State.Configure)
			{
				// Takes the root symbol before the first space of the instrument name and
				// upper-cases it; only four roots pass the check.
				string currentInstrument = Instrument.FullName.Split(' ')[0].ToUpper();
				if(currentInstrument != "NQ" && currentInstrument != "MNQ" && currentInstrument != "GC" && currentInstrument != "MGC")
				{
					Log("Esta estratégia só funciona nos instrumentos NQ (Nasdaq Mini) ou MNQ (Micro Nasdaq). Encerrando.", "ERROR");
					// Returning here skips the rest of Configure, so tickSize and the preset
					// arrays stay unset; the tpLevels null check in Terminated relies on this.
					IsEnabled = false;
					return;
				}

				tickSize = Instrument.MasterInstrument.TickSize;
				RealtimeErrorHandling = RealtimeErrorHandling.StopCancelClose;

				tpLevels = new int[] { TpButton1, TpButton2, TpButton3, TpButton4 };
				slLevels = new int[] { SlButton1, SlButton2, SlButton3, SlButton4 };

				DefaultQuantity = Lote;
				// Must run before the array lookups below. The stored index is used as read, e.g.
				// a file holding 2 selects TpButton3/SlButton3.
				LoadTpSlIndex();
				selectedTpSlIndex = savedTpSlIndex;
				TP = tpLevels[selectedTpSlIndex];
				SL = slLevels[selectedTpSlIndex];

				// Caps the break-even offset at half the TP, with integer truncation: TP 30 gives
				// 15 and TP 25 gives 12. BreakEvenTicks itself is overwritten, so the cap stays
				// even if a larger preset is chosen later.
				int maxBE = (int)(TP * 0.5);
				if (BreakEvenTicks > maxBE)
				{
					Log($"BreakEvenTicks ({BreakEvenTicks}) excede 50% do TP ({TP}). Ajustando para {maxBE}.", "WARNING");
					BreakEvenTicks = maxBE;
				}
				Log($"Restaurando TP/SL: {TP}/{SL} (índice {selectedTpSlIndex})", "DEBUG");
			}
			else if(State == State.DataLoaded)
			{
				Log("State.DataLoaded: Aguardando gráfico estar pronto.", "DEBUG");
			}
			else if(State == State.Realtime)
			{
				if(ChartControl != null)
				{
					Log("State.Realtime: ChartControl disponível, overlay será criado no próximo render.", "DEBUG");
				}
			}
			else if(State == State.Terminated)
			{
				Log("State.Terminated: Removendo overlay.", "DEBUG");
				// The overlay is removed first; the preset save below does not depend on the UI.
				RemoveOverlay();
				// The selected preset is written on termination so that LoadTpSlIndex can restore
				// it on the next Configure. Only an instance whose Configure loaded the preset
				// writes it, so one that never got past the instrument gate keeps the saved choice.
				if (tpLevels != null)
				{
					savedTpSlIndex = selectedTpSlIndex;
					SaveTpSlIndex();
				}
			}
		}
		
        /// <summary>
        /// Creates the overlay lazily on the first render once a chart exists. The flag is set only
        /// inside the queued callback, so several renders can queue CreateOverlay; its
        /// overlayCanvas check makes the extra calls return.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
			base.OnRender(chartControl, chartScale);

            if (!overlayCreated && ChartControl != null)
            {
                ChartControl.Dispatcher.InvokeAsync(() =>
                {
                    CreateOverlay();
                    overlayCreated = true;
                }, DispatcherPriority.Background);
            }
        }

		/// <summary>
		/// Per-tick pipeline, in order: detect a setup on a new bar, expire the respiro timer,
		/// apply the cancel rules, step the pullback entry, apply auto break-even, then refresh the
		/// UI. Running the cancel rules before ExecutePullback means a setup disarmed on this tick
		/// is not entered on it.
		/// </summary>
		protected override void OnBarUpdate()
		{
			if(CurrentBar < BarsRequiredToTrade)
				return;

			// ------------------------------------------
			// CHECAR SETUP SOMENTE NO FECHAMENTO DA BARRA
			// ------------------------------------------
			if (CurrentBar > lastBarEvaluated)
			{
				// Index 1 is the bar that just closed, because on the first tick of a new bar
				// index 0 is the forming bar.
				DetectSetup();
				lastBarEvaluated = CurrentBar;
			}

			// CONTROLE DE TEMPO DO RESPIRO
			if (respiroStartTime.HasValue)
			{
				// Elapsed time comes from DateTime.Now, not bar time, and is checked only when a
				// tick arrives. With TempoMaxRespiro 8, a setup stored 8.3 s ago is disarmed on
				// this tick.
				TimeSpan elapsed = DateTime.Now - respiroStartTime.Value;
				Log($"Contador de respiro ativo. Tempo decorrido: {elapsed.TotalSeconds:F2}s", "DEBUG");
				if (elapsed.TotalSeconds >= TempoMaxRespiro)
				{
					Log("Operação respiro desarmada por expiração de tempo.", "RESPIRO");
					ResetPullbackState();
					currentEntryMode = EntryMode.None;
					UpdateInterface();
				}
			}

			// Proteções do respiro (só se respiro tem barra de força definida)
			if (forceBarRange > 0) 
			{
				if (IsRespiroActive() || IsRespiroTriggered())
				{
					if (pullbackState == PullbackState.WaitingLongMarket || pullbackState == PullbackState.LongMarketTriggered)
					{
						// Because Math.Abs is used, a move of that size in either direction
						// counts. Example: forceBarRange 12 and MaxRespiroPercent 50 disarm once
						// the close is 6 or more points from setupClose.
						double pullbackMoved = Math.Abs(setupClose - Close[0]);
						if (pullbackMoved >= (MaxRespiroPercent / 100.0) * forceBarRange)
						{
							Log($"Operação respiro desarmada por pullback percentual (Long): {(pullbackMoved / forceBarRange * 100):0}% >= {MaxRespiroPercent}%.", "RESPIRO");
							ResetPullbackState();
							currentEntryMode = EntryMode.None;
							UpdateInterface();
						}
						else if (Close[0] <= forceBarLow)
						{
							Log("Operação desarmada: preço caiu abaixo do mínimo da barra de força (Long).", "PROTECTION");
							ResetPullbackState();
							currentEntryMode = EntryMode.None;
							UpdateInterface();
						}
						else
						{
							// Advance is compared in price units against the TP converted to
							// price. Example: TP 30 ticks at 0.25 gives 7.5, and 50% disarms once
							// the close is 3.75 or more above setupClose.
							double tpDistance = TP * tickSize;
							double advanceDistance = Close[0] - setupClose;
							double maxAllowedAdvance = (MaxTPAdvancePercent / 100.0) * tpDistance;
							if (advanceDistance >= maxAllowedAdvance)
							{
								Log($"Operação desarmada: preço avançou {advanceDistance:F2} ticks em direção ao TP (Long), excedendo {MaxTPAdvancePercent}% do TP ({maxAllowedAdvance:F2} ticks).", "PROTECTION");
								ResetPullbackState();
								currentEntryMode = EntryMode.None;
								UpdateInterface();
							}
						}
					}
					else if (pullbackState == PullbackState.WaitingShortMarket || pullbackState == PullbackState.ShortMarketTriggered)
					{
						// Mirror of the long rules: pullback depth, a close at or above the setup
						// bar's high, then advance downward from setupClose.
						double pullbackMoved = Math.Abs(Close[0] - setupClose);
						if (pullbackMoved >= (MaxRespiroPercent / 100.0) * forceBarRange)
						{
							Log($"Operação respiro desarmada por pullback percentual (Short): {(pullbackMoved / forceBarRange * 100):0}% >= {MaxRespiroPercent}%.", "RESPIRO");
							ResetPullbackState();
							currentEntryMode = EntryMode.None;
							UpdateInterface();
						}
						else if (Close[0] >= forceBarHigh)
						{
							Log("Operação desarmada: preço subiu acima do máximo da barra de força (Short).", "PROTECTION");
							ResetPullbackState();
							currentEntryMode = EntryMode.None;
							UpdateInterface();
						}
						else
						{
							double tpDistance = TP * tickSize;
							double advanceDistance = setupClose - Close[0];
							double maxAllowedAdvance = (MaxTPAdvancePercent / 100.0) * tpDistance;
							if (advanceDistance >= maxAllowedAdvance)
							{
								Log($"Operação desarmada: preço avançou {advanceDistance:F2} ticks em direção ao TP (Short), excedendo {MaxTPAdvancePercent}% do TP ({maxAllowedAdvance:F2} ticks).", "PROTECTION");
								ResetPullbackState();
								currentEntryMode = EntryMode.None;
								UpdateInterface();
							}
						}
					}
				}
			}

			// Executa pullback (MODO RESPIRO)
			ExecutePullback();

			// AUTO BREAK EVEN
			if (isAutoBreakEvenActive && Position.MarketPosition != MarketPosition.Flat)
			{
				// The points P&L only gates the trigger. The trigger itself is the share of the
				// distance from the average price to currentTPPrice already covered. Example long:
				// average 18000, target 18010 and close 18008 give 80%, which meets the default
				// AutoBreakEvenTriggerPercent.
				double unrealizedProfit = Position.GetUnrealizedProfitLoss(PerformanceUnit.Points, Close[0]);
				double tpDistance, advancePercent = 0;
				if (Position.MarketPosition == MarketPosition.Long)
				{
					tpDistance = currentTPPrice - Position.AveragePrice;
					advancePercent = (Close[0] - Position.AveragePrice) / tpDistance * 100;
				}
				else if (Position.MarketPosition == MarketPosition.Short)
				{
					tpDistance = Position.AveragePrice - currentTPPrice;
					advancePercent = (Position.AveragePrice - Close[0]) / tpDistance * 100;
				}
				if (unrealizedProfit > 0 && advancePercent >= AutoBreakEvenTriggerPercent)
				{
					// While the flag stays on and the condition holds, ApplyBreakEven runs again
					// on each tick with the same stop price.
					ApplyBreakEven();
					Log($"Auto Break Even acionado em {advancePercent:F1}% do TP", "AUTOBE");
				}
			}

			// Atualiza UI
			UpdateUI();
		}
		
		// ------------------------------------------
		// DetectSetup com 2 modos
		// ------------------------------------------
		private void DetectSetup()
		{
			// Returns without touching state while a position is open or an entry is pending, so
			// an armed mode stays armed until the strategy is flat and free again.
			if (Position.MarketPosition != MarketPosition.Flat || isOrderProcessing)
			{
				if (isOrderProcessing)
				{					
					Log("Pulando DetectSetup: ordem em processamento.", "DEBUG");
				}
				return;
			}

			// Bullish setup: an up close, a high-low range above TamanhoBarra (compared in price
			// points, not ticks), and an upper wick below PavioFechamento percent of the range.
			// Example: with a range of 12 and PavioFechamento 10, High-Close must be under 1.2.
			bool isBullish = (Close[1] > Open[1]) && ((High[1] - Low[1]) > TamanhoBarra) && (CalcSombraFechamentoLong(1) == 1);
			bool isBearish = (Close[1] < Open[1]) && ((High[1] - Low[1]) > TamanhoBarra) && (CalcSombraFechamentoShort(1) == 1);

			lastBarSize = High[1] - Low[1];
			// For any bar that did not close up, including Close equal to Open, the lower wick
			// Close-Low is shown.
			lastWickSize = Close[1] > Open[1] ? High[1] - Close[1] : Close[1] - Low[1];
			UpdateBarInfoText();

			switch (currentEntryMode)
			{
				// Immediate mode enters on the first tick after the qualifying bar closes.
				case EntryMode.ImmediateMarket:
					if (isBullish)
					{
						// isOrderProcessing blocks new setups and pullback entries until
						// OnExecutionUpdate sees the entry filled, or OnOrderUpdate sees it
						// rejected or cancelled.
						isOrderProcessing = true;
						// The target and stop are set per signal name before the entry, so they
						// attach when it fills; TP and SL are tick offsets from the fill price.
						SetProfitTarget("LongEntry", CalculationMode.Ticks, TP);
						SetStopLoss("LongEntry", CalculationMode.Ticks, SL, false);
						EnterLong(Lote, "LongEntry");
						// The position can still be flat right after EnterLong; OnExecutionUpdate
						// sets these prices again from the actual fill.
						if (Position.MarketPosition == MarketPosition.Long)
						{
							currentSLPrice = Position.AveragePrice - SL * tickSize;
							currentTPPrice = Position.AveragePrice + TP * tickSize;
						}
						Log("Ordem LONG executada (market imediato).", "TRADE");						
						currentEntryMode = EntryMode.None;
						UpdateInterface();
					}
					else if (isBearish)
					{
						isOrderProcessing = true;
						SetProfitTarget("ShortEntry", CalculationMode.Ticks, TP);
						SetStopLoss("ShortEntry", CalculationMode.Ticks, SL, false);
						EnterShort(Lote, "ShortEntry");
						if (Position.MarketPosition == MarketPosition.Short)
						{
							currentSLPrice = Position.AveragePrice + SL * tickSize;
							currentTPPrice = Position.AveragePrice - TP * tickSize;
						}
						Log("Ordem SHORT executada (market imediato).", "TRADE");						
						currentEntryMode = EntryMode.None;
						UpdateInterface();
					}
					else
					{
						// No qualifying bar: the arm is dropped through FlattenAllAndDisarm. Being
						// flat here, that call cancels working orders for the instrument and
						// resets the state.
						Log("Condições não atendidas para entrada imediata na barra atual. Acionando botão X para desarmar.", "CONFIG");
						FlattenAllAndDisarm();
					}
					break;

				case EntryMode.RespiroMarket:
					if (isBullish)
					{
						// The setup bar's values are frozen so later ticks compare against them.
						// Example long: setupClose 18000, RespiroTicks 8 and tick 0.25 give
						// pullbackPrice 17998; entry then waits for a close at or above 18000 plus
						// PontoEngolfoTicks ticks.
						setupClose = Close[1];
						forceBarHigh = High[1];
						forceBarLow = Low[1];
						forceBarRange = forceBarHigh - forceBarLow;
						pullbackPrice = setupClose - (RespiroTicks * tickSize);
						pullbackState = PullbackState.WaitingLongMarket;
						Log($"Setup LONG detectado (ArM). Aguardando pullback até {pullbackPrice:F2} e reteste {(setupClose + (PontoEngolfoTicks * tickSize)):F2}.", "SETUP");
						// The timer starts on the first tick after the setup bar closes, not at
						// the bar's close time.
						respiroStartTime = DateTime.Now;
						// The armed mode is cleared; from here on, pullbackState carries the
						// pending setup.
						currentEntryMode = EntryMode.None;
						UpdateInterface();
					}
					else if (isBearish)
					{
						setupClose = Close[1];
						forceBarHigh = High[1];
						forceBarLow = Low[1];
						forceBarRange = forceBarHigh - forceBarLow;
						// For a short, the pullback is a rise, so pullbackPrice is RespiroTicks
						// above the setup close.
						pullbackPrice = setupClose + (RespiroTicks * tickSize);
						pullbackState = PullbackState.WaitingShortMarket;
						Log($"Setup SHORT detectado (ArM). Aguardando pullback até {pullbackPrice:F2} e reteste {(setupClose - (PontoEngolfoTicks * tickSize)):F2}.", "SETUP");
						respiroStartTime = DateTime.Now;
						currentEntryMode = EntryMode.None;
						UpdateInterface();
					}
					else
					{
						Log("Condições não atendidas para entrada no modo RespiroMarket na barra atual. Acionando botão X para desarmar.", "CONFIG");
						FlattenAllAndDisarm();
					}
					break;
			}
		}

		// ------------------------------------------
		// ExecutePullback: entrada a mercado no reteste
		// ------------------------------------------
		private void ExecutePullback()
		{
			// Same guard as DetectSetup; a pending state is kept and resumes once flat and free.
			if (Position.MarketPosition != MarketPosition.Flat || isOrderProcessing)
			{
				if (isOrderProcessing)
				{					
					Log("Pulando ExecutePullback: ordem em processamento.", "DEBUG");
				}
				return;
			}

			switch (pullbackState)
			{
				case PullbackState.WaitingLongMarket:
					// The state machine only moves forward, from Waiting to Triggered to entry,
					// one step per tick. Because Close[0] is checked once a tick, the pullback
					// and the retest cannot both happen on the same tick.
					if (Close[0] <= pullbackPrice)
					{
						pullbackState = PullbackState.LongMarketTriggered;
						Log($"LONG pullback acionado em {Close[0]:F2} (ArM).", "PULLBACK");
					}
					break;

				// PontoEngolfoTicks may be negative, which puts a long's retest trigger below
				// setupClose.
				case PullbackState.LongMarketTriggered:
					// Espera reteste
					double triggerLongPrice = setupClose + (PontoEngolfoTicks * tickSize);
					if (Close[0] >= triggerLongPrice)
					{
						// Blocks further detection and entries until OnExecutionUpdate sees the
						// fill, or OnOrderUpdate sees a rejection or cancellation.
						isOrderProcessing = true;
						SetProfitTarget("LongRespiro_M", CalculationMode.Ticks, TP);
						SetStopLoss("LongRespiro_M", CalculationMode.Ticks, SL, false);
						EnterLong(Lote, "LongRespiro_M");
						if (Position.MarketPosition == MarketPosition.Long)
						{
							currentSLPrice = Position.AveragePrice - SL * tickSize;
							currentTPPrice = Position.AveragePrice + TP * tickSize;
						}
						Log($"Ordem LONG a mercado executada no reteste em {Close[0]:F2} (ArM).", "TRADE");
						// The setup is cleared as soon as the order is sent, so the cancel rules
						// and the timer stop even before the fill.
						ResetPullbackState();
					}
					break;

				case PullbackState.WaitingShortMarket:
					// A short waits for a close at or above pullbackPrice, then in the next case
					// for a retest at or below setupClose minus PontoEngolfoTicks ticks.
					if (Close[0] >= pullbackPrice)
					{
						pullbackState = PullbackState.ShortMarketTriggered;
						Log($"SHORT pullback acionado em {Close[0]:F2} (ArM).", "PULLBACK");
					}
					break;

				case PullbackState.ShortMarketTriggered:
					double triggerShortPrice = setupClose - (PontoEngolfoTicks * tickSize);
					if (Close[0] <= triggerShortPrice)
					{
						isOrderProcessing = true;
						SetProfitTarget("ShortRespiro_M", CalculationMode.Ticks, TP);
						SetStopLoss("ShortRespiro_M", CalculationMode.Ticks, SL, false);
						EnterShort(Lote, "ShortRespiro_M");
						if (Position.MarketPosition == MarketPosition.Short)
						{
							currentSLPrice = Position.AveragePrice + SL * tickSize;
							currentTPPrice = Position.AveragePrice - TP * tickSize;
						}
						Log($"Ordem SHORT a mercado executada no reteste em {Close[0]:F2} (ArM).", "TRADE");
						ResetPullbackState();
					}
					break;
			}
		}
		
		/// <summary>
		/// Returns 1 when the upper wick (High - Close) is strictly less than PavioFechamento
		/// percent of the bar's range, and 0 otherwise. A zero-range bar gives 0, since 0 is not
		/// less than 0.
		/// </summary>
		private int CalcSombraFechamentoLong(int index)
		{
			double barSize = High[index] - Low[index];
			return (High[index] - Close[index]) < barSize * PavioFechamento / 100.0 ? 1 : 0;
		}

		/// <summary>
		/// Mirror for shorts: measures the lower wick Close - Low against the same percentage of
		/// the range.
		/// </summary>
		private int CalcSombraFechamentoShort(int index)
		{
			double barSize = High[index] - Low[index];
			return (Close[index] - Low[index]) < barSize * PavioFechamento / 100.0 ? 1 : 0;
		}
		
		// ================= UI: CRIAÇÃO DOS BOTÕES =================
        private void CreateOverlay()
        {
            // Returns when there is no chart or the canvas already exists, which makes repeated
            // queued calls from OnRender harmless.
            if (ChartControl == null || overlayCanvas != null) 
                return;

            // When called from the queued OnRender callback this runs at once on the UI thread, so
            // overlayCanvas is set before any later queued call checks it.
            SafeUI(() => // Usamos SafeUI para forçar o dispatcher
            {
                Log("Iniciando criação do overlay.", "DEBUG");

                // All positions below are pixel offsets from ButtonX/ButtonY. With the defaults
                // 100/100, the close button sits at (59, 65), 37 wide and 136 tall, spanning the
                // left edge of the four rows from the top break-even row down to the bottom one.
                overlayCanvas = new Canvas
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Background = Brushes.Transparent
                };
                // The maximum z-index keeps the canvas above the chart's own content.
                Panel.SetZIndex(overlayCanvas, int.MaxValue);
                if (!ChartControl.Children.Contains(overlayCanvas))
                    ChartControl.Children.Add(overlayCanvas);

                // Botões extras fixos
                flattenButtonSide = CreateButton("CloseX", 
                    ButtonX - 41, ButtonY - BUTTON_SPACING,
                    Brushes.DarkRed, FlattenButtonSide_Click, 37, 136,FontWeights.Heavy);
                overlayCanvas.Children.Add(flattenButtonSide);

                // Arm Market ("Arma Direto")
                armButton = CreateButton(
                    "Arma Direto",
                    ButtonX, ButtonY,
                    Brushes.SteelBlue, ArmButton_Click, BUTTON_WIDTH, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(armButton);

                // Arm Respiro Market (Label "Respiro Mkt")
                armRespiroMarketButton = CreateButton(
                    "Respiro Mkt",
                    ButtonX, ButtonY + BUTTON_SPACING,
                    Brushes.SteelBlue, ArmRespiroMarketButton_Click, BUTTON_WIDTH, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(armRespiroMarketButton);

                // Break Even (topo e baixo)
                breakButtonTop = CreateButton(
                    "B. Even",
                    ButtonX, ButtonY - BUTTON_SPACING, Brushes.MediumPurple,
                    BreakButtonTop_Click, 70, BUTTON_HEIGHT, FontWeights.Bold);
                // The top and bottom break-even buttons both call ApplyBreakEven; each has an A
                // toggle 70 pixels to its right, and both toggles share one flag.
                overlayCanvas.Children.Add(breakButtonTop);

                autoBreakEvenButtonTop = CreateButton(
                    "A",
                    ButtonX + 70, ButtonY - BUTTON_SPACING, Brushes.SlateGray,
                    AutoBreakEvenButton_Click, BUTTON_HEIGHT, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(autoBreakEvenButtonTop);

                // Botões manuais Buy/Sell (condicional com checkbox)
                if (EnableBuySellButtons)
                {
                    // Buy/Sell sit BUTTON_WIDTH plus BUTTON_SPACING (135 pixels) above ButtonY,
                    // and they exist only if EnableBuySellButtons was on when the overlay was
                    // built.
                    buyButton = CreateButton(
                        "Buy",
                        ButtonX - 10, ButtonY - BUTTON_WIDTH - BUTTON_SPACING,
                        Brushes.DarkGreen, BuyButton_Click, 80, BUTTON_HEIGHT, FontWeights.Bold);
                    overlayCanvas.Children.Add(buyButton);

                    sellButton = CreateButton(
                        "Sell",
                        ButtonX + 71, ButtonY - BUTTON_WIDTH - BUTTON_SPACING,
                        Brushes.DarkRed, SellButton_Click, 80, BUTTON_HEIGHT, FontWeights.Bold);
                    overlayCanvas.Children.Add(sellButton);
                }

                // The bottom row sits 70 pixels below ButtonY, directly under the respiro arm
                // button.
                breakButtonBottom = CreateButton(
                    "B. Even",
                    ButtonX, ButtonY + (BUTTON_HEIGHT + 40), Brushes.MediumPurple,
                    BreakButtonBottom_Click, 70, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(breakButtonBottom);

                autoBreakEvenButtonBottom = CreateButton(
                    "A",
                    ButtonX + 70, ButtonY + (BUTTON_HEIGHT + 40), Brushes.SlateGray,
                    AutoBreakEvenButton_Click, BUTTON_HEIGHT, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(autoBreakEvenButtonBottom);

                // TP/SL em colunas à direita
                double colX = ButtonX + (BUTTON_WIDTH + 5);
                // The preset column starts 105 pixels right of ButtonX. Its four rows line up with
                // the top break-even, arm, respiro and bottom break-even rows, and each label
                // shows that preset's TP/SL ticks.
                tpSlButton1 = CreateButton(
                    $"{TpButton1}/{SlButton1}",
                    colX, ButtonY - BUTTON_SPACING, Brushes.SeaGreen,
                    TpSlButton1_Click, 48, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(tpSlButton1);

                tpSlButton2 = CreateButton(
                    $"{TpButton2}/{SlButton2}",
                    colX, ButtonY, Brushes.SeaGreen,
                    TpSlButton2_Click, 48, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(tpSlButton2);

                tpSlButton3 = CreateButton(
                    $"{TpButton3}/{SlButton3}",
                    colX, ButtonY + BUTTON_SPACING, Brushes.SeaGreen,
                    TpSlButton3_Click, 48, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(tpSlButton3);

                tpSlButton4 = CreateButton(
                    $"{TpButton4}/{SlButton4}",
                    colX, ButtonY + (BUTTON_HEIGHT + 40), Brushes.SeaGreen,
                    TpSlButton4_Click, 48, BUTTON_HEIGHT, FontWeights.Bold);
                overlayCanvas.Children.Add(tpSlButton4);

                // Botões de SL+, SL-, TP+, TP-
                double baseX = ButtonX - BUTTON_SPACING, baseY = ButtonY + 104;
                // The adjustment row sits 104 pixels below ButtonY. Its four 47-wide buttons start
                // at ButtonX-41, +9, +60 and +108, and they are held only by the canvas, not by
                // fields.
                Button SlUp = CreateButton("+SL", baseX - 6, baseY, Brushes.DarkMagenta, SlUpButton_Click, 47, 29, FontWeights.Bold);
                overlayCanvas.Children.Add(SlUp);

                double slDownX = baseX - 4 + 48;
                Button SlDown = CreateButton("-SL", slDownX, baseY, Brushes.DarkMagenta, SlDownButton_Click, 47, 29, FontWeights.Bold);
                overlayCanvas.Children.Add(SlDown);

                double tpUpX = baseX + 96 - 1;
                Button TpUp = CreateButton("+TP", tpUpX, baseY, Brushes.DarkCyan, TpUpButton_Click, 47, 29, FontWeights.Bold);
                overlayCanvas.Children.Add(TpUp);

                Button TpDown = CreateButton("-TP", tpUpX + 48, baseY, Brushes.DarkCyan, TpDownButton_Click, 47, 29, FontWeights.Bold);
                overlayCanvas.Children.Add(TpDown);

                // ============= Label "Respiro" =============
                countdownText = new TextBlock
                {
                    Text = "",
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(150, 255, 165, 0)),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold
                };
                // The countdown label sits above the top break-even row and stays empty unless a
                // respiro setup is pending.
                Canvas.SetLeft(countdownText, ButtonX + 4);
                Canvas.SetTop(countdownText, ButtonY - BUTTON_SPACING - 22);
                overlayCanvas.Children.Add(countdownText);

                // ============= Bar Info Sample =============
                barInfoText = new TextBlock
                {
                    Text = "",
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold
                };
                Canvas.SetLeft(barInfoText, ButtonX - 10);
                Canvas.SetTop(barInfoText, ButtonY - BUTTON_SPACING - 40);
                overlayCanvas.Children.Add(barInfoText);

                // ============= Versão =============
                versionText = new TextBlock
                {
                    Text = VELVIMEXVersao,
                    Foreground = Brushes.LightGray,
                    Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold
                };
                Canvas.SetLeft(versionText, ButtonX - 10 - 5 + 10);
                Canvas.SetTop(versionText, ButtonY - BUTTON_SPACING - 60);
                overlayCanvas.Children.Add(versionText);

                // Destacar TP/SL
                UpdateTpSlButtonColors();
                // Destaque inicial nos botões e demais UI
                UpdateUI();
                // The UpdateUI call just above can be skipped by its 150 ms throttle;
                // UpdateBarInfoText has no throttle and fills the label with whatever the last
                // DetectSetup stored.
                UpdateBarInfoText();

                // Forçar atualização visual
                overlayCanvas.UpdateLayout();
                // Asks the chart to redraw so the new canvas shows without waiting for the next
                // data-driven render.
                ChartControl.InvalidateVisual(); // Força o chart a renderizar

                Log("Overlay criado com sucesso.", "DEBUG");
            });
        }

        /// <summary>
        /// Builds a fixed-size button: Min and Max width and height equal the requested size, so
        /// the chart layout cannot stretch or shrink it. It then places the button on the canvas
        /// and wires the click handler.
        /// </summary>
        private Button CreateButton(string content, double x, double y, Brush background,
            RoutedEventHandler clickHandler, double width = BUTTON_WIDTH, double height = BUTTON_HEIGHT, 
            FontWeight? fontWeight = null)
        {
            Button button = new Button
            {
                Content = content,
                Width = width,
                Height = height,
                MinWidth = width,
                MaxWidth = width,
                MinHeight = height,
                MaxHeight = height,
                Padding = new Thickness(0),
                Background = background,
                Foreground = Brushes.White,
                FontWeight = fontWeight ?? FontWeights.Normal,
                FontSize = 12
            };
            Canvas.SetLeft(button, x);
            Canvas.SetTop(button, y);
            button.Click += clickHandler;
            Log($"Botão '{content}' criado em X={x}, Y={y}", "DEBUG");
            return button;
        }

        /// <summary>
        /// Detaches and empties the canvas and nulls the stored button fields, so later UpdateUI
        /// and color updates skip them through their null checks.
        /// </summary>
        private void RemoveOverlay()
        {
            if (ChartControl == null || overlayCanvas == null) 
                return;

            SafeUI(() =>
            {
                Log("Removendo overlay.", "DEBUG");
                if (ChartControl.Children.Contains(overlayCanvas))
                    ChartControl.Children.Remove(overlayCanvas);

                overlayCanvas.Children.Clear();
                overlayCanvas = null;

                armButton = armRespiroMarketButton = null;
                breakButtonTop = breakButtonBottom = null;
                flattenButtonSide = null;
                tpSlButton1 = tpSlButton2 = tpSlButton3 = tpSlButton4 = null;
                autoBreakEvenButtonTop = autoBreakEvenButtonBottom = null;
                buyButton = sellButton = null;
                Log("Overlay removido com sucesso.", "DEBUG");
            });
        }

        /// <summary>
        /// Refuses while a position is open. ResetPullbackState drops any pending respiro setup, so
        /// only one mode is active at a time.
        /// </summary>
        private void ArmButton_Click(object sender, RoutedEventArgs e)
        {
            if (Position.MarketPosition != MarketPosition.Flat)
            {
                Log("Não é possível armar a estratégia (Market): já existe uma posição aberta.", "CONFIG");
                return;
            }
            currentEntryMode = EntryMode.ImmediateMarket;
            ResetPullbackState();
            UpdateInterface();
            Log("Estratégia imediata armada (Market).", "CONFIG");
        }

        /// <summary>
        /// Same guard and reset as the direct arm, selecting the pullback-and-retest mode for the
        /// next evaluated bar.
        /// </summary>
        private void ArmRespiroMarketButton_Click(object sender, RoutedEventArgs e)
        {
            if (Position.MarketPosition != MarketPosition.Flat)
            {
                Log("Não é possível armar a estratégia (Respiro Mkt): já existe uma posição aberta.", "CONFIG");
                return;
            }
            currentEntryMode = EntryMode.RespiroMarket;
            ResetPullbackState();
            UpdateInterface();
            Log("Estratégia de Respiro (ArM) armada.", "CONFIG");
        }

        /// <summary>
        /// Button n selects zero-based preset index n-1.
        /// </summary>
        private void TpSlButton1_Click(object sender, RoutedEventArgs e) { SetTpSl(0); }
        private void TpSlButton2_Click(object sender, RoutedEventArgs e) { SetTpSl(1); }
        private void TpSlButton3_Click(object sender, RoutedEventArgs e) { SetTpSl(2); }
        private void TpSlButton4_Click(object sender, RoutedEventArgs e) { SetTpSl(3); }

        /// <summary>
        /// Changes only the tick values used by later entries; the orders of an open position are
        /// not touched. It applies the same half-TP cap on BreakEvenTicks as Configure.
        /// </summary>
        private void SetTpSl(int index)
        {
            selectedTpSlIndex = index;
            TP = tpLevels[index];
            SL = slLevels[index];
            int maxBE = (int)(TP * 0.5);
            if (BreakEvenTicks > maxBE)
            {
                Log($"BreakEvenTicks ({BreakEvenTicks}) excede 50% do novo TP ({TP}). Ajustando para {maxBE}.", "WARNING");
                BreakEvenTicks = maxBE;
            }
            UpdateTpSlButtonColors();
            Log($"TP/SL selecionado: {TP}/{SL} (índice {selectedTpSlIndex})", "CONFIG");
        }

        /// <summary>
        /// Both A buttons call this, so either one toggles the shared flag and recolors both.
        /// </summary>
        private void AutoBreakEvenButton_Click(object sender, RoutedEventArgs e)
        {
            isAutoBreakEvenActive = !isAutoBreakEvenActive;
            UpdateUI();
            Log("Auto Break Even " + (isAutoBreakEvenActive ? "ativado" : "desativado"), "CONFIG");
        }

        /// <summary>
        /// Moves the absolute target MoveTpSlTicks further into profit for the side held (up for a
        /// long, down for a short), then resends target and stop. When flat, the price is unchanged
        /// and AtualizaTPStop_Absolute does nothing.
        /// </summary>
        private void TpUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (Position.MarketPosition == MarketPosition.Long)
                currentTPPrice += MoveTpSlTicks * tickSize;
            else if (Position.MarketPosition == MarketPosition.Short)
                currentTPPrice -= MoveTpSlTicks * tickSize;
            AtualizaTPStop_Absolute();
        }

        /// <summary>
        /// Pulls the target back toward the entry by MoveTpSlTicks: down for a long, up for a
        /// short.
        /// </summary>
        private void TpDownButton_Click(object sender, RoutedEventArgs e)
        {
            if (Position.MarketPosition == MarketPosition.Long)
                currentTPPrice -= MoveTpSlTicks * tickSize;
            else if (Position.MarketPosition == MarketPosition.Short)
                currentTPPrice += MoveTpSlTicks * tickSize;
            AtualizaTPStop_Absolute();
        }

        private void SlUpButton_Click(object sender, RoutedEventArgs e)
        {
            // Manually moving the stop turns auto break-even off, so the next tick does not
            // overwrite the chosen stop.
            isAutoBreakEvenActive = false;
            UpdateUI();
            // +SL moves the stop toward the market (up for a long, down for a short). With the
            // default 2 ticks at 0.25, each click moves it 0.5.
            if (Position.MarketPosition == MarketPosition.Long)
                currentSLPrice += MoveTpSlTicks * tickSize;
            else if (Position.MarketPosition == MarketPosition.Short)
                currentSLPrice -= MoveTpSlTicks * tickSize;
            AtualizaTPStop_Absolute();
        }

        /// <summary>
        /// -SL moves the stop away from the market by MoveTpSlTicks and, like +SL, turns auto
        /// break-even off first.
        /// </summary>
        private void SlDownButton_Click(object sender, RoutedEventArgs e)
        {
            isAutoBreakEvenActive = false;
            UpdateUI();
            if (Position.MarketPosition == MarketPosition.Long)
                currentSLPrice -= MoveTpSlTicks * tickSize;
            else if (Position.MarketPosition == MarketPosition.Short)
                currentSLPrice += MoveTpSlTicks * tickSize;
            AtualizaTPStop_Absolute();
        }
		
        /// <summary>
        /// A manual market entry that uses the LongEntry signal name, so the break-even, adjustment
        /// and flatten code covers it. It also clears any armed mode and pending respiro setup.
        /// </summary>
        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            if (Position.MarketPosition != MarketPosition.Flat)
            {
                Log("Não é possível entrar em uma posição LONG: já existe uma posição aberta.", "CONFIG");
                return;
            }
            isOrderProcessing = true;
            SetProfitTarget("LongEntry", CalculationMode.Ticks, TP);
            SetStopLoss("LongEntry", CalculationMode.Ticks, SL, false);
            EnterLong(Lote, "LongEntry");
            if (Position.MarketPosition == MarketPosition.Long)
            {
                currentSLPrice = Position.AveragePrice - SL * tickSize;
                currentTPPrice = Position.AveragePrice + TP * tickSize;
            }
            Log("Ordem LONG executada (market direto).", "TRADE");
            isOrderProcessing = false;
            currentEntryMode = EntryMode.None;
            ResetPullbackState();
            UpdateInterface();
        }

        /// <summary>
        /// Short counterpart of the Buy button, using the ShortEntry signal name and mirrored stop
        /// and target prices.
        /// </summary>
        private void SellButton_Click(object sender, RoutedEventArgs e)
        {
            if (Position.MarketPosition != MarketPosition.Flat)
            {
                Log("Não é possível entrar em uma posição SHORT: já existe uma posição aberta.", "CONFIG");
                return;
            }
            isOrderProcessing = true;
            SetProfitTarget("ShortEntry", CalculationMode.Ticks, TP);
            SetStopLoss("ShortEntry", CalculationMode.Ticks, SL, false);
            EnterShort(Lote, "ShortEntry");
            if (Position.MarketPosition == MarketPosition.Short)
            {
                currentSLPrice = Position.AveragePrice + SL * tickSize;
                currentTPPrice = Position.AveragePrice - TP * tickSize;
            }
            Log("Ordem SHORT executada (market direto).", "TRADE");
            isOrderProcessing = false;
            currentEntryMode = EntryMode.None;
            ResetPullbackState();
            UpdateInterface();
        }
		
		// ================= UI Info =================
        private void UpdateBarInfoText()
        {
            SafeUI(() =>
            {
                // Wick as a share of the range; a zero-size bar shows 0% instead of dividing by
                // zero. Example: bar 12 and wick 1.5 show 12.5%.
                double wickPercent = lastBarSize > 0 ? (lastWickSize / lastBarSize * 100.0) : 0;
                if (barInfoText != null)
                {
                    barInfoText.Text = $"Bar: {lastBarSize:F2} Pav: {lastWickSize:F2} ({wickPercent:F1}%)";
                }
                else
                {
                    Log("barInfoText é nulo ao tentar atualizar.", "ERROR");
                }
            });
        }

        private void UpdateTpSlButtonColors()
        {
            // Magenta marks the selected preset and all other buttons return to SeaGreen; button n
            // matches index n-1.
            SafeUI(() =>
            {
                if (tpSlButton1 != null)
                    tpSlButton1.Background = (selectedTpSlIndex == 0) ? Brushes.Magenta : Brushes.SeaGreen;
                if (tpSlButton2 != null)
                    tpSlButton2.Background = (selectedTpSlIndex == 1) ? Brushes.Magenta : Brushes.SeaGreen;
                if (tpSlButton3 != null)
                    tpSlButton3.Background = (selectedTpSlIndex == 2) ? Brushes.Magenta : Brushes.SeaGreen;
                if (tpSlButton4 != null)
                    tpSlButton4.Background = (selectedTpSlIndex == 3) ? Brushes.Magenta : Brushes.SeaGreen;
            });
        }

        // ------------------------------------------
        // Reset do estado de pullback
        // ------------------------------------------
        private void ResetPullbackState()
        {
            // Clears the pending respiro setup. Setting the stored prices to 0 also switches off
            // the cancel rules gated on forceBarRange, and clearing the timer blanks the
            // countdown.
            pullbackState = PullbackState.None;
            setupClose = pullbackPrice = forceBarHigh = forceBarLow = forceBarRange = 0;
            respiroStartTime = null;
            UpdateUI();
        }

        /// <summary>
        /// Forwards to UpdateUI, so it is subject to the same throttle.
        /// </summary>
        private void UpdateInterface()
        {
            UpdateUI();
        }

        /// <summary>
        /// Refreshes the countdown, the arm buttons and the auto break-even colors at most once per
        /// 150 ms. A call inside that window is dropped rather than deferred, so the display
        /// catches up on the next call after it, typically the next tick.
        /// </summary>
        private void UpdateUI()
        {
            // Throttle para evitar chamadas redundantes 
            if ((DateTime.Now - lastUIUpdate).TotalMilliseconds < 150) // ~6 FPS
                return;

            SafeUI(() =>
            {
                // Atualiza o contador de respiro
                if (countdownText != null)
                {
                    string timerStr = "";
                    if (respiroStartTime.HasValue)
                    {
                        TimeSpan elapsed = DateTime.Now - respiroStartTime.Value;
						// The countdown is blank once the time has passed, even before OnBarUpdate
						// disarms on the next tick.
						if (elapsed.TotalSeconds < TempoMaxRespiro) 
						{
							// Example: TempoMaxRespiro 8 with 2.6 s elapsed leaves 5.4, which the
							// "0" format rounds and shows as "Resp: 5 s".
							double secLeft = TempoMaxRespiro - elapsed.TotalSeconds;
							timerStr = $"Resp: {secLeft:0} s";
						}
                    }
                    countdownText.Text = timerStr;
                }
                // Atualiza botões Arm
                if (armButton != null)
                {
                    // Green with the "Arm" label while direct mode is armed, blue otherwise.
                    armButton.Content = (currentEntryMode == EntryMode.ImmediateMarket) ? "Arm Direto" : "Arma Direto";
                    armButton.Background = (currentEntryMode == EntryMode.ImmediateMarket)
                                                ? Brushes.MediumSeaGreen
                                                : Brushes.SteelBlue;
                }
                if (armRespiroMarketButton != null)
                {
                    armRespiroMarketButton.Content = (currentEntryMode == EntryMode.RespiroMarket) ? "Arm RespMkt" : "Respiro Mkt";
                    // Goldenrod while a respiro setup is pending takes precedence over the green
                    // armed color.
                    if (pullbackState == PullbackState.WaitingLongMarket ||
                        pullbackState == PullbackState.WaitingShortMarket ||
                        pullbackState == PullbackState.LongMarketTriggered ||
                        pullbackState == PullbackState.ShortMarketTriggered)
                    {
                        armRespiroMarketButton.Background = Brushes.Goldenrod;
                    }
                    else if (currentEntryMode == EntryMode.RespiroMarket)
                    {
                        armRespiroMarketButton.Background = Brushes.MediumSeaGreen;
                    }
                    else
                    {
                        armRespiroMarketButton.Background = Brushes.SteelBlue;
                    }
                }
                // Atualiza cores dos botões AutoBE
                Brush autoBreakEvenBrush = isAutoBreakEvenActive ? Brushes.Cyan : Brushes.SlateGray;
                if (autoBreakEvenButtonTop != null)
                    autoBreakEvenButtonTop.Background = autoBreakEvenBrush;
                if (autoBreakEvenButtonBottom != null)
                    autoBreakEvenButtonBottom.Background = autoBreakEvenBrush;
            });

            // The timestamp is taken even when SafeUI dropped the work for lack of a chart.
            lastUIUpdate = DateTime.Now;
        }

        private void FlattenButtonSide_Click(object sender, RoutedEventArgs e) => FlattenAllAndDisarm();

        /// <summary>
        /// Cancels each order on the account for this instrument that is not cancelled, filled or
        /// rejected. It then exits both entry signal names of the held side, since the position may
        /// come from either, and finally disarms and clears any pending setup.
        /// </summary>
        private void FlattenAllAndDisarm()
        {
            foreach (Order order in Account.Orders)
            {
                if (order.Instrument == Instrument &&
                    order.OrderState != OrderState.Cancelled &&
                    order.OrderState != OrderState.Filled &&
                    order.OrderState != OrderState.Rejected)
                {
                    CancelOrder(order);
                    Log($"Cancelando ordem pendente: {order.Name}, State={order.OrderState}", "FLATTEN");
                }
            }
            if (Position.MarketPosition == MarketPosition.Long)
            {
                ExitLong("CloseLong", "LongEntry");
                ExitLong("CloseLong", "LongRespiro_M");
                Log("Fechando posição LONG.", "FLATTEN");
            }
            else if (Position.MarketPosition == MarketPosition.Short)
            {
                ExitShort("CloseShort", "ShortEntry");
                ExitShort("CloseShort", "ShortRespiro_M");
                Log("Fechando posição SHORT.", "FLATTEN");
            }
            else
            {
                Log("Nenhuma posição aberta. Apenas desarmando.", "FLATTEN");
            }
            currentEntryMode = EntryMode.None;
            ResetPullbackState();
            UpdateInterface();
        }

        private void BreakButtonTop_Click(object sender, RoutedEventArgs e) => ApplyBreakEven();
        private void BreakButtonBottom_Click(object sender, RoutedEventArgs e) => ApplyBreakEven();

        private void ApplyBreakEven()
        {
            // Requires a positive bid. A long needs the bid beyond the break-even level, so the
            // new stop lands below the market. Example: average 18000, BreakEvenTicks 2 and tick
            // 0.25 give 18000.50, which is set only while the bid is above it.
            if (GetCurrentBid() <= 0)
            {
                Log("Erro: GetCurrentBid retornou valor inválido.", "ERROR");
                return;
            }
            if (Position.MarketPosition == MarketPosition.Long)
            {
                if (GetCurrentBid() > Position.AveragePrice + BreakEvenTicks * tickSize)
                {
                    double bePrice = Position.AveragePrice + BreakEvenTicks * tickSize;
                    // Both long signal names get the stop, since only one of them will have an
                    // open entry.
                    SetStopLoss("LongEntry", CalculationMode.Price, bePrice, false);
                    SetStopLoss("LongRespiro_M", CalculationMode.Price, bePrice, false);
                    currentSLPrice = bePrice;
                    Log($"Stop puxado para BE+{BreakEvenTicks} (LONG). Novo SL = {bePrice:F2}", "BREAK");
                }
                else
                {
                    Log("Não é possível mover Stop para BE: operação não está em lucro (LONG).", "BREAK");
                }
            }
            else if (Position.MarketPosition == MarketPosition.Short)
            {
                // A short uses the ask and needs it below the average price minus BreakEvenTicks
                // ticks.
                if (GetCurrentAsk() < Position.AveragePrice - BreakEvenTicks * tickSize)
                {
                    double bePrice = Position.AveragePrice - BreakEvenTicks * tickSize;
                    SetStopLoss("ShortEntry", CalculationMode.Price, bePrice, false);
                    SetStopLoss("ShortRespiro_M", CalculationMode.Price, bePrice, false);
                    currentSLPrice = bePrice;
                    Log($"Stop puxado para BE+{BreakEvenTicks} (SHORT). Novo SL = {bePrice:F2}", "BREAK");
                }
                else
                {
                    Log("Não é possível mover Stop para BE: operação não está em lucro (SHORT).", "BREAK");
                }
            }
            else
            {
                Log("Não há posição aberta para mover Stop.", "BREAK");
            }
        }

        /// <summary>
        /// Pushes the stored absolute prices in Price mode to both signal names of the held side;
        /// when flat it does nothing.
        /// </summary>
        private void AtualizaTPStop_Absolute()
        {
            if (Position.MarketPosition == MarketPosition.Long)
            {
                SetProfitTarget("LongEntry", CalculationMode.Price, currentTPPrice);
                SetProfitTarget("LongRespiro_M", CalculationMode.Price, currentTPPrice);
                SetStopLoss("LongEntry", CalculationMode.Price, currentSLPrice, false);
                SetStopLoss("LongRespiro_M", CalculationMode.Price, currentSLPrice, false);
                return;
            }
            if (Position.MarketPosition == MarketPosition.Short)
            {
                SetProfitTarget("ShortEntry", CalculationMode.Price, currentTPPrice);
                SetProfitTarget("ShortRespiro_M", CalculationMode.Price, currentTPPrice);
                SetStopLoss("ShortEntry", CalculationMode.Price, currentSLPrice, false);
                SetStopLoss("ShortRespiro_M", CalculationMode.Price, currentSLPrice, false);
                return;
            }
        }

        /// <summary>
        /// On each execution of an entry order, recomputes the stored stop and target from the
        /// position's average price and the current TP/SL ticks. This overwrites any earlier manual
        /// moves of the stored prices.
        /// </summary>
        protected override void OnExecutionUpdate(Execution execution, string executionId, double price,
            int quantity, MarketPosition marketPosition, string orderId, DateTime time)
        {
            if(execution.Order != null)
            {
                if((execution.Order.Name == "LongEntry" || execution.Order.Name == "LongRespiro_M") 
                    && marketPosition == MarketPosition.Long)
                {
                    currentSLPrice = Position.AveragePrice - SL * tickSize;
                    currentTPPrice = Position.AveragePrice + TP * tickSize;
                    Log($"Atualizado LONG: SL={currentSLPrice:F2} TP={currentTPPrice:F2}", "EXEC");
                    // The flag is cleared on a full fill, so partial fills keep detection
                    // blocked.
                    if(execution.Order.OrderState == OrderState.Filled)
                    {
                        isOrderProcessing = false;
                        Log("isOrderProcessing resetado para FALSE após execução LONG!", "EXEC");
                    }
                }
                if((execution.Order.Name == "ShortEntry" || execution.Order.Name == "ShortRespiro_M") 
                    && marketPosition == MarketPosition.Short)
                {
                    currentSLPrice = Position.AveragePrice + SL * tickSize;
                    currentTPPrice = Position.AveragePrice - TP * tickSize;
                    Log($"Atualizado SHORT: SL={currentSLPrice:F2} TP={currentTPPrice:F2}", "EXEC");
                    if(execution.Order.OrderState == OrderState.Filled)
                    {
                        isOrderProcessing = false;
                        Log("isOrderProcessing resetado para FALSE após execução SHORT!", "EXEC");
                    }
                }
            }
        }

        /// <summary>
        /// Logs only the bracket orders with these names. A rejected or cancelled entry clears
        /// isOrderProcessing, so detection and pullback entries can resume.
        /// </summary>
        protected override void OnOrderUpdate(Order order, double limitPrice, double stopPrice,
            int quantity, int filled, double averageFillPrice, OrderState orderState, DateTime time, 
            ErrorCode error, string comment)
        {
            if(order.Name == "LongStopLoss" || order.Name == "LongProfitTarget" ||
               order.Name == "ShortStopLoss" || order.Name == "ShortProfitTarget")
            {
                Log($"{order.Name} => Estado: {orderState}, Limit={limitPrice}, Stop={stopPrice}", "ORDER");
            }
            if ((orderState == OrderState.Rejected || orderState == OrderState.Cancelled) &&
                (order.Name == "LongEntry" || order.Name == "LongRespiro_M" || order.Name == "ShortEntry" || order.Name == "ShortRespiro_M"))
                isOrderProcessing = false;
        }

		/// <summary>
		/// Prefixes each message with LOG_PREFIX and its level; DEBUG-level messages print only
		/// when DEBUG is true.
		/// </summary>
		private void Log(string msg, string lvl = "INFO")
		{
			if (lvl != "DEBUG" || DEBUG)
				Print($"{LOG_PREFIX}[{lvl}] {msg}");
		}

		/// <summary>
		/// True in the waiting phase, before price has pulled back to pullbackPrice.
		/// </summary>
		private bool IsRespiroActive()
		{
			return pullbackState == PullbackState.WaitingLongMarket ||
				pullbackState == PullbackState.WaitingShortMarket;
		}

		/// <summary>
		/// True after the pullback, while waiting for the retest.
		/// </summary>
		private bool IsRespiroTriggered()
		{
			return pullbackState == PullbackState.LongMarketTriggered ||
				pullbackState == PullbackState.ShortMarketTriggered;
		}

		/// <summary>
		/// Writes the index as plain text to a fixed file name in the platform's user data folder.
		/// All instances share that file, so the last to terminate sets the value; errors are
		/// logged, not thrown.
		/// </summary>
		private void SaveTpSlIndex()
		{
			try {
				string filePath = Path.Combine(Globals.UserDataDir, "DraleDor_TpSlIndex.txt");
				File.WriteAllText(filePath, savedTpSlIndex.ToString());
				Log($"Salvando índice TP/SL em arquivo: {savedTpSlIndex}", "DEBUG");
			}
			catch (Exception ex) {
				Log($"Erro ao salvar índice TP/SL em arquivo: {ex.Message}", "ERROR");
			}
		}

		/// <summary>
		/// Leaves savedTpSlIndex at its current value when the file is missing, unparsable or
		/// unreadable; errors are logged, not thrown.
		/// </summary>
		private void LoadTpSlIndex()
		{
			try {
				string filePath = Path.Combine(Globals.UserDataDir, "DraleDor_TpSlIndex.txt");
				if (File.Exists(filePath)) {
					string content = File.ReadAllText(filePath);
					if (int.TryParse(content, out int index)) {
						savedTpSlIndex = index;
						Log($"Carregando índice TP/SL do arquivo: {savedTpSlIndex}", "DEBUG");
					} else {
						Log("Conteúdo do arquivo de índice TP/SL inválido. Usando valor padrão.", "WARNING");
					}
				} else {
					Log("Arquivo de índice TP/SL não encontrado. Usando valor padrão.", "DEBUG");
				}
			}
			catch (Exception ex) {
				Log($"Erro ao carregar índice TP/SL do arquivo: {ex.Message}", "ERROR");
			}
		}

        /// <summary>
        /// Runs the action at once when already on the chart's UI thread; otherwise queues it at
        /// Background priority and returns without waiting. With no chart, the action is dropped.
        /// </summary>
        private void SafeUI(System.Action a)
        {
            if (ChartControl == null)
                return;
            if (ChartControl.Dispatcher.CheckAccess())
                a();
            else
                ChartControl.Dispatcher.InvokeAsync(a, DispatcherPriority.Background);
        }

		#region Properties
		/// <summary>
		/// Contracts per entry, also copied into DefaultQuantity.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1, int.MaxValue)]
		[Display(Name = "Lote", Order = 1, GroupName = "1. Lote")]
		public int Lote { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Ativar Botões Manuais Buy/Sell", Order = 2, GroupName = "1. Lote")]
		public bool EnableBuySellButtons { get; set; }

		/// <summary>
		/// Hidden from the property grid and set from the presets; both setters clamp to at least 1
		/// tick.
		/// </summary>
		[Browsable(false)]
		public int TP
		{
			get { return tp; }
			set { tp = Math.Max(1, value); }
		}

		[Browsable(false)]
		public int SL
		{
			get { return sl; }
			set { sl = Math.Max(1, value); }
		}

		/// <summary>
		/// Preset ticks for the buttons; the range attribute keeps each at 10 or more.
		/// </summary>
		[NinjaScriptProperty]
		[Range(10, int.MaxValue)]
		[Display(Name = "TP/SL Button 1 TP", Order = 3, GroupName = "2. TP/SL Settings Ticks")]
		public int TpButton1 { get; set; }

		[NinjaScriptProperty]
		[Range(10, int.MaxValue)]
		[Display(Name = "TP/SL Button 1 SL", Order = 4, GroupName = "2. TP/SL Settings Ticks")]
		public int SlButton1 { get; set; }

		[NinjaScriptProperty]
		[Range(10, int.MaxValue)]
		[Display(Name = "TP/SL Button 2 TP", Order = 5, GroupName = "2. TP/SL Settings Ticks")]
		public int TpButton2 { get; set; }

		[NinjaScriptProperty]
		[Range(10, int.MaxValue)]
		[Display(Name = "TP/SL Button 2 SL", Order = 6, GroupName = "2. TP/SL Settings Ticks")]
		public int SlButton2 { get; set; }

		[NinjaScriptProperty]
		[Range(10, int.MaxValue)]
		[Display(Name = "TP/SL Button 3 TP", Order = 7, GroupName = "2. TP/SL Settings Ticks")]
		public int TpButton3 { get; set; }

		[NinjaScriptProperty]
		[Range(10, int.MaxValue)]
		[Display(Name = "TP/SL Button 3 SL", Order = 8, GroupName = "2. TP/SL Settings Ticks")]
		public int SlButton3 { get; set; }

		[NinjaScriptProperty]
		[Range(10, int.MaxValue)]
		[Display(Name = "TP/SL Button 4 TP", Order = 9, GroupName = "2. TP/SL Settings Ticks")]
		public int TpButton4 { get; set; }

		[NinjaScriptProperty]
		[Range(10, int.MaxValue)]
		[Display(Name = "TP/SL Button 4 SL", Order = 10, GroupName = "2. TP/SL Settings Ticks")]
		public int SlButton4 { get; set; }

		/// <summary>
		/// Ticks moved per click of the +/- TP and SL buttons.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1, 100)]
		[Display(Name = "Move TP/SL Ticks", Order = 11, GroupName = "2. TP/SL Settings Ticks")]
		public int MoveTpSlTicks { get; set; }

		/// <summary>
		/// Minimum setup range in price points, compared directly with High-Low; the setter floors
		/// it at 1.0.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1.0, double.MaxValue)]
		[Display(Name = "Tamanho Mínimo Barra (pontos)", Order = 1, GroupName = "3. Configurações")]
		public double TamanhoBarra
		{
			get { return tamanhoBarra; }
			set { tamanhoBarra = Math.Max(1.0, value); }
		}

		/// <summary>
		/// Maximum closing wick as a percent of the bar's range; the setter floors it at 1.0.
		/// </summary>
		[NinjaScriptProperty]
		[Range(2.0, double.MaxValue)]
		[Display(Name = "Pavio Tamanho Máximo %", Order = 2, GroupName = "3. Configurações")]
		public double PavioFechamento
		{
			get { return pavioFechamento; }
			set { pavioFechamento = Math.Max(1.0, value); }
		}

		/// <summary>
		/// Offset of the retest trigger from setupClose in ticks; positive values put it past the
		/// close in the trade's direction.
		/// </summary>
		[NinjaScriptProperty]
		[Range(int.MinValue, int.MaxValue)]
		[Display(Name = "Ponto do Engolfo em Ticks", Order = 3, GroupName = "3. Configurações")]
		public int PontoEngolfoTicks { get; set; }

		/// <summary>
		/// Pullback depth in ticks from setupClose; the setter floors it at 1.
		/// </summary>
		[NinjaScriptProperty]
		[Range(4, int.MaxValue)]
		[Display(Name = "Tamanho do Respiro (Ticks)", Order = 4, GroupName = "3. Configurações")]
		public int RespiroTicks
		{
			get { return respiroTicks; }
			set { respiroTicks = Math.Max(1, value); }
		}

		/// <summary>
		/// Respiro wait limit in seconds, checked against wall-clock time.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1, 59)]
		[Display(Name = "Tempo Máximo Respiro (segundos)", Order = 5, GroupName = "3. Configurações")]
		public int TempoMaxRespiro { get; set; }

		/// <summary>
		/// Pullback depth limit as a percent of the setup bar's range.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1.0, 100.0)]
		[Display(Name = "Max Respiro (%) / Tamanho Barra", Order = 6, GroupName = "3. Configurações")]
		public double MaxRespiroPercent { get; set; }

		/// <summary>
		/// Limit on the move from setupClose toward the target, as a percent of the TP distance.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1.0, 100.0)]
		[Display(Name = "Maximo Avanço (%) em relação o TP", Order = 7, GroupName = "3. Configurações")]
		public double MaxTPAdvancePercent { get; set; }

		/// <summary>
		/// Share of the distance to the target that must be covered before auto break-even moves
		/// the stop.
		/// </summary>
		[NinjaScriptProperty]
		[Range(50.0, 99.0)]
		[Display(Name = "Auto BreakEven Ativa (%) - Minimo 50%", Order = 8, GroupName = "3. Configurações")]
		public double AutoBreakEvenTriggerPercent { get; set; }

		/// <summary>
		/// Ticks beyond the average price for the break-even stop; it can be lowered at run time by
		/// the half-TP cap.
		/// </summary>
		[NinjaScriptProperty]
		[Range(0, int.MaxValue)]
		[Display(Name = "Break Even Ticks", Order = 9, GroupName = "3. Configurações")]
		public int BreakEvenTicks { get; set; }

		/// <summary>
		/// Pixel anchor from which every overlay control is offset.
		/// </summary>
		[NinjaScriptProperty]
		[Range(0, 3000)]
		[Display(Name = "Coordenada X", Order = 1, GroupName = "4. Overlay Settings")]
		public double ButtonX { get; set; }

		[NinjaScriptProperty]
		[Range(0, 3000)]
		[Display(Name = "Coordenada Y", Order = 2, GroupName = "4. Overlay Settings")]
		public double ButtonY { get; set; }
		#endregion
	}
}
