// Part of the simulator server stand-in: sends the CTG stream that CtgStreaming.CtgReceiver reads.
// On each tick of the session clock ("centiSeconds") it computes the FHR and UA samples up to now with
// CtgStreaming.CtgPreviewData from the server's CTG patterns and response parameters (the FHR and UA
// baselines in every case; a pattern phase's own baseline wins), sends them over UDP
// to the configured stream address and port only (CtgStreaming.CtgStreamPacket format), and writes the
// newest FHR to "Zalrevel.Response.CTG.FHR.Rate".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using CtgStreaming;
using NetParamLibCS;

namespace NetClientLib
{
    public class CtgStreamSender : IDisposable
    {
        private const string ListName = "CL";
        private const int Period = CtgPreviewData.SamplePeriodMs;
        private const int LookAheadMs = 10 * 60 * 1000;
        private const int MaxCatchUpMs = 10 * 60 * 1000;

        private static readonly string[,] BaselineIds =
        {
            { "FhrBaseline", "Zalrevel.Response.CTG.FHR.Baseline" },
            { "UaBaseline", "Zalrevel.Response.CTG.UA.Baseline" }
        };

        private static readonly string[,] FhrIds =
        {
            { "FhrOffset", "Zalrevel.Response.CTG.FHR.Offset" },
            { "FhrAcc", "Zalrevel.Response.CTG.FHR.Acceleration" },
            { "FhrEarlyDecel", "Zalrevel.Response.CTG.FHR.EarlyDeceleration" },
            { "FhrLateDecel", "Zalrevel.Response.CTG.FHR.LateDeceleration" },
            { "FhrVariableDecel", "Zalrevel.Response.CTG.FHR.VariableDeceleration" },
            { "FhrSynchedDecel", "Zalrevel.Response.CTG.FHR.SynchedDeceleration" },
            { "FhrSinusoid", "Zalrevel.Response.CTG.FHR.Sinusoid" }
        };

        private static readonly string[,] BvIds =
        {
            { "LTVGain", "Zalrevel.Response.CTG.BV.LTVGain" },
            { "LTVFreq", "Zalrevel.Response.CTG.BV.LTVFreq" },
            { "STVGain", "Zalrevel.Response.CTG.BV.STVGain" }
        };

        private static readonly string[,] UaIds =
        {
            { "UaOffset", "Zalrevel.Response.CTG.UA.Offset" },
            { "UaInterval", "Zalrevel.Response.CTG.UA.Interval" },
            { "UaDuration", "Zalrevel.Response.CTG.UA.Duration" },
            { "UaHeight", "Zalrevel.Response.CTG.UA.ContractionHeight" }
        };

        private readonly object sync = new object();
        private readonly CtgPreviewData engine = new CtgPreviewData();

        private ParameterVariableInteger centiSeconds;
        private ParameterDocValue<string> ipDoc;
        private ParameterDocValue<int> portDoc;
        private ParameterDocValue<int> rateDoc;
        private ParameterDocValue<string> combinedPattern;
        private ParameterDocValue<string> fhrPattern;
        private ParameterDocValue<string> bvPattern;
        private ParameterDocValue<string> uaPattern;
        private Dictionary<string, ParameterDoc> baselineDocs;
        private Dictionary<string, ParameterDoc> fhrDocs;
        private Dictionary<string, ParameterDoc> bvDocs;
        private Dictionary<string, ParameterDoc> uaDocs;
        private bool listenersAdded;

        private bool running;
        private bool curveDirty = true;
        private bool targetDirty = true;
        private int originMs;
        private int lastSentMs;
        private int previousNowMs;
        private double[] fhrCurve;
        private double[] uaCurve;
        private Socket socket;
        private IPEndPoint target;
        private int lastRate = int.MinValue;

