// The simulated bench (a device stand-in): the generator under test and the bench's instruments
// keep plain state, and every reading is the sum of the terms that the station file gives for it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Agilent.CalTest.Common.Services;
using Agilent.Etms.Drivers.Interfaces;

namespace SimulatedBench
{
    /// <summary>An instrument of the bench: named settings, and readings by the bench's rule.</summary>
    public class Instrument : IDirectIO
    {
        private readonly Dictionary<string, double> mInitialSettings;
        private Dictionary<string, double> mSettings;
        private readonly Dictionary<string, string> mTexts = new Dictionary<string, string>();

        public Instrument(string name, Bench bench, Dictionary<string, double> settings)
        {
            Name = name;
            Bench = bench;
            mInitialSettings = settings ?? new Dictionary<string, double>();
            mSettings = new Dictionary<string, double>(mInitialSettings);
        }

        public string Name { get; }

        public Bench Bench { get; }

        public double Get(string setting) { return mSettings.TryGetValue(setting, out double value) ? value : 0; }

        public virtual void Set(string setting, double value) { mSettings[setting] = value; }

        public string GetText(string setting) { return mTexts.TryGetValue(setting, out string text) ? text : ""; }

        public void SetText(string setting, string text) { mTexts[setting] = text; }

        public Queue<int> Errors { get; } = new Queue<int>();

        /// <summary>A command sent to the instrument; a plain bench instrument takes no action on it.</summary>
        public virtual void Write(string command) { }

        /// <summary>The reading "NAME.reading" of the bench.</summary>
        public double Read(string reading) { return Bench.Read(Name + "." + reading); }

        /// <summary>Back to the station's settings; the text settings (the station gives none) are cleared.</summary>
        public virtual void Reset()
        {
            mSettings = new Dictionary<string, double>(mInitialSettings);
            mTexts.Clear();
        }
    }

    /// <summary>The generator under test: identity, settings, latches, counters, cal arrays, error queue, answers.</summary>
    public class Dut : Instrument
    {
        private const string AbusSelect = "DIAG:BLOC:ABUS";
        private const string AbusAverage = "DIAG:BLOC:ABUS:AVER?";
        private readonly DutStation mStation;
        private readonly Dictionary<string, int> mAnswersGiven = new Dictionary<string, int>();
        private readonly Dictionary<string, int> mUses = new Dictionary<string, int>();
        private string mPendingQuery;
        private string mUnread;

        public Dut(Bench bench, DutStation station) : base("DUT", bench, station.Settings)
        {
            mStation = station;
            Identity = station;
            Latches = new Dictionary<string, double>(station.Latches);
            CalArrays = station.CalArrays.ToDictionary(a => a.Key, a => new List<double>(a.Value));
            Counts = station.Counters.ToDictionary(c => c.Key, c => c.Value.Value);
            station.Errors.ForEach(Errors.Enqueue);
        }

        public DutStation Identity { get; }

        public Dictionary<string, double> Latches { get; private set; }

        /// <summary>Cal arrays by name; they survive a reset.</summary>
        public Dictionary<string, List<double>> CalArrays { get; }

        /// <summary>The counters' counts by name; they survive a reset.</summary>
        public Dictionary<string, double> Counts { get; }

        /// <summary>The ABUS node routed to the ABUS output; its voltage is the reading "DUT.Abus.NODE".</summary>
        public string AbusNode { get; set; } = "";

        /// <summary>The latch's value; when it was never written, the reading "DUT.Latch.NAME" (0 without one).</summary>
        public double Latch(string name) { return Latches.TryGetValue(name, out double value) ? value : Read("Latch." + name); }

        /// <summary>
        /// Changes a setting. The firmware then sets again each latch that the station computes
        /// (a latch with a reading "DUT.Latch.NAME"): the value last written to it is dropped.
        /// </summary>
        public override void Set(string setting, double value)
        {
            base.Set(setting, value);
            foreach (string latch in Latches.Keys.Where(l => Bench.HasReading("DUT.Latch." + l)).ToList())
                Latches.Remove(latch);
        }

        /// <summary>
        /// Writes the latch. A latch that the station names as a counter's pulse steps that counter by
        /// one on each falling edge (written 0 after a non-zero value): up when the counter's direction
        /// latch holds its "up" value, else down, held within its limits.
        /// </summary>
        public void WriteLatch(string name, double value)
        {
            double previous = Latch(name);
            Latches[name] = value;
            foreach (KeyValuePair<string, Counter> counter in mStation.Counters)
            {
                Counter c = counter.Value;
                if (c.Pulse == name && previous != 0 && value == 0)
                    Counts[counter.Key] = Math.Min(c.Max, Math.Max(c.Min, Counts[counter.Key] + (Latch(c.Direction) == c.Up ? 1 : -1)));
            }
        }

        public List<double> CalArray(string name)
        {
            if (!CalArrays.TryGetValue(name, out List<double> array))
                throw new InvalidOperationException("The DUT holds no cal array named " + name);
            return array;
        }

        /// <summary>How many times the member or command was used; the state "DUT.Uses.NAME".</summary>
        public double Uses(string memberOrCommand) { return mUses.TryGetValue(memberOrCommand, out int count) ? count : 0; }

        /// <summary>
        /// Records the use of a member or command: counts it, queues the errors the station gives for it
        /// and sets the states it gives for it (a setting by name, a latch as "Latch.NAME"), as the
        /// firmware would.
        /// </summary>
        public void Use([CallerMemberName] string memberOrCommand = null)
        {
            mUses.TryGetValue(memberOrCommand, out int uses);
            mUses[memberOrCommand] = uses + 1;
            if (mStation.ErrorsOn.TryGetValue(memberOrCommand, out List<int> errors))
                errors.ForEach(Errors.Enqueue);
            if (mStation.StatesOn.TryGetValue(memberOrCommand, out Dictionary<string, double> states))
                foreach (KeyValuePair<string, double> state in states)
                    if (state.Key.StartsWith("Latch."))
                        Latches[state.Key.Substring(6)] = state.Value;
                    else
                        Set(state.Key, state.Value);
        }

