// Stand-in for the host test executive: lists the module's algorithms and runs one of them on a
// simulated bench built from a station file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.PsgCalibration;
using Agilent.TMFramework.ComponentModel;
using SimulatedBench;

namespace Host
{
    public static class TestExecutive
    {
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "list")
                return List(Console.Out);
            if (args.Length == 3 && args[0] == "run")
                return Run(args[1], args[2], Console.Out);
            Console.Error.WriteLine("usage: list | run STATION.json CLASSNAME");
            return 2;
        }

        /// <summary>The module's algorithms with their attributes.</summary>
        public static IEnumerable<Type> Algorithms()
        {
            return typeof(PsgCalibrationModule).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.GetCustomAttribute<CalTestAlgorithmAttribute>() != null)
                .OrderBy(t => t.GetCustomAttribute<CalTestAlgorithmAttribute>().Id).ThenBy(t => t.Name);
        }

        public static int List(TextWriter output)
        {
            using (PsgCalibrationModule module = new PsgCalibrationModule())
            {
                foreach (Type type in Algorithms())
                {
                    CalTestAlgorithmAttribute algorithm = type.GetCustomAttribute<CalTestAlgorithmAttribute>();
                    output.WriteLine("{0,4}  {1,-40} {2,-40} {3}", algorithm.Id, algorithm.Name, type.Name, module.GetOperationGroupName(algorithm.Id));
                }
            }
            return 0;
        }

        /// <summary>Runs one algorithm, by class name, on the station's bench; 0 on Pass or Done.</summary>
        public static int Run(string stationPath, string className, TextWriter output)
        {
            Station station = Station.Load(stationPath);
            Type type = Algorithms().FirstOrDefault(t => t.Name == className);
            if (type == null)
            {
                output.WriteLine("No algorithm class named " + className);
                return 1;
            }

            using (BenchContainer container = new BenchContainer(new Bench(station), new OperatorAnswers(station.Answers)))
            using (PsgCalibrationModule module = new PsgCalibrationModule())
            {
                foreach (KeyValuePair<string, string> flag in station.Flags)
                {
                    if (!module.ExpectedFlagsAndValues.TryGetValue(flag.Key, out List<string> allowed) || !allowed.Contains(flag.Value))
                    {
                        output.WriteLine("Flag \"{0}\" = \"{1}\" refused: allowed values are {2}", flag.Key, flag.Value,
                            allowed == null ? "none (unknown flag)" : string.Join(", ", allowed));
                        return 1;
                    }
                }
                container.Add(module);

                TmrMeasurementModule algorithm = (TmrMeasurementModule)Activator.CreateInstance(type);
                container.Add(algorithm);
                module.Join(algorithm, station.Flags);
                foreach (KeyValuePair<string, string> flag in station.Flags)
                {
                    PropertyInfo property = type.GetProperty(flag.Key);
                    if (property != null)
                        property.SetValue(algorithm, Enum.Parse(property.PropertyType, flag.Value));
                }
                foreach (KeyValuePair<string, JsonElement> setting in station.Properties)
                {
                    PropertyInfo property = type.GetProperty(setting.Key);
                    if (property == null || !property.CanWrite)
                    {
                        output.WriteLine("Property \"{0}\" refused: {1} has no such public property", setting.Key, className);
                        return 1;
                    }
                    property.SetValue(algorithm, setting.Value.Deserialize(property.PropertyType));
                }

                Dictionary<string, List<double>> arraysBefore = Copy(container.Bench.Dut?.CalArrays);
                LoggingUtils.Lines.Clear();
                PrimaryOutcome outcome;
                string error = null;
                try
                {
                    outcome = algorithm.Execute(station.Runs());
                }
                catch (Exception ex)
                {
                    outcome = PrimaryOutcome.Fail;
                    error = ex.Message;
                }

                CalTestAlgorithmAttribute attribute = type.GetCustomAttribute<CalTestAlgorithmAttribute>();
                output.WriteLine("{0} {1} ({2}) on {3}", attribute.Id, attribute.Name, type.Name, stationPath);
                output.WriteLine("Log:");
                foreach (string line in LoggingUtils.Lines)
                    output.WriteLine("  " + line);
                if (container.Operator.Asked.Count > 0)
                    output.WriteLine("Operator:");
                foreach (string question in container.Operator.Asked)
                    output.WriteLine("  " + question);
                output.WriteLine("Results:");
                foreach (string result in algorithm.Results)
                    output.WriteLine("  " + result);
                if (error != null)
                    output.WriteLine("Error: " + error);
                output.WriteLine("Outcome: " + outcome);
                foreach (KeyValuePair<string, List<double>> array in container.Bench.Dut?.CalArrays ?? new Dictionary<string, List<double>>())
                {
                    if (!arraysBefore.TryGetValue(array.Key, out List<double> before) || !before.SequenceEqual(array.Value))
                        output.WriteLine("Cal array {0}: {1}", array.Key, string.Join(", ", array.Value.Select(v => v.ToString("G10"))));
                }
                algorithm.Dispose();
                return outcome == PrimaryOutcome.Pass || outcome == PrimaryOutcome.Done ? 0 : 1;
            }
        }

        private static Dictionary<string, List<double>> Copy(Dictionary<string, List<double>> arrays)
        {
            return arrays == null ? new Dictionary<string, List<double>>() : arrays.ToDictionary(a => a.Key, a => new List<double>(a.Value));
        }

        /// <summary>The host's container: its services hand out the bench and the operator's answers.</summary>
        private class BenchContainer : Container
        {
            public BenchContainer(Bench bench, OperatorAnswers answers)
            {
                Bench = bench;
                Operator = answers;
            }

            public Bench Bench { get; }

            public OperatorAnswers Operator { get; }

            protected override object GetService(Type service)
            {
                if (service == typeof(IEquipmentService))
                    return Bench;
                return service == typeof(ISequenceService) ? Operator : base.GetService(service);
            }
        }

        /// <summary>
        /// The host's sequence: each question gets the station's next answer, the label of the button
        /// chosen; a question with no answer left, or an answer that is no button of it, ends the run.
        /// </summary>
        private class OperatorAnswers : ISequenceService
        {
            private readonly Queue<string> mAnswers;

            public OperatorAnswers(IEnumerable<string> answers) { mAnswers = new Queue<string>(answers); }

            /// <summary>Each question asked, with its buttons and the answer given.</summary>
            public List<string> Asked { get; } = new List<string>();

            public int PopupDialogBox(string message, string button1, string button2, string button3, string button4, string button5)
            {
                string[] buttons = { button1, button2, button3, button4, button5 };
                string shown = message + " [" + string.Join("/", buttons.Where(b => !string.IsNullOrEmpty(b))) + "]";
                if (mAnswers.Count == 0)
                    throw new InvalidOperationException("The operator gave no answer to: " + shown);
                string answer = mAnswers.Dequeue();
                Asked.Add(shown + " -> " + answer);
                int chosen = Array.FindIndex(buttons, b => !string.IsNullOrEmpty(b) && b == answer);
                if (chosen < 0)
                    throw new InvalidOperationException("The operator's answer \"" + answer + "\" is no button of: " + shown);
                return chosen + 1;
            }
        }
    }
}
