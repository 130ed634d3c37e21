// Stand-in for the simulator maker's network client library (NetClientLib), which can't be had.
// The simulator server's parameter list is kept in this process: one shared doc per parameter name,
// its class and default value taken from the table of server parameters below. setNumericParameter
// applies its change at once; the transition time and curve are accepted but not played out.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NetParamLibCS;
using Zalrevel.ScenarioFileLib;

namespace NetClientLib
{
    public class ParameterMaker
    {
        private sealed class ServerParameter
        {
            public readonly string Name;
            public readonly Func<string, ParameterDoc> Create;

            public ServerParameter(string name, Func<string, ParameterDoc> create)
            {
                Name = name;
                Create = create;
            }
        }

        private static ServerParameter Str(string name, string value)
        {
            return new ServerParameter(name, n => new ParameterDocValue<string>(n, value));
        }

        private static ServerParameter StrResource(string name, string resourceName)
        {
            return new ServerParameter(name, n => new ParameterDocValue<string>(n, ReadResource(resourceName)));
        }

        private static ServerParameter Int(string name, int value)
        {
            return new ServerParameter(name, n => new ParameterDocValue<int>(n, value));
        }

        private static ServerParameter Dbl(string name, double value)
        {
            return new ServerParameter(name, n => new ParameterDocValue<double>(n, value));
        }

        private static ServerParameter Bool(string name, bool value)
        {
            return new ServerParameter(name, n => new ParameterDocValue<bool>(n, value));
        }

        private static ServerParameter VarInt(string name, int value)
        {
            return new ServerParameter(name, n => new ParameterVariableInteger(n, value));
        }

        private static ServerParameter Event(string name)
        {
            return new ServerParameter(name, n => new ParameterDocEvent(n));
        }

        // The server's parameters: name, doc class and default value.
        private static readonly ServerParameter[] ServerParameters = new ServerParameter[]
        {
            Str("Zalrevel.Control.CTG.Combined.Pattern", ""),
            Str("Zalrevel.Control.CTG.FHR.Pattern", ""),
            Str("Zalrevel.Control.CTG.BV.Pattern", ""),
            Str("Zalrevel.Control.CTG.UA.Pattern", ""),
            StrResource("Zalrevel.Control.CTG.ServerPresets", "ServerPresets.xml"),
            Str("Zalrevel.Control.CTG.SimulationPresets", ""),
            Str("Zalrevel.Control.CTG.Region", "NonUS"),
            Str("Zalrevel.Control.CTG.StreamIP", "127.0.0.1"),
            Str("SAPS_activeProfileId", "default"),
            Str("Zalrevel.Response.Pregnant.ContractionPhase", ""),

            Int("Zalrevel.Control.CTG.Combined.Step", 0),
            Int("Zalrevel.Control.CTG.FHR.Step", 0),
            Int("Zalrevel.Control.CTG.BV.Step", 0),
            Int("Zalrevel.Control.CTG.UA.Step", 0),
            Int("Zalrevel.Control.CTG.StreamPort", 7300),
            Int("Zalrevel.Control.CTG.DrawDelay", 1000),
            Int("Zalrevel.Response.CTG.FHR.Rate", 140),
            Int("Zalrevel.Response.CTG.FHR.Baseline", 140),
            Int("Zalrevel.Response.CTG.UA.Interval", 0),
            Int("Zalrevel.Response.CTG.UA.Duration", 0),
            Int("Zalrevel.Response.Config.CtgHistory_Minutes", 10),
            Int("ManikinTypeAsInt", 1),

            // The active profile's ("default") fetal monitor alarm levels.
            Int("fetalMonitorUpperRedLevel", 180),
            Int("fetalMonitorUpperYellowLevel", 160),
            Int("fetalMonitorLowerYellowLevel", 110),
            Int("fetalMonitorLowerRedLevel", 100),

            Dbl("Zalrevel.Response.CTG.FHR.Offset", 0),
            Dbl("Zalrevel.Response.CTG.FHR.Acceleration", 0),
            Dbl("Zalrevel.Response.CTG.FHR.EarlyDeceleration", 0),
            Dbl("Zalrevel.Response.CTG.FHR.LateDeceleration", 0),
            Dbl("Zalrevel.Response.CTG.FHR.VariableDeceleration", 0),
            Dbl("Zalrevel.Response.CTG.FHR.SynchedDeceleration", 0),
            Dbl("Zalrevel.Response.CTG.BV.LTVGain", 5),
            Dbl("Zalrevel.Response.CTG.BV.LTVFreq", 0.05),
            Dbl("Zalrevel.Response.CTG.BV.STVGain", 2),
            Dbl("Zalrevel.Response.CTG.UA.Baseline", 15),
            Dbl("Zalrevel.Response.CTG.UA.Offset", 0),
            Dbl("Zalrevel.Response.CTG.UA.ContractionHeight", 0),

            Bool("Zalrevel.Response.CTG.FHR.Sinusoid", false),
            Bool("SimSW_IsSimStoreScenario", false),

            VarInt("centiSeconds", 0),

            Event("Session Ready For Start"),
        };

