/*
 * Keeps running totals over trace records: the earliest and latest call-site time and a record
 * count, with null records counted as drops instead.
 */
using System;

namespace CydaNia.Diagnostics
{
	[Serializable]
	public class TraceStats
	{
		public DateTime MinTime;
		public DateTime MaxTime;
		public long RecordCount;
		public long DropCount;

		public TraceStats()
		{
			Reset();
		}

		public void Accume(TraceRecord record)
		{
			if (record != null)
			{
				if (record.CallSite.When < MinTime)
				{
					MinTime = record.CallSite.When;
				}
				if (record.CallSite.When > MaxTime)
				{
					MaxTime = record.CallSite.When;
				}
				RecordCount++;
			}
			else
			{
				DropCount++;
			}
		}

		public void Reset()
		{
			// These start as inverted sentinels, so the first record sets both MinTime and
			// MaxTime.
			MinTime = DateTime.MaxValue;
			MaxTime = DateTime.MinValue;
			RecordCount = 0;
			DropCount = 0;
		}
	}
}
