using System.Text.Json;
using Xunit;

namespace KerbTac.Tests
{
    /// <summary>Pieces the active craft drops, recorded through the stand-in game, then the role rules.</summary>
    public class StagingTests
    {
        /// <summary>
        /// A climbing craft drops its booster (with a lone decoupler), its fairing and its upper
        /// stage, 4 s apart: each piece is listed with its role, parent, stage and separation time
        /// and has its own track; the decoupler with a full drop tank, 4 t wet but 150 kg dry, is
        /// left out.
        /// </summary>
        [Fact]
        public void DroppedPiecesAreRecordedWithTheirLineage()
        {
            using (StandInGame game = new StandInGame())
            {
                Part fairing = NewPart("fairingSize1", 0.2, new ModuleProceduralFairing());
                Part decoupler = NewPart("decoupler", 0.05, new ModuleDecouple()), dropTank = NewPart("fuelTank.drop", 0.1, null, 800.0);
                Part[] upper = { NewPart("fuelTank", 0.25, null, 200.0), NewPart("liquidEngine", 0.5, new ModuleEngines()) };
                Part[] booster = { NewPart("fuelTank.long", 0.5, null, 800.0), NewPart("liquidEngine2", 1.0, new ModuleEngines()) };
                Build(game, NewPart("probeCoreOcto", 0.1, new ModuleCommand()), fairing, upper[0], upper[1], decoupler, dropTank, booster[0], booster[1]);
                Vessel[] pieces = new Vessel[4];
                double[] staged = new double[3];
                string archive = CraftArchive.Record(game, 12.0, frame =>
                {
                    game.Move(frame, 50.0);
                    if (frame % 200 != 100)
                        return;
                    int stage = 2 - frame / 200;
                    staged[stage] = Planetarium.GetUniversalTime();
                    GameEvents.onStageActivate.Fire(stage);
                    if (stage == 2)
                    {
                        pieces[0] = Drop(game.Craft, "Booster", booster);
                        pieces[3] = Drop(game.Craft, "Drop tank", decoupler, dropTank);
                    }
                    else if (stage == 1)
                    {
                        pieces[1] = Drop(game.Craft, "Fairing", fairing);
                    }
                    else
                    {
                        pieces[2] = Drop(game.Craft, "Upper", upper);
                    }
                });

                string[] roles = { "stage.booster", "fairing", "stage.upper" };
                string[] modelRoles = { "space.stage", "space.fairing", "space.stage" };
                for (int i = 0; i < 3; i++)
                {
                    JsonElement piece = CraftArchive.Listed(archive, pieces[i]).Value;
                    Assert.Equal(roles[i], piece.GetProperty("role").GetString());
                    Assert.Equal(modelRoles[i], piece.GetProperty("modelRole").GetString());
                    Assert.Equal(game.Craft.id.ToString(), piece.GetProperty("parentId").GetString());
                    Assert.Equal(2 - i, piece.GetProperty("stageIndex").GetInt32());
                    Assert.InRange(piece.GetProperty("separatedUt").GetDouble(), staged[2 - i], staged[2 - i] + 0.05);
                    Assert.InRange(CraftArchive.Times(archive, pieces[i], "loaded").Count, 15, 120);
                }
                Assert.Null(CraftArchive.Listed(archive, pieces[3]));
            }
        }

        /// <summary>
        /// Two boosters dropped 2 s apart are one event, so both are boosters; the core dropped
        /// 5 s later is the upper stage, since one stage went before it.
        /// </summary>
        [Fact]
        public void SeparationsWithinThreeSecondsAreOneStage()
        {
            using (StandInGame game = new StandInGame())
            {
                Part[] left = Booster(), right = Booster();
                Part[] core = { NewPart("fuelTank", 0.25, null, 200.0), NewPart("liquidEngine", 0.5, new ModuleEngines()) };
                Build(game, NewPart("mk1pod", 0.8, new ModuleCommand()), core[0], core[1], left[0], left[1], right[0], right[1]);
                Vessel[] pieces = new Vessel[3];
                string archive = CraftArchive.Record(game, 9.0, frame =>
                {
                    game.Move(frame, 50.0);
                    if (frame != 50 && frame != 150 && frame != 400)
                        return;
                    GameEvents.onStageActivate.Fire(frame == 50 ? 2 : frame == 150 ? 1 : 0);
                    if (frame == 50)
                        pieces[0] = Drop(game.Craft, "Left", left);
                    else if (frame == 150)
                        pieces[1] = Drop(game.Craft, "Right", right);
                    else
                        pieces[2] = Drop(game.Craft, "Core", core);
                });

                Assert.Equal(new[] { "stage.booster", "stage.booster", "stage.upper" }, Roles(archive, pieces));
            }
        }

