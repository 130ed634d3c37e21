// Stand-in for the simulator maker's scenario file data-binding classes (Zalrevel.ScenarioFileLib),
// which can't be had. It holds the CTG pattern part only, in a plain XML form of its own:
// <CtgPatterns><Pattern Id=".." Type=".."><Description>..</Description><Param Id=".." Value=".."/>
// <Phase MinDuration=".." MaxDuration=".."><Param Id=".." Value=".."/></Phase></Pattern></CtgPatterns>
// RESPONSET_CtgFhrHistory, the response the FHR trend dialog changes, is the server's FHR baseline.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LiquidTechnologies.Runtime;

namespace Zalrevel.ScenarioFileLib
{
    public class Enumerations
    {
        public enum CtgPatternEnum
        {
            Combined,
            FHR,
            FHR_BV,
            FHR_UA
        }

        public enum AllResponsesEnum
        {
            RESPONSET_CtgFhrHistory = 1
        }

        public static string AllResponsesEnumToString(AllResponsesEnum value)
        {
            switch (value)
            {
                case AllResponsesEnum.RESPONSET_CtgFhrHistory:
                    return "Zalrevel.Response.CTG.FHR.Baseline";
                default:
                    return value.ToString();
            }
        }
    }

    public class CtgParam
    {
        public string Id { get; set; }
        public string PrimitiveValue { get; set; }

        internal XElement ToElement()
        {
            return new XElement("Param", new XAttribute("Id", Id ?? ""), new XAttribute("Value", PrimitiveValue ?? ""));
        }

        internal static CtgParam FromElement(XElement e)
        {
            return new CtgParam { Id = (string)e.Attribute("Id"), PrimitiveValue = (string)e.Attribute("Value") };
        }
    }

    public class CtgPhase
    {
        public int MinDuration { get; set; }
        public int MaxDuration { get; set; }
        public List<CtgParam> ParamCol { get; } = new List<CtgParam>();

        public string ToXml()
        {
            return ToElement().ToString(SaveOptions.DisableFormatting);
        }

        internal XElement ToElement()
        {
            return new XElement("Phase",
                new XAttribute("MinDuration", MinDuration),
                new XAttribute("MaxDuration", MaxDuration),
                ParamCol.Select(p => p.ToElement()));
        }

        internal static CtgPhase FromElement(XElement e)
        {
            var phase = new CtgPhase
            {
                MinDuration = (int?)e.Attribute("MinDuration") ?? 0,
                MaxDuration = (int?)e.Attribute("MaxDuration") ?? 0
            };
            phase.ParamCol.AddRange(e.Elements("Param").Select(CtgParam.FromElement));
            return phase;
        }
    }

    public class CtgPatternType
    {
        private readonly string elementName;
        private string description;

        public CtgPatternType() : this("CtgPattern")
        {
        }

        public CtgPatternType(string elementName)
        {
            this.elementName = elementName;
        }

        public string Id { get; set; }
        public Enumerations.CtgPatternEnum Type { get; set; }
        public bool IsValidDescription { get; set; }
        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                IsValidDescription = true;
            }
        }
        public List<CtgParam> ParamCol { get; } = new List<CtgParam>();
        public List<CtgPhase> PhaseCol { get; } = new List<CtgPhase>();

        public void FromXml(string xml)
        {
            Load(XElement.Parse(xml));
        }

        public string ToXml()
        {
            return ToElement().ToString(SaveOptions.DisableFormatting);
        }

        public string ToXml(bool includeDocHeader, System.Xml.Formatting formatting, EOLType eol, SerializationContext context)
        {
            var text = ToElement().ToString(formatting == System.Xml.Formatting.Indented ? SaveOptions.None : SaveOptions.DisableFormatting);
            text = text.Replace("\r\n", "\n").Replace("\n", eol == EOLType.CRLF ? "\r\n" : "\n");
            return includeDocHeader ? "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + (eol == EOLType.CRLF ? "\r\n" : "\n") + text : text;
        }

        internal XElement ToElement()
        {
            var e = new XElement(elementName, new XAttribute("Id", Id ?? ""), new XAttribute("Type", Type));
            if (IsValidDescription)
            {
                e.Add(new XElement("Description", Description ?? ""));
            }
            e.Add(ParamCol.Select(p => p.ToElement()));
            e.Add(PhaseCol.Select(p => p.ToElement()));
            return e;
        }

        internal void Load(XElement e)
        {
            Id = (string)e.Attribute("Id") ?? "";
            Enumerations.CtgPatternEnum type;
            Type = Enum.TryParse((string)e.Attribute("Type"), out type) ? type : Enumerations.CtgPatternEnum.Combined;
            var desc = e.Element("Description");
            IsValidDescription = false;
            if (desc != null)
            {
                Description = desc.Value;
            }
            ParamCol.Clear();
            ParamCol.AddRange(e.Elements("Param").Select(CtgParam.FromElement));
            PhaseCol.Clear();
            PhaseCol.AddRange(e.Elements("Phase").Select(CtgPhase.FromElement));
        }
    }

    public class CtgPatterns
    {
        public List<CtgPatternType> PatternCol { get; } = new List<CtgPatternType>();

        public void FromXml(string xml)
        {
            PatternCol.Clear();
            foreach (var e in XElement.Parse(xml).Elements())
            {
                var pattern = new CtgPatternType("Pattern");
                pattern.Load(e);
                PatternCol.Add(pattern);
            }
        }

        public string ToXml()
        {
            return new XElement("CtgPatterns", PatternCol.Select(p => p.ToElement())).ToString();
        }
    }
}
