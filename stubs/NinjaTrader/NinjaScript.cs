// Stand-in for the host trading platform: the NinjaScript settings, states and price series that
// the strategy names, and the platform's user data folder. It is not the platform itself.
using System;
using System.Collections.Generic;
using System.IO;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, DataLoaded, Realtime, Terminated }
	public enum Calculate { OnBarClose, OnEachTick }
	public enum EntryHandling { UniqueEntries }
	public enum MaximumBarsLookBack { Infinite }
	public enum OrderFillResolution { High }
	public enum RealtimeErrorHandling { StopCancelClose }
	public enum CalculationMode { Ticks, Price }

	[AttributeUsage(AttributeTargets.Property)]
	public class NinjaScriptPropertyAttribute : Attribute { }

	// One value a bar; [0] is the newest bar, [1] the one before.
	public class PriceSeries
	{
		private readonly List<double> values = new List<double>();

		public double this[int barsAgo] => values[values.Count - 1 - barsAgo];

		internal void Add(double value) => values.Add(value);
	}
}

namespace NinjaTrader.Core
{
	public static class Globals
	{
		// The platform's user data folder; a host or a test may point it elsewhere.
		public static string UserDataDir { get; set; } = Directory.CreateDirectory(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlatformUserData")).FullName;
	}
}