        /// <summary>
        /// After a booster, a kick stage under half the mass of the role-less craft it leaves is
        /// promoted to payload; the same light piece leaving the booster, which has a role, stays an
        /// upper stage.
        /// </summary>
        [Fact]
        public void LightUpperStageIsPromotedOnlyFromARoleLessCraft()
        {
            using (StandInGame game = new StandInGame())
            {
                Part[] booster = Booster(), kick = KickStage(), nose = KickStage();
                Build(game, NewPart("mk1pod", 0.8, new ModuleCommand()), kick[0], kick[1], kick[2], booster[0], booster[1], nose[0], nose[1], nose[2]);
                Vessel[] pieces = new Vessel[3];
                string archive = CraftArchive.Record(game, 12.0, frame =>
                {
                    game.Move(frame, 50.0);
                    if (frame == 50)
                    {
                        GameEvents.onStageActivate.Fire(1);
                        pieces[0] = Drop(game.Craft, "Booster", booster[0], booster[1], nose[0], nose[1], nose[2]);
                    }
                    else if (frame == 300)
                    {
                        GameEvents.onStageActivate.Fire(0);
                        pieces[1] = Drop(game.Craft, "Kick stage", kick);
                    }
                    else if (frame == 500)
                    {
                        pieces[2] = Drop(pieces[0], "Nose", nose);
                    }
                });

                Assert.Equal(pieces[0].id.ToString(), CraftArchive.Listed(archive, pieces[2]).Value.GetProperty("parentId").GetString());
                Assert.Equal(new[] { "stage.booster", "payload", "stage.upper" }, Roles(archive, pieces));
            }
        }

        /// <summary>
        /// A tug undocked and taken over at once is listed with its lineage, as when it is left
        /// alone.
        /// </summary>
        [Fact]
        public void PieceThatBecomesActiveAsItSeparatesKeepsItsLineage()
        {
            using (StandInGame game = new StandInGame())
            {
                Part[] tug = { NewPart("dockingPort", 0.05, new ModuleDockingNode()), NewPart("probeCore", 0.1, new ModuleCommand()) };
                Build(game, NewPart("mk1pod", 0.8, new ModuleCommand()), NewPart("dockingPort", 0.05, new ModuleDockingNode()), tug[0], tug[1]);
                Vessel piece = null;
                double undockUt = 0.0;
                string archive = CraftArchive.Record(game, 3.0, frame =>
                {
                    game.Move(frame, 50.0);
                    if (frame != 50)
                        return;
                    undockUt = Planetarium.GetUniversalTime();
                    piece = Drop(game.Craft, "Tug", tug);
                    piece.vesselType = VesselType.Ship;
                    FlightGlobals.SetActiveVessel(piece);
                });

                JsonElement listed = CraftArchive.Listed(archive, piece).Value;
                Assert.Equal("payload " + game.Craft.id, listed.GetProperty("role").GetString() + " " + listed.GetProperty("parentId").GetString());
                Assert.InRange(listed.GetProperty("separatedUt").GetDouble(), undockUt, undockUt + 0.05);
            }
        }

        /// <summary>Gives the active craft these parts, as if built so in the editor.</summary>
        private static void Build(StandInGame game, params Part[] parts)
        {
            game.Craft.parts.Clear();
            game.Craft.parts.AddRange(parts);
            game.Craft.rootPart = parts[0];
            foreach (Part part in parts)
                part.vessel = game.Craft;
        }

        /// <summary>The decoupler fires: these parts leave the craft as a craft of their own, 5 m below it.</summary>
        private static Vessel Drop(Vessel from, string name, params Part[] parts)
        {
            Vessel piece = new Vessel
            {
                vesselName = name, vesselType = VesselType.Debris, situation = Vessel.Situations.FLYING, loaded = true,
                mainBody = from.mainBody, latitude = from.latitude, longitude = from.longitude, altitude = from.altitude - 5.0,
            };
            foreach (Part part in parts)
            {
                from.parts.Remove(part);
                piece.parts.Add(part);
            }
            FlightGlobals.AddVessel(piece);
            return piece;
        }

        /// <summary>A long tank and an engine, 5.5 t.</summary>
        private static Part[] Booster()
        {
            return new[] { NewPart("fuelTank.long", 0.5, null, 800.0), NewPart("liquidEngine2", 1.0, new ModuleEngines()) };
        }

        /// <summary>A decoupler, a small tank and a small engine, 0.25 t.</summary>
        private static Part[] KickStage()
        {
            return new[] { NewPart("decoupler", 0.05, new ModuleDecouple()), NewPart("fuelTank.small", 0.05, null, 10.0), NewPart("sepMotor", 0.1, new ModuleEngines()) };
        }

        private static Part NewPart(string name, double mass, PartModule module, double fuel = 0.0)
        {
            Part part = new Part { name = name, partInfo = new AvailablePart { name = name, title = name }, mass = (float)mass };
            if (module != null)
                part.Modules.Add(module);
            if (fuel > 0.0)
                part.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = fuel, maxAmount = fuel });
            return part;
        }

        private static string[] Roles(string archive, Vessel[] pieces)
        {
            string[] roles = new string[pieces.Length];
            for (int i = 0; i < pieces.Length; i++)
                roles[i] = CraftArchive.Listed(archive, pieces[i]).Value.GetProperty("role").GetString();
            return roles;
        }
    }
}
