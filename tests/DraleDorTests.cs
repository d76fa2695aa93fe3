/*
 * Runs the DraleDor strategy against the stubbed host, sending console output into a StringWriter
 * and pointing the user data folder at a new temporary directory for each test. Configured walks
 * SetDefaults and then Configure by hand, so every test except the first skips Start and its
 * refused licence. Tests then feed bars, stops and entries through the host's calls and check the
 * printed lines. An index file written before Configure is what the strategy restores as its
 * preset.
 */
using System;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Strategies.IxnoTix_Tools;
using Xunit;

// The tests begin behind the licence: they drive SetState and the host's per-bar step themselves.
public class DraleDorTests : IDisposable
{
	private readonly StringWriter output = new StringWriter();
	private readonly TextWriter console = Console.Out;

	public DraleDorTests()
	{
		Console.SetOut(output);
		// Each test gets its own folder, so an index file saved by one test never reaches another.
		Globals.UserDataDir = Directory.CreateTempSubdirectory("draledor").FullName;
	}

	public void Dispose()
	{
		Console.SetOut(console);
		Directory.Delete(Globals.UserDataDir, true);
	}

	private static Instrument Contract(string fullName)
	{
		var instrument = new Instrument { FullName = fullName };
		instrument.MasterInstrument.TickSize = 0.25;
		return instrument;
	}

	private static DraleDor Configured(string fullName, int? breakEvenTicks = null)
	{
		var strategy = new DraleDor { Instrument = Contract(fullName), IsEnabled = true };
		strategy.SetState(State.SetDefaults);
		// The override goes between the two states so that Configure sees it; null keeps the value
		// SetDefaults gave.
		strategy.BreakEvenTicks = breakEvenTicks ?? strategy.BreakEvenTicks;
		strategy.SetState(State.Configure);
		return strategy;
	}

	private void SaveIndexFile(string content) =>
		File.WriteAllText(Path.Combine(Globals.UserDataDir, "DraleDor_TpSlIndex.txt"), content);

	[Fact]
	public void StartStopsAtTheRefusedLicence()
	{
		var strategy = new DraleDor();

		Assert.False(strategy.Start(Contract("NQ 03-27"), new[] { (100.0, 101.0, 99.0, 100.0) }));
		Assert.Equal(0, strategy.TP);
		Assert.Equal(-1, strategy.CurrentBar);
		Assert.Contains("Licence refused", output.ToString());
	}

	[Fact]
	public void ConfigureTradesOnlyTheNasdaqAndGoldRoots()
	{
		Assert.False(Configured("ES 03-27").IsEnabled);
		Assert.True(Configured("MGC 02-27").IsEnabled);
	}

	[Fact]
	public void ConfigureRestoresTheSavedPresetAndCapsBreakEven()
	{
		SaveIndexFile("3");

		var strategy = Configured("NQ 03-27", breakEvenTicks: 40);

		// Preset 3 gives 60 ticks each way, and a break-even of 40 comes back as 30.
		Assert.Equal((60, 60, 30), (strategy.TP, strategy.SL, strategy.BreakEvenTicks));
	}

	[Theory]
	[InlineData(null)]
	[InlineData("three")]
	public void ConfigureFallsBackToPresetOne(string content)
	{
		if (content != null)
			SaveIndexFile(content);

		var strategy = Configured("NQ 03-27");

		Assert.Equal((40, 40), (strategy.TP, strategy.SL));
	}

	[Fact]
	public void FillsSetStopAndTargetFromTheAverageFill()
	{
		var strategy = Configured("NQ 03-27");
		strategy.AddBar(100, 100, 100, 100);
		strategy.SetStopLoss("LongEntry", CalculationMode.Ticks, strategy.SL, false);

		strategy.EnterLong(1, "LongEntry");
		// With a tick of 0.25, 40 ticks is 10 points, so the fill at 100 puts the stop at 90 and
		// the target at 110.
		Assert.Contains("SL=90.00 TP=110.00", output.ToString());
		Assert.Contains("isOrderProcessing resetado para FALSE após execução LONG", output.ToString());
		Assert.Contains("LongStopLoss => Estado: Working, Limit=0, Stop=90", output.ToString());

		strategy.ExitLong("CloseLong", "LongEntry");
		strategy.EnterShort(1, "ShortEntry");
		Assert.Contains("SL=110.00 TP=90.00", output.ToString());
	}

	[Fact]
	public void LogPrefixesItsLinesAndHoldsBackDebugLines()
	{
		Configured("ES 03-27");
		Configured("NQ 03-27");

		var logged = output.ToString().Split(Environment.NewLine).Where(line => line.StartsWith("[VELVIMEX]"));
		Assert.StartsWith("[VELVIMEX] [ERROR] Esta estratégia só funciona", Assert.Single(logged));
	}
}
