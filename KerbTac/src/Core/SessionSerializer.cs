/*
 * Turns a recorded session into the JSON documents of a KerbTac v1 archive and into a plain-text
 * readme, each returned as a string except for one streaming vessel writer. Every writer builds
 * its output through a JsonWriter. Optional members are left out when they hold a sentinel, so
 * readers can tell a missing key from a recorded value. The manifest ties the other documents
 * together by naming bodies.json, events.json, any optional section files the caller flags, and
 * one vessels/<id>.json path per vessel from TrackPath. Sampled tracks are stored column-wise,
 * with one array per field, and the shared helpers keep each column's length equal to the sample
 * count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace KerbTac.Core
{
    /// <summary>Renders KerbTac v1 archive documents as JSON text.</summary>
    public static class SessionSerializer
    {
        /// <summary>manifest.json, the index document.</summary>
        public static string WriteManifest(SessionInfo session, IList<VesselInfo> vessels,
            bool hasActors = false, bool hasEffects = false, bool hasLocks = false, bool hasSummary = false)
        {
            // The 2048 passed to the writer is only a starting size; longer manifests still
            // serialize in full.
            var w = new JsonWriter(2048);
            w.BeginObject();
            w.Prop("format", KerbTacVersion.FormatName);
            w.Prop("formatVersion", KerbTacVersion.FormatVersion);
            w.Prop("formatRevision", KerbTacVersion.FormatRevision);

            // The generator block is always written, even when its name or version is unset.
            w.Name("generator").BeginObject()
                .Prop("name", session.GeneratorName)
                .Prop("version", session.GeneratorVersion)
             .EndObject();

            // kspVersion falls back to "unknown" and scene falls back to "FLIGHT". Those two keys
            // always appear, while unityVersion and saveName appear only when set.
            w.Name("game").BeginObject()
                .Prop("kspVersion", session.KspVersion ?? "unknown");
            if (!string.IsNullOrEmpty(session.UnityVersion)) w.Prop("unityVersion", session.UnityVersion);
            if (session.SaveName != null) w.Prop("saveName", session.SaveName);
            w.Prop("scene", session.Scene ?? "FLIGHT")
             .EndObject();

            // The mission block is left out entirely when the session has no mission.
            if (session.Mission != null)
                WriteMission(w, session.Mission);

            w.Name("session").BeginObject()
                .Prop("id", session.Id)
                .Prop("name", session.Name)
                .Prop("startUt", session.StartUt)
                .Prop("endUt", session.EndUt);
            if (!string.IsNullOrEmpty(session.RecordingMode)) w.Prop("recordingMode", session.RecordingMode);
            // A ut0 of exactly 0.0 is treated as unset and not written. Per the readme text,
            // readers then measure T+ from startUt.
            if (session.Ut0 != 0.0) w.Prop("ut0", session.Ut0);
            // Wall-clock times are formatted by SessionInfo.FormatIsoUtc, so they share one format
            // with the readme.
            w.Prop("startWall", SessionInfo.FormatIsoUtc(session.StartWallUtc))
             .Prop("endWall", SessionInfo.FormatIsoUtc(session.EndWallUtc))
             .Prop("duration", session.Duration);

            // A null or empty gap list drops the "gaps" key instead of writing an empty array.
            if (session.Gaps != null && session.Gaps.Count > 0)
            {
                w.Name("gaps").BeginArray();
                for (int i = 0; i < session.Gaps.Count; i++)
                {
                    var gap = session.Gaps[i];
                    w.BeginObject()
                        .Prop("startUt", gap.StartUt)
                        .Prop("endUt", gap.EndUt)
                        .Prop("reason", gap.Reason ?? "unknown")
                     .EndObject();
                }
                w.EndArray();
            }
            // A chapter with no reason is written with "manual", while a gap with no reason gets
            // "unknown".
            if (session.Chapters != null && session.Chapters.Count > 0)
            {
                w.Name("chapters").BeginArray();
                for (int i = 0; i < session.Chapters.Count; i++)
                {
                    var chapter = session.Chapters[i];
                    w.BeginObject()
                        .Prop("id", chapter.Id)
                        .Prop("name", chapter.Name)
                        .Prop("startUt", chapter.StartUt)
                        .Prop("endUt", chapter.EndUt)
                        .Prop("reason", chapter.Reason ?? "manual")
                     .EndObject();
                }
                w.EndArray();
            }
            // This closes the "session" object; the section file references that follow belong to
            // the top-level manifest object.
            w.EndObject();

            // bodies.json and events.json are always listed. Each flag only adds its file name, so
            // the caller must write the matching document itself whenever it sets a flag.
            w.Prop("bodies", "bodies.json");
            w.Prop("events", "events.json");
            if (hasActors) w.Prop("actors", "actors.json");
            if (hasEffects) w.Prop("effects", "effects.json");
            if (hasLocks) w.Prop("locks", "locks.json");
            if (hasSummary) w.Prop("summary", "summary.json");

            // Each vessel entry mirrors the header of its track file and adds counts plus the
            // track path. The vessels array is always present, even when empty.
            w.Name("vessels").BeginArray();
            for (int i = 0; i < vessels.Count; i++)
            {
                VesselInfo v = vessels[i];
                w.BeginObject()
                    .Prop("id", v.Id)
                    .Prop("name", v.Name)
                    .Prop("type", v.Type)
                    .Prop("body", v.Body)
                    .Prop("color", v.Color);
                // team is written as an explicit JSON null when missing, while other absent
                // optional strings are omitted.
                if (v.Team == null) w.PropNull("team"); else w.Prop("team", v.Team);
                if (!string.IsNullOrEmpty(v.RootPart)) w.Prop("rootPart", v.RootPart);
                if (!string.IsNullOrEmpty(v.Callsign)) w.Prop("callsign", v.Callsign);
                // side "neutral" and kind "unknown" count as defaults and are not written, exactly
                // like null.
                if (v.Side != null && v.Side != "neutral") w.Prop("side", v.Side);
                if (v.Kind != null && v.Kind != "unknown") w.Prop("kind", v.Kind);
                WriteVesselExtras(w, v);
                // Health is omitted only when it equals 1.0 exactly; any other value, including 0,
                // is written.
                if (v.Health != 1.0) w.Prop("health", v.Health);
                if (v.Loadout != null && v.Loadout.Count > 0)
                {
                    w.Name("loadout").BeginArray();
                    for (int j = 0; j < v.Loadout.Count; j++) w.Value(v.Loadout[j]);
                    w.EndArray();
                }
                // track is built with TrackPath, so it matches the archive path the vessel
                // document is stored under.
                w.Prop("partCount", v.PartCount)
                    .Prop("crewCount", v.CrewCount)
                    .Prop("track", TrackPath(v.Id))
                 .EndObject();
            }
            w.EndArray();

            w.EndObject();
            return w.ToString();
        }

        /// <summary>
        /// Writes the optional vessel fields shared by the manifest entry and the vessel track
        /// document, so both places stay in step. Strings are skipped when null or empty, and
        /// stageIndex is skipped when negative.
        /// </summary>
        private static void WriteVesselExtras(JsonWriter w, VesselInfo v)
        {
            if (!string.IsNullOrEmpty(v.Role)) w.Prop("role", v.Role);
            if (!string.IsNullOrEmpty(v.ParentId)) w.Prop("parentId", v.ParentId);
            if (v.StageIndex >= 0) w.Prop("stageIndex", v.StageIndex);
            if (v.SeparatedUt.HasValue) w.Prop("separatedUt", v.SeparatedUt.Value);
            if (!string.IsNullOrEmpty(v.ModelRole)) w.Prop("modelRole", v.ModelRole);
            // The threat block is written only when Threat reports HasAny. It then writes all
            // three ranges, including any that are zero.
            if (v.Threat != null && v.Threat.HasAny)
                w.Name("threat").BeginObject()
                    .Prop("missileRangeM", v.Threat.MissileRangeM)
                    .Prop("radarRangeM", v.Threat.RadarRangeM)
                    .Prop("threatRadiusM", v.Threat.ThreatRadiusM)
                 .EndObject();
        }

        /// <summary>
        /// Each mission field is written only when non-null, so an empty string is still written.
        /// Tags are skipped when null or empty.
        /// </summary>
        private static void WriteMission(JsonWriter w, MissionInfo mission)
        {
            w.Name("mission").BeginObject();
            if (mission.Title != null) w.Prop("title", mission.Title);
            if (mission.Category != null) w.Prop("category", mission.Category);
            if (mission.Briefing != null) w.Prop("briefing", mission.Briefing);
            if (mission.Debriefing != null) w.Prop("debriefing", mission.Debriefing);
            if (mission.Theater != null) w.Prop("theater", mission.Theater);
            if (mission.Author != null) w.Prop("author", mission.Author);
            if (mission.Notes != null) w.Prop("notes", mission.Notes);
            if (mission.Tags != null && mission.Tags.Count > 0)
            {
                w.Name("tags").BeginArray();
                for (int i = 0; i < mission.Tags.Count; i++) w.Value(mission.Tags[i]);
                w.EndArray();
            }
            w.EndObject();
        }

        /// <summary>
        /// Linear scan of the event's data entries by exact, case-sensitive name. WriteEvents uses
        /// it to avoid writing a key twice inside the data object.
        /// </summary>
        private static bool HasData(KerbTacEvent e, string name)
        {
            for (int i = 0; i < e.Data.Count; i++)
                if (e.Data[i].Name == name) return true;
            return false;
        }

        /// <summary>Archive-relative path of one vessel's track document.</summary>
        public static string TrackPath(string vesselId) { return "vessels/" + vesselId + ".json"; }

        /// <summary>Serializes the non-vessel entities with compact parallel arrays.</summary>
        public static string WriteActors(IList<ActorInfo> actors)
        {
            // The capacity hint is 512 characters per actor with a floor of 256; it only affects
            // preallocation.
            var w = new JsonWriter(Math.Max(256, actors.Count * 512));
            w.BeginObject().Name("actors").BeginArray();
            for (int i = 0; i < actors.Count; i++)
            {
                ActorInfo actor = actors[i];
                // Here optional strings are skipped only when null, unlike the manifest's
                // null-or-empty checks. ParentId and TargetId are written under the shorter keys
                // "parent" and "target".
                w.BeginObject().Prop("id", actor.Id);
                if (actor.Name != null) w.Prop("name", actor.Name);
                if (actor.Kind != null) w.Prop("kind", actor.Kind);
                if (actor.Side != null) w.Prop("side", actor.Side);
                if (actor.ParentId != null) w.Prop("parent", actor.ParentId);
                if (actor.TargetId != null) w.Prop("target", actor.TargetId);
                if (actor.Weapon != null) w.Prop("weapon", actor.Weapon);
                if (actor.Body != null) w.Prop("body", actor.Body);
                // When samples exist, the span comes from the T of the first and last sample,
                // which assumes the samples are in time order. Only an actor with no samples uses
                // its stored StartUt and EndUt.
                w.Prop("startUt", actor.Samples.Count > 0 ? actor.Samples[0].T : actor.StartUt)
                    .Prop("endUt", actor.Samples.Count > 0 ? actor.Samples[actor.Samples.Count - 1].T : actor.EndUt)
                    .Name("samples").BeginObject();
                // Each required column holds one unrounded value per sample, in sample order, so
                // every index lines up with the same row in t.
                WriteSampleArray(w, "t", actor.Samples, delegate (ref VesselSample s) { return s.T; });
                WriteSampleArray(w, "lat", actor.Samples, delegate (ref VesselSample s) { return s.Latitude; });
                WriteSampleArray(w, "lon", actor.Samples, delegate (ref VesselSample s) { return s.Longitude; });
                WriteSampleArray(w, "alt", actor.Samples, delegate (ref VesselSample s) { return s.Altitude; });
                // The quaternion column is flat, with four values per sample in X, Y, Z, W order.
                // Three samples therefore give twelve numbers.
                w.Name("q").BeginArray();
                for (int s = 0; s < actor.Samples.Count; s++)
                {
                    Quatd q = actor.Samples[s].Attitude;
                    w.Value(q.X); w.Value(q.Y); w.Value(q.Z); w.Value(q.W);
                }
                w.EndArray();
                // Actor motion columns use -1 decimals, so their values are written unrounded. The
                // segment writer rounds the same fields.
                WriteOptionalColumn(w, "vx", actor.Samples, delegate (ref VesselSample s) { return s.VelocityX; }, -1);
                WriteOptionalColumn(w, "vy", actor.Samples, delegate (ref VesselSample s) { return s.VelocityY; }, -1);
                WriteOptionalColumn(w, "vz", actor.Samples, delegate (ref VesselSample s) { return s.VelocityZ; }, -1);
                WriteOptionalColumn(w, "agl", actor.Samples, delegate (ref VesselSample s) { return s.Agl; }, -1);
                WriteOptionalColumn(w, "ias", actor.Samples, delegate (ref VesselSample s) { return s.Ias; }, -1);
                WriteOptionalColumn(w, "mach", actor.Samples, delegate (ref VesselSample s) { return s.Mach; }, -1);
                WriteOptionalColumn(w, "aoa", actor.Samples, delegate (ref VesselSample s) { return s.Aoa; }, -1);
                WriteOptionalColumn(w, "aos", actor.Samples, delegate (ref VesselSample s) { return s.Aos; }, -1);
                w.EndObject().EndObject();
            }
            w.EndArray().EndObject();
            return w.ToString();
        }

        /// <summary>Serializes transient observed world effects.</summary>
        public static string WriteEffects(IList<EffectInfo> effects)
        {
            // 220 characters per effect is a sizing estimate with a floor of 256.
            var w = new JsonWriter(Math.Max(256, effects.Count * 220));
            w.BeginObject().Name("effects").BeginArray();
            for (int i = 0; i < effects.Count; i++)
            {
                EffectInfo effect = effects[i];
                w.BeginObject()
                    .Prop("ut", effect.Ut)
                    .Prop("kind", effect.Kind);
                if (effect.Body != null) w.Prop("body", effect.Body);
                w.Prop("lat", effect.Lat)
                    .Prop("lon", effect.Lon)
                    .Prop("alt", effect.Alt)
                    .Prop("count", effect.Count)
                    .Prop("seed", effect.Seed);
                // The velocity triple is all or nothing: it is written whole when any component is
                // nonzero and left out when all three are zero. For example, (0, 0, 5) writes vx
                // 0, vy 0 and vz 5.
                if (effect.Vx != 0 || effect.Vy != 0 || effect.Vz != 0)
                    w.Prop("vx", effect.Vx).Prop("vy", effect.Vy).Prop("vz", effect.Vz);
                // A spread of 0 is omitted, so readers must treat a missing spread as zero.
                if (effect.Spread != 0) w.Prop("spread", effect.Spread);
                w.Prop("life", effect.Life);
                // source and target are always present, as JSON null when unknown.
                if (effect.SourceId == null) w.PropNull("source"); else w.Prop("source", effect.SourceId);
                if (effect.TargetId == null) w.PropNull("target"); else w.Prop("target", effect.TargetId);
                w.EndObject();
            }
            w.EndArray().EndObject();
            return w.ToString();
        }

        /// <summary>Serializes completed radar lock intervals.</summary>
        public static string WriteLocks(IList<RadarLockInfo> locks)
        {
            var w = new JsonWriter(Math.Max(256, locks.Count * 160));
            w.BeginObject().Name("locks").BeginArray();
            for (int i = 0; i < locks.Count; i++)
            {
                RadarLockInfo lockInfo = locks[i];
                // The source and target ids are written without null checks, unlike the sensor and
                // mode fields below.
                w.BeginObject().Prop("source", lockInfo.SourceId).Prop("target", lockInfo.TargetId);
                if (lockInfo.Sensor != null) w.Prop("sensor", lockInfo.Sensor);
                if (lockInfo.Mode != null) w.Prop("mode", lockInfo.Mode);
                w.Prop("startUt", lockInfo.StartUt).Prop("endUt", lockInfo.EndUt).EndObject();
            }
            w.EndArray().EndObject();
            return w.ToString();
        }

        /// <summary>Serializes the compact after-action summary.</summary>
        public static string WriteSummary(SummaryInfo summary)
        {
            var w = new JsonWriter(1024);
            w.BeginObject().Name("session").BeginObject();
            // A missing session summary is replaced by a default SummarySession, so all six
            // session keys are always written with that object's default values.
            SummarySession session = summary.Session ?? new SummarySession();
            w.Prop("duration", session.Duration).Prop("distanceKm", session.DistanceKm)
                .Prop("maxAltitude", session.MaxAltitude).Prop("maxSpeed", session.MaxSpeed)
                .Prop("maxMach", session.MaxMach).Prop("maxG", session.MaxG).EndObject();
            // The vessels array and the sides object are always emitted and are left empty when
            // their lists are null.
            w.Name("vessels").BeginArray();
            if (summary.Vessels != null)
                for (int i = 0; i < summary.Vessels.Count; i++)
                {
                    SummaryVessel vessel = summary.Vessels[i];
                    w.BeginObject().Prop("id", vessel.Id);
                    if (vessel.Name != null) w.Prop("name", vessel.Name);
                    w.Prop("shots", vessel.Shots).Prop("hits", vessel.Hits).Prop("kills", vessel.Kills)
                        .Prop("fuelUsed", vessel.FuelUsed).Prop("distanceKm", vessel.DistanceKm).EndObject();
                }
            w.EndArray();
            w.Name("sides").BeginObject();
            // Sides are keyed by the dictionary keys and appear in the dictionary's own
            // enumeration order.
            if (summary.Sides != null)
                foreach (var side in summary.Sides)
                    w.Name(side.Key).BeginObject().Prop("shots", side.Value.Shots)
                        .Prop("hits", side.Value.Hits).Prop("kills", side.Value.Kills).EndObject();
            w.EndObject().EndObject();
            return w.ToString();
        }

        /// <summary>
        /// Selectors take the sample by ref, so reading a field needs no extra copy of the struct
        /// at the call site. The optional form returns null for an unknown cell.
        /// </summary>
        private delegate double SampleSelector(ref VesselSample sample);
        private delegate double? OptionalSampleSelector(ref VesselSample sample);

        /// <summary>
        /// Writes a column with exactly one value per sample and no rounding or null handling. It
        /// is used only for the actor columns that are always present.
        /// </summary>
        private static void WriteSampleArray(JsonWriter w, string name, IList<VesselSample> samples, SampleSelector selector)
        {
            w.Name(name).BeginArray();
            for (int i = 0; i < samples.Count; i++)
            {
                // The element is copied into a local first because a list indexer result cannot be
                // passed by ref.
                VesselSample sample = samples[i];
                w.Value(selector(ref sample));
            }
            w.EndArray();
        }

        /// <summary>Renders the shared reference-body map.</summary>
        public static string WriteBodies(IDictionary<string, BodyDef> bodies)
        {
            // The map is written as a single object with one member per body.
            var w = new JsonWriter(4096);
            w.BeginObject();
            foreach (var entry in bodies)
            {
                BodyDef b = entry.Value;
                // The member name comes from b.Name, not from the dictionary key.
                w.Name(b.Name).BeginObject().Prop("name", b.Name);
                // A root body has no parent and gets an explicit null rather than a missing key.
                if (b.Parent == null) w.PropNull("parent"); else w.Prop("parent", b.Parent);
                w.Prop("radius", b.Radius)
                    .Prop("gravParameter", b.GravParameter)
                    .Prop("atmosphereDepth", b.AtmosphereDepth)
                    .Prop("sphereOfInfluence", b.SphereOfInfluence);
                w.Name("rotation").BeginObject().Prop("epochUt", b.Rotation.EpochUt);
                // WriteArray writes nothing for a null array, so q0 or axis then becomes an empty
                // [] instead of null.
                w.Name("q0").BeginArray(); WriteArray(w, b.Rotation.Q0); w.EndArray();
                w.Name("axis").BeginArray(); WriteArray(w, b.Rotation.Axis); w.EndArray();
                w.Prop("rateDegPerSec", b.Rotation.RateDegPerSec).EndObject();
                // The body orbit is written inline with the same element keys as WriteOrbit, but
                // without a bfRotation block.
                if (b.Orbit == null) w.PropNull("orbit");
                else w.Name("orbit").BeginObject()
                    .Prop("epoch", b.Orbit.Epoch)
                    .Prop("semiMajorAxis", b.Orbit.SemiMajorAxis)
                    .Prop("eccentricity", b.Orbit.Eccentricity)
                    .Prop("inclinationDeg", b.Orbit.InclinationDeg)
                    .Prop("lanDeg", b.Orbit.LanDeg)
                    .Prop("argPeDeg", b.Orbit.ArgPeDeg)
                    .Prop("meanAnomalyDeg", b.Orbit.MeanAnomalyDeg).EndObject();
                // A body with no style is written as "default".
                w.Prop("style", b.Style ?? "default");
                w.EndObject();
            }
            w.EndObject();
            return w.ToString();
        }

        /// <summary>Renders the event log.</summary>
        public static string WriteEvents(IList<KerbTacEvent> events)
        {
            // The event log is a top-level JSON array rather than an object, sized at about 160
            // characters per event.
            var w = new JsonWriter(Math.Max(256, events.Count * 160));
            w.BeginArray();
            for (int i = 0; i < events.Count; i++)
            {
                KerbTacEvent e = events[i];
                w.BeginObject().Prop("ut", e.Ut).Prop("type", e.Type);
                // vessel and target are always present, as null when unknown. source, weapon and
                // outcome are simply omitted when null.
                if (e.VesselId == null) w.PropNull("vessel"); else w.Prop("vessel", e.VesselId);
                if (e.TargetId == null) w.PropNull("target"); else w.Prop("target", e.TargetId);
                if (e.SourceId != null) w.Prop("source", e.SourceId);
                if (e.Weapon != null) w.Prop("weapon", e.Weapon);
                if (e.Outcome != null) w.Prop("outcome", e.Outcome);
                // A negative range, aspect or damage means not recorded. Zero is a real value and
                // is written.
                if (e.Range >= 0) w.Prop("range", e.Range);
                if (e.Aspect >= 0) w.Prop("aspect", e.Aspect);
                if (e.Damage >= 0) w.Prop("damage", e.Damage);
                // When HasPosition is set, body and all three coordinates are written together.
                if (e.HasPosition)
                    w.Prop("body", e.Body).Prop("lat", e.Latitude).Prop("lon", e.Longitude).Prop("alt", e.Altitude);
                // Free-form data entries come first, each writing its own value through the
                // writer. partId and engineIndex are then added into the same object unless an
                // entry already has that name, so the data entry wins and no key appears twice.
                w.Name("data").BeginObject();
                for (int d = 0; d < e.Data.Count; d++)
                {
                    w.Name(e.Data[d].Name);
                    e.Data[d].Value.Write(w);
                }
                if (e.PartId != null && !HasData(e, "partId")) w.Prop("partId", e.PartId);
                if (e.EngineIndex >= 0 && !HasData(e, "engineIndex")) w.Prop("engineIndex", e.EngineIndex);
                w.EndObject();
                w.EndObject();
            }
            w.EndArray();
            return w.ToString();
        }

        /// <summary>vessels/&lt;id&gt;.json with inline segments.</summary>
        public static string WriteVessel(VesselInfo vessel)
        {
            // Every segment is serialized into memory before any output is written. The streaming
            // overload avoids this when the caller already holds the payloads.
            var payloads = new List<string>();
            for (int i = 0; i < vessel.Segments.Count; i++)
                payloads.Add(WriteSegment(vessel.Segments[i]));
            return WriteVessel(vessel, payloads);
        }

        /// <summary>vessels/&lt;id&gt;.json with supplied segment JSON payloads.</summary>
        public static string WriteVessel(VesselInfo vessel, IList<string> segmentJson)
        {
            // The invariant culture keeps the writer's text culture-neutral.
            using (var text = new StringWriter(CultureInfo.InvariantCulture))
            {
                WriteVessel(text, vessel, segmentJson);
                return text.ToString();
            }
        }

        /// <summary>Streaming writer for supplied segment JSON payloads.</summary>
        public static void WriteVessel(TextWriter output, VesselInfo vessel, IEnumerable<string> segmentJson)
        {
            // Only the header goes through JsonWriter. Its text is taken while the object and the
            // "segments" array are still open, and the method closes both by hand with "]}" at the
            // end.
            var w = new JsonWriter(1024);
            w.BeginObject()
                .Prop("id", vessel.Id)
                .Prop("name", vessel.Name)
                .Prop("type", vessel.Type)
                .Prop("body", vessel.Body);
            WriteVesselExtras(w, vessel);
            w.Name("segments").BeginArray();
            output.Write(w.ToString());
            // Payloads are copied raw without checks, so each one must already be a complete JSON
            // value. A null payload becomes the literal null, and commas go between items only.
            bool first = true;
            foreach (string payload in segmentJson)
            {
                if (!first) output.Write(',');
                output.Write(payload ?? "null");
                first = false;
            }
            output.Write("]}");
        }

        /// <summary>One polyline segment in KerbTac v1 sample-group JSON.</summary>
        public static string WriteSegment(TrackSegment segment)
        {
            // n is read once and drives every column loop below, so all columns hold n values and
            // q holds 4n.
            int n = segment.Samples.Count;
            var w = new JsonWriter(Math.Max(256, n * 220));
            w.BeginObject()
                .Prop("index", segment.Index)
                .Prop("logicalIndex", segment.LogicalIndex)
                .Prop("chunkIndex", segment.ChunkIndex)
                .Prop("kind", segment.Kind);
            if (segment.Body != null) w.Prop("body", segment.Body);
            w.Prop("startUt", segment.StartUt)
                .Prop("endUt", segment.EndUt);
            if (segment.Source != null) w.Prop("source", segment.Source);
            if (segment.Boundary) w.Prop("boundary", true);
            // An orbit segment with no samples stores orbital elements in place of a samples
            // object. An orbit segment that does have samples goes through the sampled path
            // instead.
            if (segment.Kind == "orbit" && segment.Samples.Count == 0)
            {
                WriteOrbit(w, segment.Orbit);
                w.EndObject();
                return w.ToString();
            }

            w.Name("samples").BeginObject();
            // t is written unrounded so timestamps stay exact and keep their order.
            w.Name("t").BeginArray(); for (int i = 0; i < n; i++) w.Value(segment.Samples[i].T); w.EndArray();
            // Rounding keeps 7 decimals for latitude and longitude, 2 for altitude and 5 for each
            // quaternion component. Trailing zeros are dropped, so an altitude of 12.3456 is
            // written as 12.35.
            w.Name("lat").BeginArray(); for (int i = 0; i < n; i++) WriteRounded(w, segment.Samples[i].Latitude, 7); w.EndArray();
            w.Name("lon").BeginArray(); for (int i = 0; i < n; i++) WriteRounded(w, segment.Samples[i].Longitude, 7); w.EndArray();
            w.Name("alt").BeginArray(); for (int i = 0; i < n; i++) WriteRounded(w, segment.Samples[i].Altitude, 2); w.EndArray();
            w.Name("q").BeginArray();
            for (int i = 0; i < n; i++)
            {
                Quatd q = segment.Samples[i].Attitude;
                WriteRounded(w, q.X, 5); WriteRounded(w, q.Y, 5); WriteRounded(w, q.Z, 5); WriteRounded(w, q.W, 5);
            }
            w.EndArray();
            IList<VesselSample> samples = segment.Samples;
            // The situation column is written before the PositionOnly check, so position-only
            // segments still carry it.
            WriteSituationColumn(w, samples);
            // Position-only segments stop after the required columns and situation. Both the
            // samples object and the segment object are closed before returning.
            if (segment.PositionOnly) { w.EndObject(); w.EndObject(); return w.ToString(); }
            // Each optional column is emitted only if at least one sample has a finite value for
            // it. The last argument sets its rounding: 0 for gear and brakes, 3 for mach and
            // health, and -1 for no rounding.
            WriteOptionalColumn(w, "vx", samples, delegate (ref VesselSample s) { return s.VelocityX; }, 2);
            WriteOptionalColumn(w, "vy", samples, delegate (ref VesselSample s) { return s.VelocityY; }, 2);
            WriteOptionalColumn(w, "vz", samples, delegate (ref VesselSample s) { return s.VelocityZ; }, 2);
            WriteOptionalColumn(w, "throttle", samples, delegate (ref VesselSample s) { return s.Throttle; }, -1);
            WriteOptionalColumn(w, "mass", samples, delegate (ref VesselSample s) { return s.Mass; }, -1);
            WriteOptionalColumn(w, "g", samples, delegate (ref VesselSample s) { return s.GeeForce; }, -1);
            WriteOptionalColumn(w, "stage", samples, delegate (ref VesselSample s) { return s.Stage; }, -1);
            WriteOptionalColumn(w, "hdg", samples, delegate (ref VesselSample s) { return s.Heading; }, 2);
            WriteOptionalColumn(w, "vs", samples, delegate (ref VesselSample s) { return s.VerticalSpeed; }, 2);
            WriteOptionalColumn(w, "srfSpeed", samples, delegate (ref VesselSample s) { return s.SurfaceSpeed; }, 2);
            WriteOptionalColumn(w, "ias", samples, delegate (ref VesselSample s) { return s.Ias; }, 2);
            WriteOptionalColumn(w, "mach", samples, delegate (ref VesselSample s) { return s.Mach; }, 3);
            WriteOptionalColumn(w, "aoa", samples, delegate (ref VesselSample s) { return s.Aoa; }, 2);
            WriteOptionalColumn(w, "aos", samples, delegate (ref VesselSample s) { return s.Aos; }, 2);
            WriteOptionalColumn(w, "agl", samples, delegate (ref VesselSample s) { return s.Agl; }, 2);
            WriteOptionalColumn(w, "dynPress", samples, delegate (ref VesselSample s) { return s.DynPressure; }, 2);
            WriteOptionalColumn(w, "pitch", samples, delegate (ref VesselSample s) { return s.PitchInput; }, 2);
            WriteOptionalColumn(w, "roll", samples, delegate (ref VesselSample s) { return s.RollInput; }, 2);
            WriteOptionalColumn(w, "yaw", samples, delegate (ref VesselSample s) { return s.YawInput; }, 2);
            WriteOptionalColumn(w, "gear", samples, delegate (ref VesselSample s) { return s.Gear; }, 0);
            WriteOptionalColumn(w, "flaps", samples, delegate (ref VesselSample s) { return s.Flaps; }, 2);
            WriteOptionalColumn(w, "brakes", samples, delegate (ref VesselSample s) { return s.Brakes; }, 0);
            WriteOptionalColumn(w, "health", samples, delegate (ref VesselSample s) { return s.Health; }, 3);
            WriteOptionalColumn(w, "lf", samples, delegate (ref VesselSample s) { return s.LiquidFuel; }, -1);
            WriteOptionalColumn(w, "ox", samples, delegate (ref VesselSample s) { return s.Oxidizer; }, -1);
            WriteOptionalColumn(w, "ec", samples, delegate (ref VesselSample s) { return s.ElectricCharge; }, -1);
            WriteOptionalColumn(w, "mp", samples, delegate (ref VesselSample s) { return s.MonoPropellant; }, -1);
            w.EndObject();
            w.EndObject();
            return w.ToString();
        }

        /// <summary>
        /// Writes the whole situation column as soon as any sample has a non-null situation, and
        /// omits it otherwise. Null cells in that column go through w.Value like the others.
        /// </summary>
        private static void WriteSituationColumn(JsonWriter w, IList<VesselSample> samples)
        {
            for (int i = 0; i < samples.Count; i++) if (samples[i].Situation != null)
                {
                    w.Name("situation").BeginArray();
                    for (int j = 0; j < samples.Count; j++)
                        w.Value(samples[j].Situation);
                    w.EndArray();
                    return;
                }
        }

        /// <summary>
        /// Builds a column lazily. The name and array are opened only when the first usable value
        /// is found, and the nulls for all earlier rows are filled in at that point. After that, a
        /// missing value or one failing Vec3d.IsFiniteNumber becomes null. For example, the values
        /// [none, 3.2, NaN] give [null,3.2,null], and a column with no usable value is not written
        /// at all.
        /// </summary>
        private static void WriteOptionalColumn(JsonWriter w, string name, IList<VesselSample> samples,
            OptionalSampleSelector selector, int decimals = -1)
        {
            bool started = false;
            for (int i = 0; i < samples.Count; i++)
            {
                VesselSample row = samples[i];
                double? value = selector(ref row);
                if (value.HasValue && Vec3d.IsFiniteNumber(value.Value))
                {
                    if (!started)
                    {
                        w.Name(name).BeginArray();
                        // The back-fill keeps the column the same length as t even when the first
                        // rows have no value.
                        for (int j = 0; j < i; j++) w.Raw("null");
                        started = true;
                    }
                    // A negative decimals value means the number is written unrounded through the
                    // writer.
                    if (decimals >= 0) WriteRounded(w, value.Value, decimals);
                    else w.Value(value.Value);
                }
                else if (started) w.Raw("null");
            }
            // The array is closed only when it was opened, which keeps the writer's nesting
            // balanced.
            if (started) w.EndArray();
        }

        /// <summary>
        /// NaN and infinities become null, because JSON has no literal for them.
        /// </summary>
        private static void WriteRounded(JsonWriter w, double value, int decimals)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) { w.Raw("null"); return; }
            // Midpoint values round away from zero, not to even.
            double r = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
            // This turns a negative zero into positive zero, so a value such as -0.004 at 2
            // decimals is written as 0 rather than -0.
            if (r == 0) r = 0;
            // The format uses one optional digit per decimal place, so 1.5 at 2 decimals prints as
            // 1.5, not 1.50. The invariant culture keeps a period as the decimal separator.
            string format = "0." + new string('#', decimals);
            w.Raw(r.ToString(format, CultureInfo.InvariantCulture));
        }

        private static void WriteOrbit(JsonWriter w, OrbitDef orbit)
        {
            // A missing orbit is written as an explicit null rather than dropped.
            if (orbit == null) { w.PropNull("orbit"); return; }
            w.Name("orbit").BeginObject()
                .Prop("epoch", orbit.Epoch)
                .Prop("semiMajorAxis", orbit.SemiMajorAxis)
                .Prop("eccentricity", orbit.Eccentricity)
                .Prop("inclinationDeg", orbit.InclinationDeg)
                .Prop("lanDeg", orbit.LanDeg)
                .Prop("argPeDeg", orbit.ArgPeDeg)
                .Prop("meanAnomalyDeg", orbit.MeanAnomalyDeg);
            // The body-fixed rotation block is added only when present. Its kind is the fixed tag
            // "ksp-zup-spin-v1".
            OrbitBodyRotationDef rotation = orbit.BodyFixedRotation;
            if (rotation != null)
                w.Name("bfRotation").BeginObject()
                    .Prop("kind", "ksp-zup-spin-v1")
                    .Prop("epochUt", rotation.EpochUt)
                    .Prop("angleDeg", rotation.AngleDeg)
                    .Prop("rateDegPerSec", rotation.RateDegPerSec)
                 .EndObject();
            w.EndObject();
        }

        /// <summary>
        /// Appends the values into an array the caller has already opened; a null array adds
        /// nothing.
        /// </summary>
        private static void WriteArray(JsonWriter w, double[] values)
        {
            if (values == null) return;
            for (int i = 0; i < values.Length; i++) w.Value(values[i]);
        }

        /// <summary>Human-readable archive summary.</summary>
        public static string WriteReadme(SessionInfo session, IList<VesselInfo> vessels,
            IList<KerbTacEvent> events, SummaryInfo summary)
        {
            // The readme is plain text, and each label is flattened to a single line by
            // ReadmeLabel.
            StringBuilder text = new StringBuilder();
            text.AppendLine("KerbTac recording");
            // The mission line uses the mission title, then the session name, then "(untitled)"
            // when both are null or blank.
            string mission = session.Mission != null ? session.Mission.Title : null;
            if (string.IsNullOrWhiteSpace(mission)) mission = session.Name;
            text.AppendLine("Mission: " + ReadmeLabel(mission, "(untitled)"));
            // The revision in this line is fixed text; the manifest reads its values from
            // KerbTacVersion.
            text.AppendLine("Format: kerbtac v1 revision 4");
            text.AppendLine("Generator: " + session.GeneratorName + " " + session.GeneratorVersion);
            text.AppendLine("KSP: " + (session.KspVersion ?? "unknown"));
            text.AppendLine("Created: " + SessionInfo.FormatIsoUtc(session.StartWallUtc));
            text.AppendLine("Finished: " + SessionInfo.FormatIsoUtc(session.EndWallUtc));
            text.AppendLine("UT: " + ReadmeNumber(session.StartUt) + " to " + ReadmeNumber(session.EndUt) + " s");
            text.AppendLine();

            // A null chapter list counts as zero chapters, so the section header still prints with
            // 0.
            int chapterCount = session.Chapters == null ? 0 : session.Chapters.Count;
            text.AppendLine("Chapters: " + chapterCount.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < chapterCount; i++)
            {
                ChapterInfo chapter = session.Chapters[i];
                // A chapter with a blank name falls back to its id, then to "(untitled)".
                text.AppendLine("  " + ReadmeLabel(chapter.Name, chapter.Id ?? "(untitled)") +
                    " (UT " + ReadmeNumber(chapter.StartUt) + " to " + ReadmeNumber(chapter.EndUt) + " s)");
            }

            text.AppendLine("Vessels: " + vessels.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < vessels.Count; i++)
            {
                VesselInfo vessel = vessels[i];
                text.AppendLine("  " + ReadmeLabel(vessel.Name, "(unnamed)") + " [" +
                    ReadmeLabel(vessel.Id, "?") + "]");
            }

            // Events are tallied by type in a dictionary sorted ordinally, so the list prints in a
            // stable order. For the types b, a, b it prints a: 1 and then b: 2. Null types are
            // counted together under "(unknown)".
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < events.Count; i++)
            {
                string type = events[i].Type ?? "(unknown)";
                int count;
                // TryGetValue leaves count at 0 for a type not seen yet, so the first occurrence
                // stores 1.
                counts.TryGetValue(type, out count);
                counts[type] = count + 1;
            }
            text.AppendLine("Events: " + events.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var item in counts)
                text.AppendLine("  " + ReadmeLabel(item.Key, "(unknown)") + ": " +
                    item.Value.ToString(CultureInfo.InvariantCulture));
            text.AppendLine();

            // Duration comes from the summary when one exists and falls back to the session's own
            // duration. The other statistics print only with a summary.
            SummarySession stats = summary != null ? summary.Session : null;
            text.AppendLine("Duration: " + ReadmeNumber(stats != null ? stats.Duration : session.Duration) + " s");
            if (stats == null)
            {
                text.AppendLine("Statistics: unavailable (no session summary).");
            }
            else
            {
                text.AppendLine("Statistics (from summary.json):");
                text.AppendLine("  Distance: " + ReadmeNumber(stats.DistanceKm) + " km");
                text.AppendLine("  Max altitude: " + ReadmeNumber(stats.MaxAltitude) + " m");
                text.AppendLine("  Max speed: " + ReadmeNumber(stats.MaxSpeed) + " m/s");
                text.AppendLine("  Max Mach: " + ReadmeNumber(stats.MaxMach));
                text.AppendLine("  Max g-force: " + ReadmeNumber(stats.MaxG) + " g");
            }
            text.AppendLine();
            text.AppendLine("This file is a ZIP archive. See docs/format-v1.md for the schema.");
            text.AppendLine("Start with manifest.json; bodies.json defines reference bodies, events.json lists events,");
            text.AppendLine("and vessels/<id>.json contains each vessel's track. Optional sections are listed in the manifest.");
            text.AppendLine("Times are absolute KSP UT seconds. Display T+ relative to session.ut0, or startUt if absent.");
            text.AppendLine("Positions are body-fixed latitude/longitude in degrees (east positive) and sea-level altitude in metres.");
            text.AppendLine("Attitude is flat [x,y,z,w] per row, model (+Z forward, +Y up) to body-fixed.");
            text.AppendLine("Required columns: t, lat, lon, alt, q (in sampled tracks). Within each chunk t must be strictly increasing.");
            text.AppendLine("Each column has N values, except q has 4N values, where N is the number of timestamps.");
            text.AppendLine("Group chunks by logicalIndex and sort by chunkIndex; for overlapping times the later chunk wins.");
            text.AppendLine("A separate orbit span may have elements without samples. boundary=true marks a position jump; do not interpolate across it.");
            text.AppendLine("Missing optional columns or null cells mean unknown. A recorded zero is not missing.");
            return text.ToString();
        }

        private static string ReadmeLabel(string value, string fallback)
        {
            // Null, empty or whitespace-only values use the fallback. CR and LF become spaces, so
            // one label cannot break the readme's line layout.
            string label = string.IsNullOrWhiteSpace(value) ? fallback : value;
            return label.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        private static string ReadmeNumber(double value)
        {
            // The "R" format prints the value so it parses back to the same double. Values that
            // fail Vec3d.IsFiniteNumber print as "unknown".
            return Vec3d.IsFiniteNumber(value) ? value.ToString("R", CultureInfo.InvariantCulture) : "unknown";
        }
    }
}
