// The station file of the simulated bench (part of the device stand-in), in JSON: the DUT, the bench's instruments, the flags, the
// algorithm's vars and the terms of each reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimulatedBench
{
    public class Station
    {
        public DutStation Dut { get; set; }

        /// <summary>Each bench instrument by name, with its initial settings.</summary>
        public Dictionary<string, Dictionary<string, double>> Instruments { get; set; } = new Dictionary<string, Dictionary<string, double>>();

        public Dictionary<string, string> Flags { get; set; } = new Dictionary<string, string>();

        /// <summary>The algorithm's public properties that the host sets before the run, by name.</summary>
        public Dictionary<string, JsonElement> Properties { get; set; } = new Dictionary<string, JsonElement>();

        /// <summary>The algorithm's vars; null for its default list.</summary>
        public JsonElement? Vars { get; set; }

        /// <summary>A sequence's vectors, one for each run of the algorithm in turn; null to run it once with the vars.</summary>
        public List<JsonElement> Sequence { get; set; }

        /// <summary>The operator's answers to the host's questions, in order: each the label of the button chosen.</summary>
        public List<string> Answers { get; set; } = new List<string>();

        public Dictionary<string, List<Term>> Readings { get; set; } = new Dictionary<string, List<Term>>();

        public static Station Load(string path)
        {
            return JsonSerializer.Deserialize<Station>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        public object[] VarsArray()
        {
            return Vars.HasValue && Vars.Value.ValueKind == JsonValueKind.Array ? (object[])ToObject(Vars.Value) : null;
        }

        /// <summary>The vars of each run: the sequence's vectors, else the vars alone.</summary>
        public List<object[]> Runs()
        {
            return Sequence == null ? new List<object[]> { VarsArray() } : Sequence.Select(v => (object[])ToObject(v)).ToList();
        }

        private static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Array: return element.EnumerateArray().Select(ToObject).ToArray();
                case JsonValueKind.Number: return element.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Null: return null;
                default: return element.GetString();
            }
        }
    }

    public class DutStation
    {
        public string Model { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public List<string> Options { get; set; } = new List<string>();
        public string Vintage { get; set; } = "";
        public string Firmware { get; set; } = "";
        public bool Digital { get; set; }
        public double MinFrequency_MHz { get; set; }
        public double MaxFrequency_MHz { get; set; }
        /// <summary>Each board's version (VUF) string, by board name (e.g. "RFMB").</summary>
        public Dictionary<string, string> ModuleVufs { get; set; } = new Dictionary<string, string>();
        /// <summary>Each board's part number, by board name.</summary>
        public Dictionary<string, string> ModulePartNumbers { get; set; } = new Dictionary<string, string>();
        /// <summary>The maximum specified power: a table of [MHz, dBm] for each value ("true", "false") of the driver's flag.</summary>
        public Dictionary<string, List<double[]>> MaxSpecPower_dBm { get; set; } = new Dictionary<string, List<double[]>>();
        public Dictionary<string, double> Settings { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> Latches { get; set; } = new Dictionary<string, double>();
        /// <summary>Up/down counters stepped by latch pulses (a digital pot's wiper), by name.</summary>
        public Dictionary<string, Counter> Counters { get; set; } = new Dictionary<string, Counter>();
        public Dictionary<string, List<double>> CalArrays { get; set; } = new Dictionary<string, List<double>>();
        public Dictionary<string, List<string>> Queries { get; set; } = new Dictionary<string, List<string>>();
        public List<int> Errors { get; set; } = new List<int>();
        /// <summary>Errors queued each time the named member or command is used.</summary>
        public Dictionary<string, List<int>> ErrorsOn { get; set; } = new Dictionary<string, List<int>>();
        /// <summary>States (a setting by name, a latch as "Latch.NAME") set each time the named member or command is used.</summary>
        public Dictionary<string, Dictionary<string, double>> StatesOn { get; set; } = new Dictionary<string, Dictionary<string, double>>();
        /// <summary>The text of each error number.</summary>
        public Dictionary<int, string> ErrorTexts { get; set; } = new Dictionary<int, string>();
    }

    /// <summary>
    /// A count kept through presets, stepped by pulses on one latch in the direction another latch
    /// gives; "value" is where it starts.
    /// </summary>
    public class Counter
    {
        /// <summary>The latch whose falling edge steps the counter.</summary>
        public string Pulse { get; set; }
        /// <summary>The latch that gives the direction.</summary>
        public string Direction { get; set; }
        /// <summary>The direction latch's value that counts up; any other counts down.</summary>
        public double Up { get; set; } = 1;
        public double Min { get; set; } = double.MinValue;
        public double Max { get; set; } = double.MaxValue;
        public double Value { get; set; }
    }

    /// <summary>
    /// One term of a reading: a constant ("value"), a gain times a state variable ("gain", "of"),
    /// a piecewise-linear table over a state variable ("table" of [x, y] pairs, "of"), or the
    /// product of such terms ("product", a list of terms).
    /// </summary>
    public class Term
    {
        [JsonPropertyName("value")] public double Constant { get; set; }
        public double Gain { get; set; }
        public string Of { get; set; }
        public List<double[]> Table { get; set; }
        public List<Term> Product { get; set; }

        public double Value(Bench bench)
        {
            if (Product != null)
                return Product.Aggregate(1.0, (value, factor) => value * factor.Value(bench));
            if (Of == null)
                return Constant;
            double x = bench.State(Of);
            return Table == null ? Gain * x : Interpolate(Table, x);
        }

        /// <summary>A piecewise-linear table of [x, y] pairs at x, flat beyond its ends.</summary>
        public static double Interpolate(List<double[]> table, double x)
        {
            if (x <= table[0][0]) return table[0][1];
            for (int i = 1; i < table.Count; i++)
                if (x <= table[i][0])
                    return table[i - 1][1] + (x - table[i - 1][0]) * (table[i][1] - table[i - 1][1]) / (table[i][0] - table[i - 1][0]);
            return table[table.Count - 1][1];
        }
    }
}