        private static readonly Dictionary<string, ServerParameter> TableByName = BuildTable();
        private static readonly ParameterMaker instance = new ParameterMaker();

        private readonly object sync = new object();
        private readonly Dictionary<string, ParameterDoc> docs = new Dictionary<string, ParameterDoc>(StringComparer.Ordinal);

        private ParameterMaker()
        {
        }

        public static ParameterMaker sGet()
        {
            return instance;
        }

        // Returns the shared mirror doc of the server parameter `name`, creating it on first request.
        // The parameter list name and the requested type don't change which doc is returned;
        // a name the server doesn't have gives null.
        public ParameterDoc createServerMirrorParameter(string list, string name, ParameterType type)
        {
            if (name == null)
            {
                return null;
            }
            lock (sync)
            {
                ParameterDoc doc;
                if (docs.TryGetValue(name, out doc))
                {
                    return doc;
                }
                ServerParameter definition;
                if (!TableByName.TryGetValue(name, out definition))
                {
                    return null;
                }
                doc = definition.Create(name);
                docs.Add(name, doc);
                return doc;
            }
        }

        private static Dictionary<string, ServerParameter> BuildTable()
        {
            Dictionary<string, ServerParameter> table = new Dictionary<string, ServerParameter>(StringComparer.Ordinal);
            foreach (ServerParameter parameter in ServerParameters)
            {
                table.Add(parameter.Name, parameter);
            }
            return table;
        }

        private static string ReadResource(string resourceName)
        {
            Assembly assembly = typeof(ParameterMaker).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Embedded resource '" + resourceName + "' is missing from " + assembly.GetName().Name);
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    public class NetClientManager
    {
        private const string ServerAddressVariable = "SIMSW_SERVER_ADDRESS";
        private const string DefaultServerAddress = "127.0.0.1";
        private const int ResponseIdBase = 100;

        private static readonly NetClientManager instance = new NetClientManager();

        private NetClientManager()
        {
        }

        public static NetClientManager sGet()
        {
            return instance;
        }

        // The simulator server's address: the SIMSW_SERVER_ADDRESS environment variable, else this machine.
        public string getServerAddress()
        {
            string address = Environment.GetEnvironmentVariable(ServerAddressVariable);
            if (string.IsNullOrWhiteSpace(address))
            {
                return DefaultServerAddress;
            }
            return address.Trim();
        }

        // Reads an integer server parameter (e.g. the active profile's alarm levels); an unknown name gives 0.
        public int easyGetInt(string name, string list)
        {
            ParameterDoc doc = ParameterMaker.sGet().createServerMirrorParameter(list, name, ParameterType.INT);
            ParameterDocValue<int> intDoc = doc as ParameterDocValue<int>;
            if (intDoc != null)
            {
                return intDoc.paramValue;
            }
            ParameterVariableInteger variableInt = doc as ParameterVariableInteger;
            if (variableInt != null)
            {
                return variableInt.paramValue;
            }
            return 0;
        }

        // Changes the numeric response `id - 100` (an AllResponsesEnum) by delta. The stand-in server
        // applies the change at once instead of over `seconds` with the given transition curve.
        public void setNumericParameter(int id, int delta, int a, int b, int seconds, int transition)
        {
            Enumerations.AllResponsesEnum response = (Enumerations.AllResponsesEnum)(id - ResponseIdBase);
            string name = Enumerations.AllResponsesEnumToString(response);
            ParameterDoc doc = ParameterMaker.sGet().createServerMirrorParameter("", name, ParameterType.kNumeric);

            ParameterDocValue<int> intDoc = doc as ParameterDocValue<int>;
            if (intDoc != null)
            {
                intDoc.ChangeValue(v => v + delta);
                return;
            }
            ParameterDocValue<double> doubleDoc = doc as ParameterDocValue<double>;
            if (doubleDoc != null)
            {
                doubleDoc.ChangeValue(v => v + delta);
                return;
            }
            Trace.TraceWarning("NetClientManager.setNumericParameter: no numeric server parameter for id " + id + " (" + name + ")");
        }
    }
}
