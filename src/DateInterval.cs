//
// Summary:
//     When calculating a date interval, specifies how to format the interval.
public enum DateInterval {
    //
    // Summary:
    //     Day
    Day = 0,
    //
    // Summary:
    //     Day of Year
    DayOfYear = 1,
    //
    // Summary:
    //     Hour
    Hour = 2,
    //
    // Summary:
    //     Minute
    Minute = 3,
    //
    // Summary:
    //     Month
    Month = 4,
    //
    // Summary:
    //     Quarter
    Quarter = 5,
    //
    // Summary:
    //     Second
    Second = 6,
    //
    // Summary:
    //     Weekday
    Weekday = 7,
    //
    // Summary:
    //     Week of Year
    WeekOfYear = 8,
    //
    // Summary:
    //     Year
    Year = 9,
}
