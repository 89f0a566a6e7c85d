/*
 * Builds a session with two vessels, two events, two actors, an effect, a lock and a body in
 * memory. It writes them into a zip held in memory through ZipWriter and SessionSerializer, then
 * reopens the zip with ZipArchive and parses the entries with System.Text.Json. The checks cover
 * the entry count, which entries are stored or compressed, the order of keys, which keys are left
 * out or written as null, and how numbers are rounded. A second test drives JsonWriter directly
 * under a culture with a comma decimal separator. Keys and Read are the shared helpers for these
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using KerbTac.Core;
using Xunit;

namespace KerbTac.Tests
{
    public class ArchiveTests
    {
        /// <summary>Writes the archive the way the recorder's save job does, then reads it with the BCL.</summary>
        [Fact]
        public void ArchiveOpensWithZipArchiveAndCarriesTheDocumentedKeys()
        {
            // The wall time has DateTimeKind.Utc, and the manifest check below expects it written
            // with a trailing Z.
            var session = new SessionInfo { Id = "s1", StartUt = 100, EndUt = 160, Duration = 60, StartWallUtc = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc) };
            // The gap is given no reason, and the manifest writes "unknown" for it.
            session.Gaps.Add(new SessionGap { StartUt = 120, EndUt = 125 });

            var flight = new TrackSegment { Kind = "flight", Body = "Kerbin", StartUt = 100, EndUt = 102 };
            // These values probe number handling. The longitude comes back as 0.0123457 and the
            // altitude 1000.004 as 1000. A velocity that is only NaN adds no column to the
            // samples.
            flight.Samples.Add(new VesselSample { T = 100, Longitude = 0.0123456789, Altitude = 1000.004, Attitude = Quatd.Identity, VelocityX = double.NaN, Situation = "FLYING" });
            // Mach is set only here. The column is still written, with null in the other two
            // samples and 0.812 here after rounding.
            flight.Samples.Add(new VesselSample { T = 101, Altitude = 1010, Attitude = Quatd.Identity, Mach = 0.81234, Situation = "FLYING" });
            flight.Samples.Add(new VesselSample { T = 102, Altitude = 1020, Attitude = Quatd.Identity, Situation = "FLYING" });
            // An orbit segment with Boundary set and no samples, whose keys end in boundary and
            // orbit instead of samples.
            var orbit = new TrackSegment
            {
                Index = 1, LogicalIndex = 1, Kind = "orbit", Body = "Kerbin", StartUt = 130, EndUt = 160, Boundary = true,
                Orbit = new OrbitDef { SemiMajorAxis = 700000, BodyFixedRotation = new OrbitBodyRotationDef { AngleDeg = 90, RateDegPerSec = 0.0166 } }
            };
            // The quotes in the name check escaping. The threat built from 8000 and 20000 comes
            // back with threatRadiusM 8000. Side "neutral" is absent from this vessel's manifest
            // keys, though the summary counts its shot under sides.neutral.
            var fighter = new VesselInfo
            {
                Id = "v1", Name = "Hawk \"1\"", Side = "neutral", Role = "air.fighter", StageIndex = 0, Threat = ThreatRanges.From(8000, 20000)
            };
            fighter.Segments.Add(flight);
            fighter.Segments.Add(orbit);
            // Health 0 must still be written as a key, not dropped as if unset.
            var drone = new VesselInfo { Id = "v2", Team = "Red", Side = "red", Kind = "air/fixedwing", Health = 0 };
            var vessels = new List<VesselInfo> { fighter, drone };

            // The first event has PartId "p7" and a data entry partId "p9". Only {"partId":"p9"}
            // appears in its data, and no partId key is written at the top level.
            var events = new List<KerbTacEvent>
            {
                new KerbTacEvent { Ut = 101, Type = EventTypes.WeaponRelease, VesselId = "v1", PartId = "p7" }
                    .WithWeapon("AIM-9").WithData("partId", JsonValue.Str("p9")),
                new KerbTacEvent { Ut = 103, Type = EventTypes.Hit, TargetId = "v2", Range = 0, EngineIndex = 0 }
                    .WithSource("v1").WithPosition("Kerbin", 1.5, 2.5, 300)
                    .WithData("damage", JsonValue.Num(12.5)).WithData("damage", JsonValue.Num(13))
            };
            // The missile has no EndUt; the archive gives it 103, the time of its last sample.
            var missile = new ActorInfo { Id = "m1", Kind = "weapon/missile", ParentId = "v1" };
            missile.Samples.Add(new VesselSample { T = 101, Attitude = Quatd.Identity });
            missile.Samples.Add(new VesselSample { T = 103, Attitude = Quatd.Identity, Mach = 1.2 });
            // The second actor has only times and no samples. Its keys are id, startUt, endUt and
            // samples.
            var actors = new List<ActorInfo> { missile, new ActorInfo { Id = "m2", StartUt = 110, EndUt = 111 } };
            var effects = new List<EffectInfo> { new EffectInfo { Ut = 103, Kind = "explosion", TargetId = "v2", Count = 4, Seed = 7, Life = 2 } };
            var locks = new List<RadarLockInfo> { new RadarLockInfo { SourceId = "v1", TargetId = "v2" } };
            var bodies = new Dictionary<string, BodyDef> { { "Kerbin", new BodyDef { Name = "Kerbin", Radius = 600000, Rotation = new BodyRotationDef() } } };
            // The summary is built from the same inputs that are written, so its duration of 60
            // and its shot counts can be checked below.
            SummaryInfo summary = SummaryBuilder.Build(session, vessels, events, actors, bodies);

            var buffer = new MemoryStream();
            // The buffer is read again after this using block ends, so disposing the writer must
            // leave the MemoryStream usable.
            using (var zip = new ZipWriter(buffer))
            {
                zip.AddText("manifest.json", SessionSerializer.WriteManifest(session, vessels, true, true, true, true));
                zip.AddText("bodies.json", SessionSerializer.WriteBodies(bodies));
                zip.AddText("events.json", SessionSerializer.WriteEvents(events));
                // The track entry is written through a callback onto the entry's stream. The
                // StreamWriter uses UTF-8 without a BOM and leaveOpen true, and disposing it
                // flushes the text before the callback returns.
                zip.AddStreamedEntry(SessionSerializer.TrackPath("v1"), delegate (Stream stream)
                {
                    using (var text = new StreamWriter(stream, new UTF8Encoding(false), 65536, true))
                        SessionSerializer.WriteVessel(text, fighter, fighter.Segments.Select(SessionSerializer.WriteSegment));
                });
                zip.AddText("actors.json", SessionSerializer.WriteActors(actors));
                zip.AddText("effects.json", SessionSerializer.WriteEffects(effects));
                zip.AddText("locks.json", SessionSerializer.WriteLocks(locks));
                zip.AddText("summary.json", SessionSerializer.WriteSummary(summary));
                zip.AddText("README.txt", SessionSerializer.WriteReadme(session, vessels, events, summary));
                zip.Finish();
            }

            buffer.Position = 0;
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Read))
            {
                // Nine entries: manifest, bodies, events, vessels/v1.json, actors, effects, locks,
                // summary and README.
                Assert.Equal(9, archive.Entries.Count);
                ZipArchiveEntry small = archive.GetEntry("locks.json");
                // A small entry of at most 64 bytes is stored with its compressed length equal to
                // its length, while the larger manifest and track are compressed.
                Assert.True(small.Length <= 64);
                Assert.Equal(small.Length, small.CompressedLength);
                Assert.True(archive.GetEntry("manifest.json").CompressedLength < archive.GetEntry("manifest.json").Length);
                Assert.True(archive.GetEntry("vessels/v1.json").CompressedLength < archive.GetEntry("vessels/v1.json").Length);

                // Key lists show both the keys written and the ones the serializer leaves out.
                JsonElement manifest = Read(archive, "manifest.json");
                // Keys joins names in document order, so each check fixes both which keys are
                // written and their order.
                Assert.Equal("format,formatVersion,formatRevision,generator,game,session,bodies,events,actors,effects,locks,summary,vessels", Keys(manifest));
                Assert.Equal("kspVersion,scene", Keys(manifest.GetProperty("game")));
                JsonElement header = manifest.GetProperty("session");
                Assert.Equal("id,name,startUt,endUt,startWall,endWall,duration,gaps", Keys(header));
                Assert.Equal("2024-05-06T07:08:09Z", header.GetProperty("startWall").GetString());
                Assert.Equal("unknown", header.GetProperty("gaps")[0].GetProperty("reason").GetString());
                JsonElement first = manifest.GetProperty("vessels")[0];
                Assert.Equal("id,name,type,body,color,team,role,stageIndex,threat,partCount,crewCount,track", Keys(first));
                Assert.Equal("Hawk \"1\"", first.GetProperty("name").GetString());
                Assert.Equal(JsonValueKind.Null, first.GetProperty("team").ValueKind);
                Assert.Equal(8000, first.GetProperty("threat").GetProperty("threatRadiusM").GetDouble());
                JsonElement second = manifest.GetProperty("vessels")[1];
                Assert.Equal("id,name,type,body,color,team,side,kind,health,partCount,crewCount,track", Keys(second));
                Assert.Equal(0, second.GetProperty("health").GetDouble());
                Assert.Equal(JsonValueKind.Null, Read(archive, "bodies.json").GetProperty("Kerbin").GetProperty("parent").ValueKind);

                JsonElement eventList = Read(archive, "events.json");
                Assert.Equal("ut,type,vessel,target,weapon,data", Keys(eventList[0]));
                Assert.Equal(JsonValueKind.Null, eventList[0].GetProperty("target").ValueKind);
                Assert.Equal("{\"partId\":\"p9\"}", eventList[0].GetProperty("data").GetRawText());
                Assert.Equal("ut,type,vessel,target,source,range,body,lat,lon,alt,data", Keys(eventList[1]));
                Assert.Equal(JsonValueKind.Null, eventList[1].GetProperty("vessel").ValueKind);
                Assert.Equal(0, eventList[1].GetProperty("range").GetDouble());
                Assert.Equal("{\"damage\":13,\"engineIndex\":0}", eventList[1].GetProperty("data").GetRawText());

                JsonElement segments = Read(archive, "vessels/v1.json").GetProperty("segments");
                Assert.Equal("index,logicalIndex,chunkIndex,kind,body,startUt,endUt,samples", Keys(segments[0]));
                JsonElement samples = segments[0].GetProperty("samples");
                Assert.Equal("t,lat,lon,alt,q,situation,mach", Keys(samples));
                // Three samples with four quaternion components each give a flat array of 12
                // numbers.
                Assert.Equal(12, samples.GetProperty("q").GetArrayLength());
                // 0.0123456789 is written as 0.0123457, and the unset longitudes are written as 0.
                Assert.Equal("[0.0123457,0,0]", samples.GetProperty("lon").GetRawText());
                Assert.Equal("[1000,1010,1020]", samples.GetProperty("alt").GetRawText());
                Assert.Equal("[null,0.812,null]", samples.GetProperty("mach").GetRawText());
                Assert.Equal("index,logicalIndex,chunkIndex,kind,body,startUt,endUt,boundary,orbit", Keys(segments[1]));
                Assert.Equal("ksp-zup-spin-v1", segments[1].GetProperty("orbit").GetProperty("bfRotation").GetProperty("kind").GetString());

                JsonElement actorList = Read(archive, "actors.json").GetProperty("actors");
                // The endUt of 103 comes from the missile's last sample, since none was set.
                Assert.Equal(103, actorList[0].GetProperty("endUt").GetDouble());
                Assert.Equal("t,lat,lon,alt,q,mach", Keys(actorList[0].GetProperty("samples")));
                Assert.Equal("[null,1.2]", actorList[0].GetProperty("samples").GetProperty("mach").GetRawText());
                Assert.Equal("id,startUt,endUt,samples", Keys(actorList[1]));
                Assert.Equal(110, actorList[1].GetProperty("startUt").GetDouble());
                JsonElement effect = Read(archive, "effects.json").GetProperty("effects")[0];
                Assert.Equal("ut,kind,lat,lon,alt,count,seed,life,source,target", Keys(effect));
                Assert.Equal(JsonValueKind.Null, effect.GetProperty("source").ValueKind);
                Assert.Equal("source,target,startUt,endUt", Keys(Read(archive, "locks.json").GetProperty("locks")[0]));
                JsonElement stats = Read(archive, "summary.json");
                Assert.Equal(60, stats.GetProperty("session").GetProperty("duration").GetDouble());
                // The one neutral shot comes from v1's weapon_release. Red has no kills, although
                // the drone's health is 0.
                Assert.Equal(1, stats.GetProperty("sides").GetProperty("neutral").GetProperty("shots").GetInt32());
                Assert.Equal(0, stats.GetProperty("sides").GetProperty("red").GetProperty("kills").GetInt32());

                string readme = new StreamReader(archive.GetEntry("README.txt").Open()).ReadToEnd();
                // The README lists each event type with its count, indented by two spaces.
                Assert.Contains("  weapon_release: 1", readme);
            }
        }

        [Fact]
        public void JsonWriterEscapesPlacesCommasAndRoundTripsNumbers()
        {
            // The culture is restored in finally, so a failing assertion cannot leave de-DE in
            // place for other tests.
            CultureInfo saved = CultureInfo.CurrentCulture;
            string text;
            try
            {
                // A comma decimal separator must not leak into the numbers.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var w = new JsonWriter(16);
                w.BeginObject().Prop("k\"\\\n", "a\"b\\c\u0001")
                    .Name("list").BeginArray()
                        .Raw("{\"x\":1}").Value(double.NaN).Value(double.NegativeInfinity).Value(0.1 + 0.2)
                        .Value((string)null).Value(true).BeginArray().EndArray().BeginObject().EndObject()
                    .EndArray()
                    .Prop("n", 7).PropNull("z")
                 .EndObject();
                text = w.ToString();
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }

            // The expected text also checks the commas between empty arrays and objects and after
            // Raw output.
            Assert.Equal("{\"k\\\"\\\\\\u000a\":\"a\\\"b\\\\c\\u0001\",\"list\":[{\"x\":1},null,null,0.30000000000000004,null,true,[],{}],\"n\":7,\"z\":null}", text);
            JsonElement root = JsonDocument.Parse(text).RootElement;
            Assert.Equal("a\"b\\c\u0001", root.GetProperty("k\"\\\n").GetString());
            // Parsing the number back must give exactly the same double, which checks the round
            // trip.
            Assert.Equal(0.1 + 0.2, root.GetProperty("list")[3].GetDouble());
        }

        /// <summary>
        /// Joins property names in document order, so a comparison fixes both the set of keys and
        /// their order.
        /// </summary>
        private static string Keys(JsonElement element)
        {
            return string.Join(",", element.EnumerateObject().Select(p => p.Name));
        }

        private static JsonElement Read(ZipArchive archive, string name)
        {
            // Clone returns an element that no longer depends on the JsonDocument it came from.
            using (var reader = new StreamReader(archive.GetEntry(name).Open()))
                return JsonDocument.Parse(reader.ReadToEnd()).RootElement.Clone();
        }
    }
}