        public void Start()
        {
            lock (sync)
            {
                if (running)
                {
                    return;
                }
                SetupParameters();
                int now = NowMs();
                running = true;
                curveDirty = true;
                targetDirty = true;
                originMs = 0;
                previousNowMs = now;
                lastSentMs = Floor(now) - Period;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                running = false;
                CloseSocket();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void SetupParameters()
        {
            if (listenersAdded)
            {
                return;
            }
            ParameterMaker maker = ParameterMaker.sGet();
            centiSeconds = maker.createServerMirrorParameter(ListName, "centiSeconds", ParameterType.String) as ParameterVariableInteger;
            ipDoc = maker.createServerMirrorParameter(ListName, "Zalrevel.Control.CTG.StreamIP", ParameterType.String) as ParameterDocValue<string>;
            portDoc = maker.createServerMirrorParameter(ListName, "Zalrevel.Control.CTG.StreamPort", ParameterType.String) as ParameterDocValue<int>;
            rateDoc = maker.createServerMirrorParameter(ListName, "Zalrevel.Response.CTG.FHR.Rate", ParameterType.String) as ParameterDocValue<int>;
            combinedPattern = maker.createServerMirrorParameter(ListName, "Zalrevel.Control.CTG.Combined.Pattern", ParameterType.String) as ParameterDocValue<string>;
            fhrPattern = maker.createServerMirrorParameter(ListName, "Zalrevel.Control.CTG.FHR.Pattern", ParameterType.String) as ParameterDocValue<string>;
            bvPattern = maker.createServerMirrorParameter(ListName, "Zalrevel.Control.CTG.BV.Pattern", ParameterType.String) as ParameterDocValue<string>;
            uaPattern = maker.createServerMirrorParameter(ListName, "Zalrevel.Control.CTG.UA.Pattern", ParameterType.String) as ParameterDocValue<string>;
            baselineDocs = MakeDocs(maker, BaselineIds);
            fhrDocs = MakeDocs(maker, FhrIds);
            bvDocs = MakeDocs(maker, BvIds);
            uaDocs = MakeDocs(maker, UaIds);

            if (centiSeconds != null)
            {
                centiSeconds.AddValueListener(OnClock);
            }
            if (ipDoc != null)
            {
                ipDoc.AddValueListener(OnTargetChanged);
            }
            if (portDoc != null)
            {
                portDoc.AddValueListener(OnTargetChanged);
            }
            foreach (ParameterDocValue<string> doc in new ParameterDocValue<string>[] { combinedPattern, fhrPattern, bvPattern, uaPattern })
            {
                if (doc != null)
                {
                    doc.AddValueListener(OnPatternChanged);
                }
            }
            foreach (Dictionary<string, ParameterDoc> docs in new Dictionary<string, ParameterDoc>[] { baselineDocs, fhrDocs, bvDocs, uaDocs })
            {
                foreach (ParameterDoc doc in docs.Values)
                {
                    AddListener(doc, OnValueChanged);
                }
            }
            listenersAdded = true;
        }

        private static Dictionary<string, ParameterDoc> MakeDocs(ParameterMaker maker, string[,] ids)
        {
            Dictionary<string, ParameterDoc> docs = new Dictionary<string, ParameterDoc>();
            for (int i = 0; i < ids.GetLength(0); i++)
            {
                ParameterDoc doc = maker.createServerMirrorParameter(ListName, ids[i, 1], ParameterType.String);
                if (doc != null)
                {
                    docs[ids[i, 0]] = doc;
                }
            }
            return docs;
        }

        private static void AddListener(ParameterDoc doc, PropertyChangedEventHandler handler)
        {
            if (doc is ParameterDocValue<double>)
            {
                ((ParameterDocValue<double>)doc).AddValueListener(handler);
            }
            else if (doc is ParameterDocValue<int>)
            {
                ((ParameterDocValue<int>)doc).AddValueListener(handler);
            }
            else if (doc is ParameterDocValue<bool>)
            {
                ((ParameterDocValue<bool>)doc).AddValueListener(handler);
            }
            else if (doc is ParameterDocValue<string>)
            {
                ((ParameterDocValue<string>)doc).AddValueListener(handler);
            }
        }

        private static string ReadDoc(ParameterDoc doc)
        {
            if (doc is ParameterDocValue<double>)
            {
                return ((ParameterDocValue<double>)doc).paramValue.ToString(CultureInfo.InvariantCulture);
            }
            if (doc is ParameterDocValue<int>)
            {
                return ((ParameterDocValue<int>)doc).paramValue.ToString(CultureInfo.InvariantCulture);
            }
            if (doc is ParameterDocValue<bool>)
            {
                return ((ParameterDocValue<bool>)doc).paramValue.ToString();
            }
            if (doc is ParameterDocValue<string>)
            {
                return ((ParameterDocValue<string>)doc).paramValue;
            }
            return null;
        }

        private void OnTargetChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (sync)
            {
                targetDirty = true;
            }
        }

        private void OnValueChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (sync)
            {
                curveDirty = true;
            }
        }

        private void OnPatternChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (sync)
            {
                curveDirty = true;
                originMs = Floor(NowMs());
            }
        }

        private void OnClock(object sender, PropertyChangedEventArgs e)
        {
            int rate;
            lock (sync)
            {
                if (!running)
                {
                    return;
                }
                try
                {
                    rate = Tick(NowMs());
                }
                catch (Exception ex)
                {
                    Log.Info("CTG stream sender failed: " + ex.Message);
                    return;
                }
            }
            if (rate != int.MinValue && rateDoc != null)
            {
                rateDoc.paramValue = rate;
            }
        }

        private int Tick(int now)
        {
            if (now < previousNowMs)
            {
                originMs = 0;
                curveDirty = true;
                lastSentMs = Floor(now) - Period;
            }
            previousNowMs = now;
            int from = lastSentMs + Period;
            int to = Floor(now);
            if (to < from)
            {
                return int.MinValue;
            }
            if (to - from > MaxCatchUpMs)
            {
                from = to - MaxCatchUpMs;
            }
            EnsureCurve(to);
            int count = (to - from) / Period + 1;
            double[] fhr = new double[count];
            double[] ua = new double[count];
            for (int i = 0; i < count; i++)
            {
                int index = (from + i * Period - originMs) / Period;
                bool valid = index >= 0 && index < fhrCurve.Length;
                fhr[i] = valid ? fhrCurve[index] : double.NaN;
                ua[i] = valid ? uaCurve[index] : double.NaN;
            }
            Send(from, fhr, ua);
            lastSentMs = to;

            double newest = fhr[count - 1];
            if (double.IsNaN(newest))
            {
                return int.MinValue;
            }
            int rate = (int)Math.Round(newest);
            if (rate == lastRate)
            {
                return int.MinValue;
            }
            lastRate = rate;
            return rate;
        }

