using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DORTEVO.Core.Models;

namespace DORTEVO.Core.ViewModels
{
    // Turns the service's numbers into the words people actually read on screen.
    // Kept here rather than in each view so every platform shows the same words.
    public static class Format
    {
        // An amount in minor units with its currency sign:
        // "$7.99", "€5.99", "650 ₽".
        public static string Money(long minor, string currency)
        {
            // This always divides by 100, so every currency is treated as having two decimal
            // places. 799 gives 7.99 and 65000 gives 650.
            var amount = minor / 100m;
            var sign = currency switch
            {
                "USD" => "$",
                "EUR" => "€",
                "GBP" => "£",
                "RUB" => "₽",
                _ => null,
            };
            // Whole amounts drop the decimals, so 500 USD shows as "$5". Invariant culture keeps
            // the dot as the separator.
            var text = amount.ToString(amount % 1m == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);
            // The ruble sign goes after the number. A currency not listed shows its code after the
            // number.
            return sign == null ? $"{text} {currency}" : currency == "RUB" ? $"{text} {sign}" : $"{sign}{text}";
        }

        // "Monthly", "Annual", "6 months" — how long a Plus subscription runs for.
        public static string PeriodName(Price p)
        {
            return p.Interval switch
            {
                "YEAR" when p.IntervalCount == 1 => "Annual",
                "YEAR" => $"{p.IntervalCount} years",
                "MONTH" when p.IntervalCount == 1 => "Monthly",
                "MONTH" => $"{p.IntervalCount} months",
                "WEEK" when p.IntervalCount == 1 => "Weekly",
                "WEEK" => $"{p.IntervalCount} weeks",
                _ => p.Interval.ToLowerInvariant(),
            };
        }

        // "Billed every month", "$3.42 a month, billed yearly".
        public static string Billing(Price p)
        {
            // This rounds the same way as the best-value pick. 4099 a year is 342 a month, shown
            // as "$3.42".
            var perMonth = Money((long)Math.Round(p.Amount / p.Months), p.Currency);
            // Plans of several years or several weeks fall to the last arm, for example "Billed
            // every 2 years".
            return p.Interval switch
            {
                "YEAR" when p.IntervalCount == 1 => perMonth + " a month, billed yearly",
                "MONTH" when p.IntervalCount == 1 => "Billed every month",
                "MONTH" => $"{perMonth} a month, billed every {p.IntervalCount} months",
                "WEEK" when p.IntervalCount == 1 => "Billed every week",
                _ => "Billed every " + PeriodName(p).ToLowerInvariant(),
            };
        }

        // A time left "00:35:59".
        public static string Duration(TimeSpan span) =>
            $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";

        // "99 servers", "1 server".
        public static string Servers(int n) => n == 1 ? "1 server" : $"{n:N0} servers";

        // What "how full is this server" looks like in words.
        public static (string Label, int Level) Load(double load)
        {
            // Each upper bound is exclusive. 0.5 is Busy, and 0.8 or more, including values past
            // 1, is Almost full.
            if (load < 0.5) return ("Light load", 0);
            if (load < 0.8) return ("Busy", 1);
            return ("Almost full", 2);
        }

        // A selection of protocols spelled out, the same way a customer would
        // say it: "WireGuard" / "WireGuard or V2Ray" / "WireGuard, V2Ray or
        // XRay".
        public static string ProtocolList(IEnumerable<Protocol> protocols)
        {
            var names = protocols.Select(p => Protocols.DisplayName(p)).ToList();
            if (names.Count == 0) return "";
            // This compares counts only, and it runs before the single-name case.
            if (names.Count == Protocols.All.Count) return "All protocols";
            if (names.Count == 1) return names[0];
            if (names.Count == 2) return names[0] + " or " + names[1];
            return string.Join(", ", names.Take(names.Count - 1)) + " or " + names[names.Count - 1];
        }

        // The protocol-filter selector's own label: "All protocols" stands for
        // the whole network; a narrowed set uses the bare protocol names.
        public static string ProtocolFilterLabel(IReadOnlyCollection<Protocol> protocols)
            => protocols.Count == Protocols.All.Count
                ? "All protocols"
                : string.Join(", ", protocols.Select(p => Protocols.DisplayName(p)));

        // "South Portland, United States".
        public static string Place(IpInfo? ip)
        {
            var info = ip?.Information;
            if (info == null) return "";
            // Blank parts are dropped. No city gives just the country, and neither gives "".
            return string.Join(", ", new[] { info.City, info.Country }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}
