using System.Collections.Generic;

namespace KerbTac.Core
{
    /// <summary>One entry of events.json. Fluent setters let recorders build an event in one statement.</summary>
    public sealed class KerbTacEvent
    {
        public double Ut;
        public string Type;
        public string VesselId;
        public string TargetId;
        public string SourceId;
        public string Weapon;
        public string Outcome;
        public string PartId;
        /// <summary>Negative means not recorded, because engine 0 and a zero range or damage are real values.</summary>
        public int EngineIndex = -1;
        public double Range = -1;
        public double Aspect = -1;
        public double Damage = -1;
        public bool HasPosition;
        public string Body;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public List<EventField> Data = new List<EventField>();

        public KerbTacEvent WithPosition(string body, double lat, double lon, double alt)
        {
            Body = body;
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            HasPosition = true;
            return this;
        }

        /// <summary>Replaces an entry of the same name, so a key is never written twice in "data".</summary>
        public KerbTacEvent WithData(string name, JsonValue value)
        {
            for (int i = 0; i < Data.Count; i++)
            {
                if (Data[i].Name != name) continue;
                Data[i] = new EventField(name, value);
                return this;
            }
            Data.Add(new EventField(name, value));
            return this;
        }

        public KerbTacEvent WithSource(string sourceId)
        {
            SourceId = sourceId;
            return this;
        }

        public KerbTacEvent WithWeapon(string weapon)
        {
            Weapon = weapon;
            return this;
        }

        public KerbTacEvent WithOutcome(string outcome)
        {
            Outcome = outcome;
            return this;
        }
    }
}