        private void EnsureCurve(int toMs)
        {
            int need = toMs - originMs;
            if (!curveDirty && fhrCurve != null && (fhrCurve.Length - 1) * Period >= need)
            {
                return;
            }
            int length = Floor(Math.Max(0, need) + LookAheadMs);
            List<string> patterns = new List<string>();
            Dictionary<string, string> values = new Dictionary<string, string>();
            string combined = combinedPattern != null ? combinedPattern.paramValue : null;
            AddValues(baselineDocs, values);
            if (!string.IsNullOrEmpty(combined))
            {
                patterns.Add(combined);
            }
            else
            {
                AddPatternOrValues(fhrPattern, fhrDocs, patterns, values);
                AddPatternOrValues(bvPattern, bvDocs, patterns, values);
                AddPatternOrValues(uaPattern, uaDocs, patterns, values);
            }
            engine.CreateData(patterns, values, length, 1);
            fhrCurve = ToArray(engine.GetBuffer("FHR").GetSamplesArray(0, length, Period));
            uaCurve = ToArray(engine.GetBuffer("UA").GetSamplesArray(0, length, Period));
            curveDirty = false;
        }

        private static void AddPatternOrValues(ParameterDocValue<string> patternDoc, Dictionary<string, ParameterDoc> docs, List<string> patterns, Dictionary<string, string> values)
        {
            string pattern = patternDoc != null ? patternDoc.paramValue : null;
            if (!string.IsNullOrEmpty(pattern))
            {
                patterns.Add(pattern);
            }
            else
            {
                AddValues(docs, values);
            }
        }

        private static void AddValues(Dictionary<string, ParameterDoc> docs, Dictionary<string, string> values)
        {
            foreach (KeyValuePair<string, ParameterDoc> kv in docs)
            {
                string value = ReadDoc(kv.Value);
                if (value != null)
                {
                    values[kv.Key] = value;
                }
            }
        }

        private static double[] ToArray(List<double> samples)
        {
            double[] result = new double[samples.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = samples[i] == double.MaxValue ? double.NaN : samples[i];
            }
            return result;
        }

        private void Send(int startMs, double[] fhr, double[] ua)
        {
            if (targetDirty)
            {
                UpdateTarget();
            }
            if (socket == null || target == null)
            {
                return;
            }
            for (int offset = 0; offset < fhr.Length; offset += CtgStreamPacket.MaxSamples)
            {
                int n = Math.Min(CtgStreamPacket.MaxSamples, fhr.Length - offset);
                double[] f = new double[n];
                double[] u = new double[n];
                Array.Copy(fhr, offset, f, 0, n);
                Array.Copy(ua, offset, u, 0, n);
                CtgStreamPacket packet = new CtgStreamPacket { StartMs = startMs + offset * Period, PeriodMs = Period, Fhr = f, Ua = u };
                try
                {
                    socket.SendTo(packet.Encode(), target);
                }
                catch (Exception ex)
                {
                    Log.Info("Cannot send the CTG stream to " + target + ": " + ex.Message);
                    return;
                }
            }
        }

        private void UpdateTarget()
        {
            CloseSocket();
            targetDirty = false;
            target = null;
            string address = ipDoc != null ? ipDoc.paramValue : null;
            int port = portDoc != null ? portDoc.paramValue : 0;
            if (string.IsNullOrEmpty(address))
            {
                address = "127.0.0.1";
            }
            if (port <= 0 || port > 65535)
            {
                return;
            }
            IPAddress ip = CtgReceiver.Resolve(address);
            if (ip == null)
            {
                Log.Info("Cannot resolve the CTG stream address " + address);
                return;
            }
            try
            {
                socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                if (CtgReceiver.IsMulticast(ip))
                {
                    SocketOptionLevel level = ip.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP;
                    socket.SetSocketOption(level, SocketOptionName.MulticastTimeToLive, 1);
                    socket.SetSocketOption(level, SocketOptionName.MulticastLoopback, true);
                }
                target = new IPEndPoint(ip, port);
            }
            catch (Exception ex)
            {
                Log.Info("Cannot open the CTG stream socket: " + ex.Message);
                CloseSocket();
            }
        }

        private void CloseSocket()
        {
            if (socket != null)
            {
                try
                {
                    socket.Dispose();
                }
                catch (Exception)
                {
                }
                socket = null;
            }
            targetDirty = true;
        }

        private int NowMs()
        {
            return centiSeconds != null ? centiSeconds.paramValue * 10 : 0;
        }

        private static int Floor(int ms)
        {
            int q = ms / Period;
            if (ms < 0 && ms % Period != 0)
            {
                q--;
            }
            return q * Period;
        }
    }
}
