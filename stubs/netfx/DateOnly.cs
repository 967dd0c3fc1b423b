// Stand-in for System.DateOnly and System.TimeOnly, which .NET Framework 4.8 lacks and no served
// package adds (Polyfill leaves them out). Only the members that src/ calls are here; a date is
// kept as the day number since 0001-01-01 and read and written in JSON as "yyyy-MM-dd".
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
{
    private const string IsoFormat = "yyyy-MM-dd";

    public DateOnly(int year, int month, int day) => DayNumber = (int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay);

    private DateOnly(int dayNumber) => DayNumber = dayNumber;

    public int DayNumber { get; }

    public static DateOnly FromDateTime(DateTime value) => new((int)(value.Date.Ticks / TimeSpan.TicksPerDay));

    public DateTime ToDateTime(TimeOnly time) => new(DayNumber * TimeSpan.TicksPerDay + time.Ticks);

    public static bool TryParse(string? text, out DateOnly result) =>
        TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);

    public static bool TryParse(string? text, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        // A text whose time part is exactly midnight still parses here, unlike System.DateOnly,
        // which refuses any text that carries a time; a text with a nonzero time fails in both.
        var parsed = DateTime.TryParse(text, provider, style, out var value) && value.TimeOfDay == TimeSpan.Zero;
        result = parsed ? FromDateTime(value) : default;
        return parsed;
    }

    public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
    public bool Equals(DateOnly other) => DayNumber == other.DayNumber;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => DayNumber;
    public static bool operator ==(DateOnly left, DateOnly right) => left.DayNumber == right.DayNumber;
    public static bool operator !=(DateOnly left, DateOnly right) => left.DayNumber != right.DayNumber;
    public static bool operator <(DateOnly left, DateOnly right) => left.DayNumber < right.DayNumber;
    public static bool operator >(DateOnly left, DateOnly right) => left.DayNumber > right.DayNumber;
    public static bool operator <=(DateOnly left, DateOnly right) => left.DayNumber <= right.DayNumber;
    public static bool operator >=(DateOnly left, DateOnly right) => left.DayNumber >= right.DayNumber;

    public override string ToString() => ToString("d", CultureInfo.CurrentCulture);
    public string ToString(string? format) => ToString(format, CultureInfo.CurrentCulture);
    public string ToString(string? format, IFormatProvider? provider) => ToDateTime(TimeOnly.MinValue).ToString(format ?? "d", provider);

    private sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            FromDateTime(DateTime.ParseExact(reader.GetString()!, IsoFormat, CultureInfo.InvariantCulture));

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(IsoFormat, CultureInfo.InvariantCulture));
    }
}

public readonly struct TimeOnly
{
    public static readonly TimeOnly MinValue = default;
    /// <summary>
    /// Always zero, because this stub has no constructor or setter that gives it a value, so
    /// ToDateTime always yields midnight; System.TimeOnly can hold any time of day.
    /// </summary>
    public long Ticks { get; }
}
