// Stand-in for the outside NetDevelop.DateAndTime: date differences as Visual Basic counts them.
using System;

namespace NetDevelop
{
	public static class DateAndTime
	{
		/// <summary>
		/// Day boundaries crossed from date1 to date2 (calendar days, times ignored): 23:00 to
		/// 00:01 of the next day is 1. The caller's DateInterval enum is taken by name; only Day
		/// is used.
		/// </summary>
		public static long DateDiff(Enum interval, DateTime date1, DateTime date2)
		{
			if (interval.ToString() != "Day")
				throw new NotSupportedException("DateDiff " + interval);
			return (long)(date2.Date - date1.Date).TotalDays;
		}
	}
}
