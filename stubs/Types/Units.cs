// Stand-in for the host's unit library (Rendario.Types: LinearUnit, TimeUnit, UnitBase, Length, Dwell).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Rendario.Types
{
    public enum LinearUnit
    {
        Millimeters,
        Micrometers,
        Nanometers
    }

    public enum TimeUnit
    {
        Seconds,
        MilliSeconds,
        MicroSeconds
    }

    // A value kept in the unit it was given in; other units are converted through the base unit
    // (metre, second).
    [DataContract]
    public abstract class UnitBase<TUnit, TValue> where TUnit : struct
    {
        // The first symbol of a unit is the one written out; µ is accepted as micro sign, Greek
        // mu or "u". Each entry gives how many of the unit make one base unit.
        private static readonly (string Symbol, object Unit, double PerBase)[] Units =
        {
            ("mm", LinearUnit.Millimeters, 1e3),
            ("µm", LinearUnit.Micrometers, 1e6),
            ("\u03BCm", LinearUnit.Micrometers, 1e6),
            ("um", LinearUnit.Micrometers, 1e6),
            ("nm", LinearUnit.Nanometers, 1e9),
            ("s", TimeUnit.Seconds, 1),
            ("ms", TimeUnit.MilliSeconds, 1e3),
            ("µs", TimeUnit.MicroSeconds, 1e6),
            ("\u03BCs", TimeUnit.MicroSeconds, 1e6),
            ("us", TimeUnit.MicroSeconds, 1e6)
        };

        [DataMember]
        private double value;

        [DataMember]
        private TUnit unit;

        protected UnitBase(double value, TUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        protected UnitBase(string text)
        {
            if (!ParseForValueAndUnit(text, out value, out unit))
            {
                throw new FormatException("'" + text + "' is not a number followed by a " + typeof(TUnit).Name + " symbol.");
            }
        }

        protected double BaseValue => value / Entry(unit).PerBase;

        // Reads a number (invariant culture) and a unit symbol, with or without a space between
        // them, in any letter case: "1 um", "0.5 mm", "500µm", "2 nm", "100 ms".
        public static bool ParseForValueAndUnit(string text, out double value, out TUnit unit)
        {
            value = 0;
            unit = default(TUnit);
            Match match = Regex.Match(text ?? "", @"^\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*(\S+)\s*$");
            if (match.Success)
            {
                foreach (var entry in Units)
                {
                    if (entry.Unit is TUnit found && string.Equals(entry.Symbol, match.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        value = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                        unit = found;
                        return true;
                    }
                }
            }

            return false;
        }

        public double GetValue(TUnit unit)
        {
            return EqualityComparer<TUnit>.Default.Equals(unit, this.unit) ? value : BaseValue * Entry(unit).PerBase;
        }

        // The value in its own unit, with that unit's symbol: "500.00 µm".
        public string ToString(string format)
        {
            return value.ToString(format) + " " + Entry(unit).Symbol;
        }

        private static (string Symbol, object Unit, double PerBase) Entry(TUnit unit)
        {
            return Array.Find(Units, entry => entry.Unit.Equals(unit));
        }
    }

    [DataContract]
    public class Length : UnitBase<LinearUnit, Length>
    {
        public Length(double value, LinearUnit unit)
            : base(value, unit)
        {
        }

        public Length(string text)
            : base(text)
        {
        }

        // A null operand compares false, as with nullable numbers. The double is in metres.
        public static bool operator <(Length a, Length b) => a?.BaseValue < b?.BaseValue;

        public static bool operator >(Length a, Length b) => a?.BaseValue > b?.BaseValue;

        public static bool operator <(Length a, double meters) => a?.BaseValue < meters;

        public static bool operator >(Length a, double meters) => a?.BaseValue > meters;
    }

    [DataContract]
    public class Dwell : UnitBase<TimeUnit, Dwell>
    {
        public Dwell(double value, TimeUnit unit)
            : base(value, unit)
        {
        }

        public Dwell(string text)
            : base(text)
        {
        }

        public static Dwell Zero => new Dwell(0, TimeUnit.Seconds);
    }
}
