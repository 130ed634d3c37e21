// Stand-in for the simulator maker's CTG engine and stream client (CtgStreaming), which can't be had.
// It holds the curve buffers the monitors draw from, a small deterministic engine that makes FHR and UA
// curves from CTG patterns and parameter values, and a receiver for the CTG stream that the simulator
// server stand-in (NetClientLib.CtgStreamSender) sends over UDP in the format of CtgStreamPacket.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace CtgStreaming
{
    public static class Log
    {
        public static void Info(string msg)
        {
            Trace.WriteLine("CtgStreaming: " + msg);
        }
    }

    public interface ICurveBuffer
    {
        int GetBufferStartTime();
        List<double> GetSamplesArray(int fromMs, int toMs, int stepMs);
    }

    public interface ICtgData
    {
        CurveBuffer GetBuffer(string id);
    }

    public class CurveBuffer : ICurveBuffer
    {
        private readonly object sync = new object();
        private readonly SortedList<int, double> samples = new SortedList<int, double>();
        private int samplePeriodMs = CtgPreviewData.SamplePeriodMs;

        public int SamplePeriodMs
        {
            get { lock (sync) { return samplePeriodMs; } }
            set { lock (sync) { samplePeriodMs = Math.Max(1, value); } }
        }

        public SortedList<int, double> Samples
        {
            get
            {
                lock (sync)
                {
                    return new SortedList<int, double>(samples);
                }
            }
        }

        public void ClearData()
        {
            lock (sync)
            {
                samples.Clear();
            }
        }

        public void AddSample(int timeMs, double value)
        {
            lock (sync)
            {
                samples[timeMs] = value;
            }
        }

        public void AddSamples(int startMs, int periodMs, IList<double> values)
        {
            lock (sync)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (!double.IsNaN(values[i]))
                    {
                        samples[startMs + i * periodMs] = values[i];
                    }
                }
            }
        }

        public void AddHistoryData(SortedList<int, double> history)
        {
            if (history == null || history.Count == 0)
            {
                return;
            }
            int shift = -history.Keys[history.Count - 1];
            lock (sync)
            {
                foreach (KeyValuePair<int, double> kv in history)
                {
                    samples[kv.Key + shift] = kv.Value;
                }
            }
        }

        public void RemoveFrom(int timeMs)
        {
            lock (sync)
            {
                while (samples.Count > 0 && samples.Keys[samples.Count - 1] >= timeMs)
                {
                    samples.RemoveAt(samples.Count - 1);
                }
            }
        }

        public int GetBufferStartTime()
        {
            lock (sync)
            {
                return samples.Count == 0 ? 0 : samples.Keys[0];
            }
        }

        public List<double> GetSamplesArray(int fromMs, int toMs, int stepMs)
        {
            List<double> result = new List<double>();
            if (fromMs > toMs)
            {
                return result;
            }
            lock (sync)
            {
                if (stepMs <= 0)
                {
                    stepMs = samplePeriodMs;
                }
                int maxAge = 2 * samplePeriodMs;
                IList<int> keys = samples.Keys;
                IList<double> values = samples.Values;
                int index = LastIndexAtOrBefore(keys, fromMs);
                for (long t = fromMs; t <= toMs; t += stepMs)
                {
                    while (index + 1 < keys.Count && keys[index + 1] <= t)
                    {
                        index++;
                    }
                    if (index >= 0 && t - keys[index] <= maxAge)
                    {
                        result.Add(values[index]);
                    }
                    else
                    {
                        result.Add(double.MaxValue);
                    }
                }
            }
            return result;
        }

        private static int LastIndexAtOrBefore(IList<int> keys, int time)
        {
            int lo = 0;
            int hi = keys.Count - 1;
            int found = -1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (keys[mid] <= time)
                {
                    found = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return found;
        }
    }

    // The FHR and UA curves of a CTG data source.
    public abstract class CtgCurves : ICtgData
    {
        protected readonly CurveBuffer fhr = new CurveBuffer();
        protected readonly CurveBuffer ua = new CurveBuffer();

        public CurveBuffer GetBuffer(string id)
        {
            if (id == "FHR")
            {
                return fhr;
            }
            if (id == "UA")
            {
                return ua;
            }
            return null;
        }
    }

    public class CtgPreviewData : CtgCurves
    {
        public const int SamplePeriodMs = 250;
        private const uint Seed = 20240611;

        private readonly Dictionary<string, string> setValues = new Dictionary<string, string>();

        public void SetValue(string id, string value)
        {
            if (id == null)
            {
                return;
            }
            lock (setValues)
            {
                setValues[id] = value;
            }
        }

        public int CreateData(List<string> patterns, Dictionary<string, string> values, int lengthMs, int numPhases)
        {
            if (lengthMs < 0)
            {
                lengthMs = 0;
            }
            Dictionary<string, double> baseValues = new Dictionary<string, double>();
            lock (setValues)
            {
                foreach (KeyValuePair<string, string> kv in setValues)
                {
                    Put(baseValues, kv.Key, kv.Value);
                }
            }
            if (values != null)
            {
                foreach (KeyValuePair<string, string> kv in values)
                {
                    Put(baseValues, kv.Key, kv.Value);
                }
            }

            List<List<Segment>> timelines = new List<List<Segment>>();
            if (patterns != null)
            {
                for (int i = 0; i < patterns.Count; i++)
                {
                    List<Segment> timeline = ParsePattern(patterns[i], i);
                    if (timeline != null)
                    {
                        timelines.Add(timeline);
                    }
                }
            }
            Schedule schedule = new Schedule(baseValues, timelines);

            Rng rng = new Rng(Seed);
            List<Contraction> contractions = MakeContractions(schedule, lengthMs, rng);
            List<Bump> accelerations = MakeAccelerations(schedule, lengthMs, rng);

            int count = lengthMs / SamplePeriodMs + 1;
            bool extra = lengthMs % SamplePeriodMs != 0;
            double[] fhrValues = new double[count + (extra ? 1 : 0)];
            double[] uaValues = new double[fhrValues.Length];
            double ltvPhase = rng.Next() * 2 * Math.PI;
            double ltvSlowPhase = rng.Next() * 2 * Math.PI;
            double sinusPhase = 0;
            double stv = 0;
            for (int i = 0; i < fhrValues.Length; i++)
            {
                int t = i < count ? i * SamplePeriodMs : lengthMs;
                double dt = SamplePeriodMs / 1000.0;
                Dictionary<string, double> p = schedule.At(t);

                double ua0 = Get(p, "UaBaseline", 15) + Get(p, "UaOffset", 0);
                double contraction = 0;
                double decel = 0;
                foreach (Contraction c in contractions)
                {
                    if (t >= c.Start && t <= c.End)
                    {
                        contraction = Math.Max(contraction, c.Ua(t));
                        decel += c.Decel(t);
                    }
                }
                uaValues[i] = Clamp(ua0 + contraction, 0, 100);

                double accel = 0;
                foreach (Bump b in accelerations)
                {
                    accel += b.At(t);
                }

                double noise = rng.Next() * 2 - 1;
                double variability;
                if (Get(p, "FhrSinusoid", 0) != 0)
                {
                    sinusPhase += 2 * Math.PI * (4.0 / 60.0) * dt;
                    variability = 10 * Math.Sin(sinusPhase);
                }
                else
                {
                    double freq = 0.02 + Clamp(Get(p, "LTVFreq", 0.05), 0, 1) * 0.2;
                    ltvPhase += 2 * Math.PI * freq * dt;
                    ltvSlowPhase += 2 * Math.PI * 0.004 * dt;
                    double ltv = (0.7 * Math.Sin(ltvPhase) + 0.3 * Math.Sin(1.9 * ltvPhase + 1.3)) * (0.8 + 0.2 * Math.Sin(ltvSlowPhase));
                    stv = 0.6 * stv + 0.4 * noise;
                    variability = Clamp(Get(p, "LTVGain", 0), 0, 30) * ltv + Clamp(Get(p, "STVGain", 0), 0, 30) * stv;
                }

                double fhr0 = Get(p, "FhrBaseline", 140) + Get(p, "FhrOffset", 0);
                fhrValues[i] = Clamp(fhr0 + variability + accel - decel, 30, 240);
            }

            fhr.ClearData();
            ua.ClearData();
            for (int i = 0; i < fhrValues.Length; i++)
            {
                int t = i < count ? i * SamplePeriodMs : lengthMs;
                fhr.AddSample(t, Math.Round(fhrValues[i], 2));
                ua.AddSample(t, Math.Round(uaValues[i], 2));
            }
            return lengthMs;
        }

        private static List<Segment> ParsePattern(string xml, int patternIndex)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }
            Zalrevel.ScenarioFileLib.CtgPatternType pattern = new Zalrevel.ScenarioFileLib.CtgPatternType();
            try
            {
                pattern.FromXml(xml);
            }
            catch (Exception e)
            {
                Log.Info("Skipping a CTG pattern that does not parse: " + e.Message);
                return null;
            }
            List<Segment> timeline = new List<Segment>();
            Rng rng = new Rng(Seed + (uint)patternIndex * 7919u);
            long start = 0;
            foreach (Zalrevel.ScenarioFileLib.CtgPhase phase in pattern.PhaseCol)
            {
                Dictionary<string, double> values = new Dictionary<string, double>();
                foreach (Zalrevel.ScenarioFileLib.CtgParam param in phase.ParamCol)
                {
                    if (param != null && param.Id != null)
                    {
                        Put(values, param.Id, param.PrimitiveValue);
                    }
                }
                timeline.Add(new Segment { Start = (int)Math.Min(start, int.MaxValue), Values = values });
                int seconds = Math.Max(0, phase.MinDuration);
                double pick = rng.Next();
                if (phase.MaxDuration > seconds)
                {
                    seconds += (int)(pick * (phase.MaxDuration - seconds + 1));
                    seconds = Math.Min(seconds, phase.MaxDuration);
                }
                if (seconds == 0)
                {
                    break;
                }
                start += seconds * 1000L;
            }
            return timeline.Count == 0 ? null : timeline;
        }

        private static List<Contraction> MakeContractions(Schedule schedule, int lengthMs, Rng rng)
        {
            List<Contraction> list = new List<Contraction>();
            long t = 0;
            while (t <= lengthMs)
            {
                Dictionary<string, double> p = schedule.At((int)t);
                double interval = Get(p, "UaInterval", 0) * 1000;
                double duration = Get(p, "UaDuration", 0) * 1000;
                if (interval <= 0)
                {
                    int next = schedule.NextChange((int)t);
                    if (next <= t)
                    {
                        break;
                    }
                    t = next;
                    continue;
                }
                Contraction c = new Contraction(p, (int)t, duration, rng);
                if (duration > 0)
                {
                    list.Add(c);
                }
                t += (long)Math.Max(interval, 1000);
            }
            return list;
        }

        private static List<Bump> MakeAccelerations(Schedule schedule, int lengthMs, Rng rng)
        {
            List<Bump> list = new List<Bump>();
            for (long w = 0; w <= lengthMs; w += 120000)
            {
                double chance = rng.Next();
                double offset = rng.Next();
                double width = rng.Next();
                double height = rng.Next();
                double acc = Clamp(Get(schedule.At((int)w), "FhrAcc", 0), 0, 1);
                if (chance < acc)
                {
                    int start = (int)(w + offset * 80000);
                    list.Add(new Bump(start, 15000 + width * 15000, (12 + 6 * height) * (0.6 + 0.4 * acc)));
                }
            }
            return list;
        }

        private static void Put(Dictionary<string, double> target, string id, string text)
        {
            if (id == null || text == null)
            {
                return;
            }
            double d;
            bool b;
            string s = text.Trim();
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
            {
                target[id] = d;
            }
            else if (bool.TryParse(s, out b))
            {
                target[id] = b ? 1 : 0;
            }
        }

        private static double Get(Dictionary<string, double> p, string id, double fallback)
        {
            double d;
            return p.TryGetValue(id, out d) ? d : fallback;
        }

        private static double Clamp(double v, double min, double max)
        {
            return v < min ? min : (v > max ? max : v);
        }

        private static double Bell(double x)
        {
            if (x <= 0 || x >= 1)
            {
                return 0;
            }
            double s = Math.Sin(Math.PI * x);
            return s * s;
        }

        private class Segment
        {
            public int Start;
            public Dictionary<string, double> Values;
        }

        private class Schedule
        {
            private readonly List<int> starts = new List<int>();
            private readonly List<Dictionary<string, double>> sets = new List<Dictionary<string, double>>();

            public Schedule(Dictionary<string, double> baseValues, List<List<Segment>> timelines)
            {
                SortedSet<int> bounds = new SortedSet<int>();
                bounds.Add(0);
                foreach (List<Segment> timeline in timelines)
                {
                    foreach (Segment s in timeline)
                    {
                        bounds.Add(s.Start);
                    }
                }
                foreach (int b in bounds)
                {
                    Dictionary<string, double> merged = new Dictionary<string, double>(baseValues);
                    foreach (List<Segment> timeline in timelines)
                    {
                        Segment active = timeline[0];
                        foreach (Segment s in timeline)
                        {
                            if (s.Start <= b)
                            {
                                active = s;
                            }
                        }
                        foreach (KeyValuePair<string, double> kv in active.Values)
                        {
                            merged[kv.Key] = kv.Value;
                        }
                    }
                    starts.Add(b);
                    sets.Add(merged);
                }
            }

            public Dictionary<string, double> At(int t)
            {
                int i = starts.Count - 1;
                while (i > 0 && starts[i] > t)
                {
                    i--;
                }
                return sets[i];
            }

            public int NextChange(int t)
            {
                foreach (int s in starts)
                {
                    if (s > t)
                    {
                        return s;
                    }
                }
                return t;
            }
        }

        private class Bump
        {
            private readonly int start;
            private readonly double width;
            private readonly double height;

            public Bump(int start, double width, double height)
            {
                this.start = start;
                this.width = width;
                this.height = height;
            }

            public double At(int t)
            {
                return height * Bell((t - start) / width);
            }
        }

        private class Contraction
        {
            public readonly int Start;
            public readonly int End;
            private readonly double duration;
            private readonly double height;
            private readonly double early;
            private readonly double late;
            private readonly double synched;
            private readonly double variable;
            private readonly double varStart;
            private readonly double varFall;
            private readonly double varRise;
            private readonly double customDepth;
            private readonly double customStart;
            private readonly double customFall;
            private readonly double customPlateau;
            private readonly double customRise;
            private readonly double customSlope;
            private readonly double customSmooth;

            public Contraction(Dictionary<string, double> p, int start, double duration, Rng rng)
            {
                Start = start;
                this.duration = Math.Max(duration, 1000);
                height = Math.Max(0, Get(p, "UaHeight", 0));
                early = 40 * Clamp(Get(p, "FhrEarlyDecel", 0), 0, 1);
                late = 40 * Clamp(Get(p, "FhrLateDecel", 0), 0, 1);
                synched = 50 * Clamp(Get(p, "FhrSynchedDecel", 0), 0, 1);
                variable = 60 * Clamp(Get(p, "FhrVariableDecel", 0), 0, 1) * (0.5 + 0.5 * rng.Next());
                varStart = start + this.duration * (0.15 + 0.3 * rng.Next());
                varFall = 5000 + 5000 * rng.Next();
                varRise = 10000 + 10000 * rng.Next();
                customDepth = 60 * Clamp(Get(p, "FhrCustomDecelDepth", 0), 0, 1);
                customStart = start + this.duration * Clamp(Get(p, "FhrCustomDecelPreTime", 0), 0, 1);
                customFall = this.duration * Clamp(Get(p, "FhrCustomDecelDecTime", 0), 0, 3);
                customPlateau = this.duration * Clamp(Get(p, "FhrCustomDecelDuration", 1), 0, 3);
                customRise = this.duration * Clamp(Get(p, "FhrCustomDecelAccTime", 0), 0, 3);
                customSlope = Clamp(Get(p, "FhrCustomDecelSlope", 0), -1, 1);
                customSmooth = Clamp(Get(p, "FhrCustomDecelSmooth", 0.1), 0, 1);
                double end = Math.Max(start + this.duration + 30000, varStart + varFall + varRise);
                end = Math.Max(end, customStart + customFall + customPlateau + customRise);
                End = (int)Math.Min(end, int.MaxValue);
            }

            public double Ua(int t)
            {
                return height * Bell((t - Start) / duration);
            }

            public double Decel(int t)
            {
                double x = (t - Start) / duration;
                double total = early * Bell(x) + late * Bell(x - 30000 / duration) + synched * Math.Sqrt(Bell(x));
                if (variable > 0 && t >= varStart)
                {
                    double since = t - varStart;
                    if (since < varFall)
                    {
                        total += variable * since / varFall;
                    }
                    else if (since < varFall + varRise)
                    {
                        total += variable * (1 - (since - varFall) / varRise);
                    }
                }
                if (customDepth > 0 && t >= customStart)
                {
                    total += customDepth * Custom(t - customStart);
                }
                return total;
            }

            private double Custom(double since)
            {
                if (since < customFall)
                {
                    return Tilt(0) * Edge(since / customFall);
                }
                since -= customFall;
                if (since < customPlateau)
                {
                    return Tilt(since / customPlateau);
                }
                since -= customPlateau;
                if (since < customRise)
                {
                    return Tilt(1) * (1 - Edge(since / customRise));
                }
                return 0;
            }

            private double Tilt(double u)
            {
                return Math.Max(0, 1 - customSlope * 0.5 * (2 * u - 1));
            }

            private double Edge(double x)
            {
                return (1 - customSmooth) * x + customSmooth * x * x * (3 - 2 * x);
            }
        }

        private class Rng
        {
            private uint state;

            public Rng(uint seed)
            {
                state = seed == 0 ? 0x9E3779B9u : seed;
            }

            public double Next()
            {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                return state / 4294967296.0;
            }
        }
    }

    public class CtgStreamPacket
    {
        public const int MaxSamples = 400;
        private const int HeaderSize = 16;
        private static readonly byte[] Magic = new byte[] { (byte)'C', (byte)'T', (byte)'G', (byte)'1' };

        public int StartMs { get; set; }
        public int PeriodMs { get; set; }
        public double[] Fhr { get; set; }
        public double[] Ua { get; set; }

        public int Count
        {
            get { return Math.Min(Fhr == null ? 0 : Fhr.Length, Ua == null ? 0 : Ua.Length); }
        }

        public byte[] Encode()
        {
            int n = Math.Min(Count, MaxSamples);
            byte[] data = new byte[HeaderSize + n * 8];
            Array.Copy(Magic, data, 4);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(data, 4, 4), StartMs);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(data, 8, 4), PeriodMs);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(data, 12, 4), n);
            for (int i = 0; i < n; i++)
            {
                BinaryPrimitives.WriteSingleLittleEndian(new Span<byte>(data, HeaderSize + i * 8, 4), (float)Fhr[i]);
                BinaryPrimitives.WriteSingleLittleEndian(new Span<byte>(data, HeaderSize + i * 8 + 4, 4), (float)Ua[i]);
            }
            return data;
        }

        public static bool TryDecode(byte[] data, int length, out CtgStreamPacket packet)
        {
            packet = null;
            if (data == null || length < HeaderSize || length > data.Length)
            {
                return false;
            }
            for (int i = 0; i < 4; i++)
            {
                if (data[i] != Magic[i])
                {
                    return false;
                }
            }
            int start = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(data, 4, 4));
            int period = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(data, 8, 4));
            int n = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(data, 12, 4));
            if (period <= 0 || n < 0 || n > MaxSamples || length < HeaderSize + n * 8)
            {
                return false;
            }
            double[] fhrValues = new double[n];
            double[] uaValues = new double[n];
            for (int i = 0; i < n; i++)
            {
                fhrValues[i] = BinaryPrimitives.ReadSingleLittleEndian(new ReadOnlySpan<byte>(data, HeaderSize + i * 8, 4));
                uaValues[i] = BinaryPrimitives.ReadSingleLittleEndian(new ReadOnlySpan<byte>(data, HeaderSize + i * 8 + 4, 4));
            }
            packet = new CtgStreamPacket { StartMs = start, PeriodMs = period, Fhr = fhrValues, Ua = uaValues };
            return true;
        }
    }

    public class CtgReceiver : CtgCurves, IDisposable
    {
        private readonly string serverAddress;
        private readonly object setupLock = new object();
        private string multicastIP;
        private int multicastPort;
        private SharedListener listener;
        private long lastEndMs = long.MinValue;
        private bool disposed;

        public event Action BuffersUpdated;

        public CtgReceiver(string serverAddress)
        {
            this.serverAddress = serverAddress;
        }

        public string MulticastIP
        {
            get { return multicastIP; }
            set
            {
                multicastIP = value;
                Restart();
            }
        }

        public int MulticastPort
        {
            get { return multicastPort; }
            set
            {
                multicastPort = value;
                Restart();
            }
        }

        public void Reset()
        {
            lock (this)
            {
                fhr.ClearData();
                ua.ClearData();
                lastEndMs = long.MinValue;
            }
        }

        public void Dispose()
        {
            lock (setupLock)
            {
                disposed = true;
                StopListening();
            }
        }

        private void Restart()
        {
            lock (setupLock)
            {
                StopListening();
                string address = !string.IsNullOrEmpty(multicastIP) ? multicastIP : serverAddress;
                if (disposed || multicastPort <= 0 || multicastPort > 65535 || string.IsNullOrEmpty(address))
                {
                    return;
                }
                IPAddress ip = Resolve(address);
                if (ip == null)
                {
                    Log.Info("Cannot resolve CTG stream address " + address);
                    return;
                }
                IPAddress any = ip.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
                IPAddress group = null;
                IPAddress bind = any;
                if (IsMulticast(ip))
                {
                    group = ip;
                }
                else if (IsLocal(ip))
                {
                    bind = ip;
                }
                listener = SharedListener.Subscribe(bind, multicastPort, group, this);
            }
        }

        private void StopListening()
        {
            if (listener != null)
            {
                listener.Unsubscribe(this);
                listener = null;
            }
        }

        private void OnPacket(CtgStreamPacket packet)
        {
            lock (this)
            {
                if (lastEndMs != long.MinValue && packet.StartMs < lastEndMs - 2000)
                {
                    fhr.RemoveFrom(packet.StartMs);
                    ua.RemoveFrom(packet.StartMs);
                }
                fhr.SamplePeriodMs = packet.PeriodMs;
                ua.SamplePeriodMs = packet.PeriodMs;
                fhr.AddSamples(packet.StartMs, packet.PeriodMs, packet.Fhr);
                ua.AddSamples(packet.StartMs, packet.PeriodMs, packet.Ua);
                lastEndMs = packet.StartMs + (long)Math.Max(0, packet.Count - 1) * packet.PeriodMs;
            }
            Action handler = BuffersUpdated;
            if (handler != null)
            {
                handler();
            }
        }

        internal static IPAddress Resolve(string address)
        {
            IPAddress ip;
            if (IPAddress.TryParse(address.Trim(), out ip))
            {
                return ip;
            }
            try
            {
                IPAddress[] all = Dns.GetHostAddresses(address.Trim());
                foreach (IPAddress a in all)
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return a;
                    }
                }
                return all.Length > 0 ? all[0] : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static bool IsMulticast(IPAddress ip)
        {
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return ip.IsIPv6Multicast;
            }
            byte first = ip.GetAddressBytes()[0];
            return first >= 224 && first <= 239;
        }

        private static bool IsLocal(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip))
            {
                return true;
            }
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation info in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (info.Address.Equals(ip))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private sealed class SharedListener
        {
            private static readonly object registryLock = new object();
            private static readonly Dictionary<string, SharedListener> listeners = new Dictionary<string, SharedListener>();

            private readonly string key;
            private readonly Socket socket;
            private readonly List<CtgReceiver> receivers = new List<CtgReceiver>();
            private readonly HashSet<string> groups = new HashSet<string>();
            private readonly Thread thread;
            private volatile bool closed;

            private SharedListener(string key, IPAddress bind, int port)
            {
                this.key = key;
                socket = new Socket(bind.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.ReceiveTimeout = 500;
                    socket.Bind(new IPEndPoint(bind, port));
                }
                catch (Exception)
                {
                    socket.Dispose();
                    throw;
                }
                thread = new Thread(Run);
                thread.IsBackground = true;
                thread.Name = "CtgReceiver " + key;
                thread.Start();
            }

            public static SharedListener Subscribe(IPAddress bind, int port, IPAddress group, CtgReceiver receiver)
            {
                lock (registryLock)
                {
                    string key = bind + "|" + port;
                    SharedListener listener;
                    if (!listeners.TryGetValue(key, out listener))
                    {
                        try
                        {
                            listener = new SharedListener(key, bind, port);
                        }
                        catch (Exception e)
                        {
                            Log.Info("Cannot listen for the CTG stream on " + bind + ":" + port + ": " + e.Message);
                            return null;
                        }
                        listeners[key] = listener;
                        Log.Info("Listening for the CTG stream on " + bind + ":" + port);
                    }
                    if (group != null && listener.groups.Add(group.ToString()))
                    {
                        try
                        {
                            if (group.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                listener.socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(group));
                            }
                            else
                            {
                                listener.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, IPAddress.Any));
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Info("Cannot join CTG stream group " + group + ": " + e.Message);
                        }
                    }
                    lock (listener.receivers)
                    {
                        listener.receivers.Add(receiver);
                    }
                    return listener;
                }
            }

            public void Unsubscribe(CtgReceiver receiver)
            {
                bool close = false;
                lock (registryLock)
                {
                    lock (receivers)
                    {
                        receivers.Remove(receiver);
                        close = receivers.Count == 0;
                    }
                    if (close)
                    {
                        listeners.Remove(key);
                        closed = true;
                    }
                }
                if (close)
                {
                    try
                    {
                        socket.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    if (Thread.CurrentThread != thread)
                    {
                        thread.Join(2000);
                    }
                }
            }

            private void Run()
            {
                byte[] buffer = new byte[65536];
                while (!closed)
                {
                    int length;
                    try
                    {
                        length = socket.Receive(buffer);
                    }
                    catch (SocketException e)
                    {
                        if (e.SocketErrorCode != SocketError.TimedOut && !closed)
                        {
                            Thread.Sleep(100);
                        }
                        continue;
                    }
                    catch (Exception)
                    {
                        if (!closed)
                        {
                            Thread.Sleep(100);
                        }
                        continue;
                    }
                    CtgStreamPacket packet;
                    if (!CtgStreamPacket.TryDecode(buffer, length, out packet))
                    {
                        continue;
                    }
                    CtgReceiver[] targets;
                    lock (receivers)
                    {
                        targets = receivers.ToArray();
                    }
                    foreach (CtgReceiver r in targets)
                    {
                        try
                        {
                            r.OnPacket(packet);
                        }
                        catch (Exception e)
                        {
                            Log.Info("CTG stream receiver failed: " + e.Message);
                        }
                    }
                }
            }
        }
    }
}
