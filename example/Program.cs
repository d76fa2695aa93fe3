// The project's start: it does the host's part. From the instrument's full name, its tick size and
// a bars file (a header line, then time, open, high, low and close a line) it hands the strategy,
// its instrument and the bars to the host's start.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.Strategies.IxnoTix_Tools;

if (args.Length != 3)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- INSTRUMENT TICKSIZE BARS.csv");
	return 2;
}
var instrument = new Instrument { FullName = args[0] };
instrument.MasterInstrument.TickSize = double.Parse(args[1], CultureInfo.InvariantCulture);
var bars = File.ReadLines(args[2]).Skip(1)
	.Select(line => line.Split(',').Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
	.Select(v => (v[0], v[1], v[2], v[3]))
	.ToList();
return new DraleDor().Start(instrument, bars) ? 0 : 1;
