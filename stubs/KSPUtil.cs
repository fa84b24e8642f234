/*
 * Stand-in for the game's KSPUtil (global namespace): its date formatter with the game's calendar
 * of 60 s minutes, 3,600 s hours, 6-hour days and 426-day years.
 */
public static class KSPUtil
{
    public static readonly DateTimeFormatter dateTimeFormatter = new();
}

public class DateTimeFormatter
{
    public int Minute => 60;
    public int Hour => 3600;
    public int Day => 21600;
    public int Year => 9201600;
}