        /// <summary>
        /// Sends a command; `DIAG:BLOC:ABUS "NODE"` routes that node to the ABUS, and a command whose
        /// first argument is a number keeps it as the setting named by its header (e.g. "DIAG:BBG1:DELAY").
        /// </summary>
        public override void Write(string command)
        {
            Use(command);
            mUnread = null;
            if (Header(command) == AbusSelect)
                AbusNode = command.Substring(command.IndexOf(' ') + 1).Trim().Trim('"');
            if (command.Contains('?'))
                mPendingQuery = command;
            else if (command.Contains(' ') && double.TryParse(command.Substring(command.IndexOf(' ') + 1).Split(',', ' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                Set(Header(command), value);
        }

        /// <summary>
        /// The answer to the last query: the station's next answer for it (the last one repeats),
        /// else for `DIAG:BLOC:ABUS:AVER?` the routed node's reading "DUT.Abus.NODE", else the reading "DUT.query".
        /// </summary>
        public string ReadAnswer()
        {
            string query = mPendingQuery ?? throw new InvalidOperationException("The DUT was read with no query pending");
            if (mStation.Queries.TryGetValue(query, out List<string> answers) && answers.Count > 0)
            {
                mAnswersGiven.TryGetValue(query, out int given);
                mAnswersGiven[query] = given + 1;
                return answers[Math.Min(given, answers.Count - 1)];
            }
            return Read(Header(query) == AbusAverage ? "Abus." + AbusNode : query).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The next count bytes of the answer (one byte per character), read in parts.</summary>
        public byte[] ReadBytes(int count)
        {
            string unread = mUnread ?? ReadAnswer();
            mUnread = unread.Substring(Math.Min(count, unread.Length));
            return unread.Take(count).Select(c => (byte)c).ToArray();
        }

        /// <summary>The rest of an answer read in parts, else the whole answer.</summary>
        public string ReadRest()
        {
            string rest = mUnread ?? ReadAnswer();
            mUnread = null;
            return rest;
        }

        public override void Reset()
        {
            base.Reset();
            Latches = new Dictionary<string, double>(mStation.Latches);
            AbusNode = "";
        }

        /// <summary>The SCPI header of a command: without leading colon and arguments, upper case.</summary>
        private static string Header(string command)
        {
            return command.TrimStart(':').Split(' ')[0].ToUpperInvariant();
        }
    }

    /// <summary>The bench's devices by name, and the reading rule.</summary>
    public class Bench : IEquipmentService
    {
        private readonly Dictionary<string, Instrument> mDevices = new Dictionary<string, Instrument>();
        private readonly Dictionary<string, List<Term>> mReadings;

        public Bench(Station station)
        {
            mReadings = station.Readings;
            if (station.Dut != null)
                mDevices["DUT"] = Dut = new Dut(this, station.Dut);
            foreach (KeyValuePair<string, Dictionary<string, double>> instrument in station.Instruments)
                mDevices[instrument.Key] = new Instrument(instrument.Key, this, instrument.Value);
        }

        public Dut Dut { get; }

        public object GetDevice(string name, Type type)
        {
            return mDevices.TryGetValue(name, out Instrument device) && type.IsInstanceOfType(device) ? device : null;
        }

        /// <summary>True when the station gives terms for the reading.</summary>
        public bool HasReading(string reading) { return mReadings.ContainsKey(reading); }

        /// <summary>The sum of the station's terms for the reading; 0 when it gives none.</summary>
        public double Read(string reading)
        {
            if (!mReadings.TryGetValue(reading, out List<Term> terms))
                return 0;
            return terms.Sum(term => term.Value(this));
        }

        /// <summary>
        /// A state variable: a name without a device for the sum of the terms the station gives under
        /// that name (so that a term can follow a sum), "DEVICE.Setting", or of the DUT "DUT.Latch.NAME" (a latch),
        /// "DUT.Counter.NAME" (a counter), "DUT.Cal.NAME.INDEX" (an entry of a cal array),
        /// "DUT.Uses.NAME" (how many times a member or command was used) and "DUT.Abus" (the voltage
        /// at the ABUS output: the reading "DUT.Abus.NODE" of the routed node).
        /// </summary>
        public double State(string variable)
        {
            int dot = variable.IndexOf('.');
            if (dot < 0 && HasReading(variable))
                return Read(variable);
            if (dot < 0 || !mDevices.TryGetValue(variable.Substring(0, dot), out Instrument device))
                throw new InvalidOperationException("The bench has no state variable " + variable);
            string name = variable.Substring(dot + 1);
            if (device is Dut dut)
            {
                if (name.StartsWith("Latch."))
                    return dut.Latch(name.Substring(6));
                if (name.StartsWith("Counter."))
                    return dut.Counts[name.Substring(8)];
                if (name.StartsWith("Cal."))
                {
                    int index = name.LastIndexOf('.');
                    return dut.CalArray(name.Substring(4, index - 4))[int.Parse(name.Substring(index + 1), CultureInfo.InvariantCulture)];
                }
                if (name.StartsWith("Uses."))
                    return dut.Uses(name.Substring(5));
                if (name == "Abus")
                    return Read("DUT.Abus." + dut.AbusNode);
            }
            return device.Get(name);
        }
    }
}
