/*
 * Assembles the static scenery of one location into a Built result. Build runs the paths, the
 * large style pieces and the floors, then BuildPlaces, which walks data.Sites, data.Bridges, the
 * carved falls and the tunnels in that order and finishes at the altar. A single seeded generator
 * is drawn from across the sites and the altar ring, so adding, removing or reordering a draw
 * shifts every later random choice in the location. Springs get their own generator, and tunnels
 * use none. Tunnel roofs are built as free-standing triangle meshes by RockRoof, while everything
 * else goes through Kit instances that are flushed into Built under a group name.
 */
using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;
using GD = DeadGodLocations.Gen.GD;
using LD = DeadGodLocations.Gen.LocationData;
using GL = DeadGodLocations.Gen.Generator;

namespace DeadGodLocations.Structures;

using P = Piece;
using static GX;
using static RngX;

/// <summary>
/// Builds the stationary scenery of a location — paths, places, bridges, springs, tunnels, caves
/// and the god's remains at the altar.
/// </summary>
public static partial class Structures
{
    /// <summary>
    /// Shorthand that turns a hex string into a Col through Col.Html.
    /// </summary>
    private static Col C(string hex) => DeadGodLocations.Gen.Col.Html(hex);
    /// <summary>
    /// Shorthand for building a Vec3 from three doubles.
    /// </summary>
    private static Vec3 V(double x, double y, double z) => new Vec3(x, y, z);

    /// <summary>
    /// Site kinds that get a signpost after their structure is placed, with the sign's colour and
    /// symbol index; kinds missing from this table get no sign.
    /// </summary>
    private static readonly Dictionary<string, (Col Color, int Symbol)> SIGNS = new Dictionary<string, (Col Color, int Symbol)>
    {
        { "костёр", (Col.Html("f08a2a"), 0) },
        { "стоянка", (Col.Html("f08a2a"), 0) },
        { "алтарь", (Col.Html("3fd0d8"), 1) },
        { "лагерь врагов", (Col.Html("c8322c"), 2) },
        { "логово зверя", (Col.Html("8a48c0"), 2) },
        { "торговец", (Col.Html("e8c63a"), 0) },
    };

    /// <summary>
    /// One colour per biome, indexed directly by data.Biome, so the biome index must stay below the
    /// seven entries here.
    /// </summary>
    private static readonly Col[] BIOME_COLOR =
    {
        Col.Html("788440"),
        Col.Html("3f5a3c"),
        Col.Html("d5dde3"),
        Col.Html("6b3a32"),
        Col.Html("d0a56a"),
        Col.Html("4f6f68"),
        Col.Html("8c7f96"),
    };

    /// <summary>
    /// Candidate vertical offsets for each god part, three per part; GodLift picks one per run, so
    /// the same part can sit at different heights in different runs.
    /// </summary>
    private static readonly Dictionary<string, double[]> LIFTS = new Dictionary<string, double[]>
    {
        { "hand", new[] { 0.0, -1.5, 1.0 } },
        { "arm", new[] { 0.0, -6.0, 3.0 } },
        { "ribs", new[] { 0.0, -2.5, 1.0 } },
        { "leg", new[] { 0.0, -0.8, 0.6 } },
        { "spine", new[] { 0.0, -1.2, 0.8 } },
        { "jaw", new[] { 0.0, -1.0, 0.8 } },
    };

    /// <summary>
    /// Translucent glow used for the small lights along tunnels and in cave rooms.
    /// </summary>
    private static readonly Col CAVE_GLOW = new Col(0.45, 0.95, 0.85, 0.3);

    /// <summary>
    /// The built-in helpers fill the same Built in sequence, and the giant and floor counts are the
    /// values those two calls return.
    /// </summary>
    public static Built Build(LD data, int locationIndex, int runSeed)
    {
        var built = new Built();
        BuildPaths(data, built);
        built.GiantCount = Style.Place(data, built);
        built.FloorCount = Floors.Add(data, built);
        // The location index is passed through GD.posmod with GL.Count before it reaches the place
        // builder, where it feeds the seed.
        BuildPlaces(data, built, (int)GD.posmod(locationIndex, GL.Count), runSeed);
        return built;
    }

    private static Kit NewKit(LD data, Vec3 origin) => new Kit(data, origin);

    /// <summary>
    /// Places every site, the bridges, springs and tunnels, then either a god's remains with their
    /// ring of rubble and trees or, when there is no god, an arena with a portal.
    /// </summary>
    private static void BuildPlaces(LD data, Built built, int locationIndex, int runSeed)
    {
        // The seed mixes the run seed with the location index, so each location of a run gets its
        // own repeatable stream.
        var rng = new GodotRng(runSeed * 15485863L + locationIndex);
        // The first site acts as the hub that unaimed sites face; with no sites the spawn point
        // takes its place.
        V2 hub = data.Sites.Count > 0 ? data.Sites[0].Pos : data.Spawn;

        foreach (Site site in data.Sites)
        {
            V2 pos = site.Pos;
            Kit kit = NewKit(data, V(pos.x, data.HeightAt(pos.x, pos.y), pos.y));
            // An explicit Toward wins; otherwise the site faces the hub.
            V2 facing = site.Toward ?? (hub - pos).Normalized();
            // The variant is drawn for every site, even kinds that ignore it, which keeps the
            // generator sequence the same for each site whatever its kind.
            long variant = rng.Randi() % 3L;
            switch (site.Kind)
            {
                case "поселение":
                    Buildings.Village(kit, rng);
                    break;
                case "лагерь охотников":
                    Buildings.HunterCamp(kit, rng);
                    break;
                case "руины храма":
                    Buildings.TempleRuins(kit, rng);
                    break;
                case "посёлок на сваях":
                    Buildings.StiltVillage(kit, rng);
                    break;
                case "кузня":
                    Buildings.Forge(kit, rng);
                    break;
                case "руины":
                    Places.Ruins(kit, rng);
                    // Ruins also get a campfire at a fixed offset from the site origin.
                    kit.Place(new V2(3.0, 9.5), 0.0);
                    Buildings.Campfire(kit);
                    break;
                case "стоянка":
                    Buildings.RestCamp(kit, rng);
                    break;
                case "костёр":
                    Places.Rest(kit, rng, variant);
                    break;
                case "алтарь":
                    Places.Altar(kit, rng, variant);
                    break;
                case "лагерь врагов":
                    Places.EnemyCamp(kit, rng, facing, variant);
                    break;
                case "логово зверя":
                    Places.Lair(kit, rng, facing, variant);
                    break;
                case "торговец":
                    Places.Merchant(kit, rng, BIOME_COLOR[data.Biome], variant);
                    break;
                case "тайник":
                    Places.Cache(kit, rng, variant);
                    break;
                case "обзорная точка":
                    Buildings.Lookout(kit);
                    break;
                case "вышка":
                    // The tower stands at a fixed offset with a random rotation of up to a full
                    // turn.
                    kit.Place(new V2(3.0, 2.0), rng.Rf() * TAU);
                    Buildings.Tower(kit, 10.0);
                    break;
            }
            if (SIGNS.TryGetValue(site.Kind, out var sign))
            {
                // The sign stands beside the site, along the facing rotated by 2.2 radians, at 0.7
                // of the radius but no farther than 8; a radius of 10 puts it 7 out, a radius of
                // 20 puts it at 8.
                kit.Place(facing.Rotated(2.2) * GD.minf(site.Radius * 0.7, 8.0), 0.0);
                Buildings.Sign(kit, sign.Color, sign.Symbol);
            }
            kit.Build(built, "place");
        }

        foreach (Bridge bridge in data.Bridges)
        {
            // Stone and sky bridges are always built; a wooden one only when KeepsWoodenBridge
            // accepts it.
            if (!(bridge.Stone || bridge.Sky) && !KeepsWoodenBridge(data, bridge))
                continue;
            V2 from = bridge.From;
            V2 to = bridge.To;
            double fromHeight = bridge.FromH;
            double toHeight = bridge.ToH;
            // Stone bridges have both end heights raised to at least 2.6; wooden and sky bridges
            // keep their heights.
            if (bridge.Stone)
            {
                fromHeight = GD.maxf(fromHeight, 2.6);
                toHeight = GD.maxf(toHeight, 2.6);
            }
            // The span kit sits at the bridge start at height zero and gets the end as an offset
            // from that start, so the span receives the absolute end heights.
            Kit span = NewKit(data, V(from.x, 0.0, from.y));
            // The final flag is true only for the location titled "Мёртвые земли".
            Buildings.Span(span, V2.ZERO, to - from, fromHeight, toHeight, bridge.Stone, data.Title == "Мёртвые земли");
            span.Build(built, "bridge");
        }

        BuildSprings(data, built, runSeed);
        BuildTunnels(data, built);

        Vec3 altar = V(data.Altar.x, data.HeightAt(data.Altar.x, data.Altar.y), data.Altar.y);
        // The direction from the altar toward the hub orients the god, the rubble ring and the
        // portal.
        V2 toHub = (hub - data.Altar).Normalized();
        if (data.God != "")
        {
            // Atan2(x, y) measures the yaw from the +z axis toward +x, matching the Basis.Yaw
            // calls used for springs and tunnels.
            built.Gods.Add(new GodMarker
            {
                Part = data.God,
                Position = altar + Vec3.UP * GodLift(data.God, runSeed),
                Yaw = (float)Math.Atan2(toHub.x, toHub.y),
            });
            // For the skull the tree ring centre is moved 16 units from the altar away from the
            // hub; every other part keeps it on the altar.
            double back = data.God == "skull" ? 16.0 : 0.0;
            V2 ringCenter = data.Altar - toHub * back;
            Kit trees = NewKit(data, V(ringCenter.x, data.HeightAt(ringCenter.x, ringCenter.y), ringCenter.y));
            Kit rubble = NewKit(data, altar);
            Col rock = GodRock(data.God);
            switch (data.God)
            {
                case "skull":
                    Places.Rubble(rubble, rng, rock, toHub, 19.0, 28.0, back, 0.55, 26);
                    break;
                case "hand":
                    Places.DeadTrees(trees, rng, 9, 28.0, 50.0);
                    Places.Rubble(rubble, rng, rock, toHub, 17.0, 22.0, 2.0, 0.35, 30);
                    break;
                case "arm":
                    Places.DeadTrees(trees, rng, 10, 20.0, 44.0);
                    Places.Rubble(rubble, rng, rock, toHub, 11.0, 11.0, 0.0, 0.0, 14);
                    // After its rubble, the arm also gets two flat discs just below the altar
                    // height.
                    rubble.Place(V2.ZERO, 0.0);
                    rubble.Cylinder(12.0, 12.0, 0.12, 20, C("3f5746"), V(0.0, -0.6, 0.0), false, default);
                    rubble.Cylinder(6.5, 6.5, 0.14, 14, C("355040"), V(2.0, -0.58, -1.5), false, default);
                    break;
                case "ribs":
                    Places.Rubble(rubble, rng, rock, toHub, 21.0, 29.0, -6.0, 0.4, 24);
                    break;
                case "leg":
                {
                    // The side vector is the hub direction turned a quarter turn, so the leg ring
                    // centre lies 14 units to one side and 18 units away from the hub.
                    V2 side = new V2(toHub.y, -toHub.x);
                    V2 legCenter = data.Altar - side * 14.0 - toHub * 18.0;
                    Kit legRing = NewKit(data, V(legCenter.x, data.HeightAt(legCenter.x, legCenter.y), legCenter.y));
                    Places.Rubble(legRing, rng, rock, toHub, 26.0, 30.0, 0.0, 0.35, 24);
                    Places.DeadTrees(legRing, rng, 7, 34.0, 52.0);
                    legRing.Build(built, "god_ring");
                    break;
                }
                case "spine":
                    Places.DeadTrees(trees, rng, 9, 48.0, 64.0);
                    break;
                case "jaw":
                    Places.DeadTrees(trees, rng, 8, 28.0, 48.0);
                    Places.Rubble(rubble, rng, rock, toHub, 20.0, 18.0, 0.0, 0.5, 20);
                    break;
            }
            // Both kits are built for every part, including parts that placed nothing in one of
            // them.
            trees.Build(built, "god_ring");
            rubble.Build(built, "god_ring");
            // Returning here means the arena and portal below are built only when the location has
            // no god.
            return;
        }

        Kit arena = NewKit(data, altar);
        Buildings.Arena(arena, rng, BIOME_COLOR[data.Biome]);
        Buildings.Portal(arena, toHub);
        arena.Build(built, "place");
    }

    /// <summary>
    /// Picks the run's vertical offset for a god part: the run seed halved, through GD.posmod with
    /// the table length, selects one of its three lifts.
    /// </summary>
    public static double GodLift(string part, int runSeed)
    {
        // An unknown part gets a one-element array holding only 0.0, so it sits on the altar with
        // no lift.
        double[] lifts = LIFTS.TryGetValue(part, out double[] found) ? found : new double[1];
        return lifts[GD.posmod(runSeed / 2, lifts.Length)];
    }

    /// <summary>
    /// Rock colour for the rubble around each god part; the skull and any unlisted part share the
    /// default.
    /// </summary>
    private static Col GodRock(string part)
    {
        switch (part)
        {
            case "hand":
                return C("8d8676");
            case "ribs":
                return C("");
            case "leg":
                return C("a8683c");
            case "arm":
                return C("");
            case "spine":
                return C("9aa3ad");
            case "jaw":
                return C("3a3432");
            default:
                return C("6f6880");
        }
    }

    /// <summary>
    /// Builds a rock mouth around each carved spring and a plank crossing wherever a fall's stream
    /// meets a path.
    /// </summary>
    private static void BuildSprings(LD data, Built built, int runSeed)
    {
        // Lava locations give the spring mouth a glowing colour; every other liquid uses a dark
        // fill.
        bool lava = data.Liquid == "lava";
        Col rock = data.RockColor;
        foreach (Fall fall in data.Falls)
        {
            // Uncarved falls get neither a spring mouth nor any crossings.
            if (!fall.Carved)
                continue;
            Vec3 spring = (Vec3)fall.Spring;
            V2 dir = fall.SpringDir;
            Kit kit = NewKit(data, V(spring.x, data.HeightAt(spring.x, spring.z), spring.z));
            // The kit is turned so its +z axis follows the spring direction, which orients the
            // boulder cluster around the outflow.
            kit.Base = new Xf(Basis.Yaw(Math.Atan2(dir.x, dir.y)), Vec3.ZERO);
            // The seed depends on the run seed and the spring's x truncated after scaling by 3, so
            // springs within a third of a unit in x share the same stream.
            var rng = new GodotRng(runSeed * 41L + (long)(spring.x * 3.0));
            // Each call draws a new value, so every boulder gets its own shade of the location
            // rock colour.
            Col Tone() => rock.Lightened(rng.Rr(-0.08, 0.1));

            kit.Ball(2.8, Tone(), V(0.0, 1.2, -1.1), V(1.4, 1.1, 1.0));
            kit.Ball(2.0, Tone(), V(-2.9, 0.8, 0.6), V(1.0, 1.1, 1.2));
            kit.Ball(2.1, Tone(), V(2.8, 0.7, 0.5), V(1.0, 1.0, 1.3));
            kit.Ball(1.9, Tone(), V(0.2, 2.6, 0.2), V(1.8, 0.7, 1.1));
            kit.Ball(0.9, Tone(), V(-2.3, 0.3, 2.4));
            kit.Ball(0.7, Tone(), V(2.4, 0.2, 2.6));
            // The mouth ball is added with DetailOn off, and the flag is set back on before Build
            // so the kit's state is restored.
            kit.DetailOn = false;
            kit.Ball(1.3, lava ? new Col(1.0, 0.42, 0.08, 0.3) : C("15171a"), V(0.0, 0.6, 0.1), V(1.3, 0.9, 0.5));
            kit.DetailOn = true;
            kit.Build(built, "spring");

            foreach ((V3 crossing, V2 along) in fall.Crossings)
            {
                Vec3 center = (Vec3)crossing;
                V2 before = new V2(center.x, center.z) - along * 3.6;
                V2 after = new V2(center.x, center.z) + along * 3.6;
                // The plank height is taken 3.6 units either side of the crossing and the higher
                // one is used, plus 0.12, so the plank clears both banks.
                double height = GD.maxf(data.HeightAt(before.x, before.y), data.HeightAt(after.x, after.y)) + 0.12;
                Kit plank = NewKit(data, V(center.x, height, center.z));
                plank.Base = new Xf(Basis.Yaw(Math.Atan2(along.x, along.y)), Vec3.ZERO);
                Col wood = C("");
                plank.Box(V(2.4, 0.22, 7.4), wood, V(0.0, 0.0, 0.0), true, default);
                // Two darker rails run along the plank at 1.25 units either side of its centre
                // line.
                foreach (double side in new[] { -1.0, 1.0 })
                    plank.Box(V(0.22, 0.28, 7.6), wood.Darkened(0.25), V(side * 1.25, -0.2, 0.0), true, default);
                plank.Build(built, "bridge");
            }
        }
    }

    /// <summary>
    /// Covers each tunnel with rock wherever the ground beside it stands high enough, and adds a
    /// roofed room when the tunnel has one.
    /// </summary>
    private static void BuildTunnels(LD data, Built built)
    {
        foreach (Tunnel tunnel in data.Tunnels)
        {
            // An infinite Room vector marks a tunnel without a room.
            bool hasRoom = !tunnel.Room.IsInf;
            V2 dir = (tunnel.B - tunnel.A).Normalized();
            // Open ends are pulled 6 units inside the tunnel, closed ends are pushed 3 units past
            // it.
            V2 start = tunnel.A + dir * (tunnel.OpenStart ? 6.0 : -3.0);
            V2 end = tunnel.B - dir * (tunnel.OpenEnd ? 6.0 : -3.0);
            // Roof thickness is the clearance minus 5, but at least 1.5; a top of 20 over a floor
            // of 8 gives 7.
            double thick = GD.maxf(tunnel.Top - tunnel.Floor - 5.0, 1.5);
            double wide = (tunnel.Half + 2.6) * 2.0;
            Col rock = tunnel.Color;
            Kit kit = NewKit(data, Vec3.ZERO);
            // The tunnel is cut into steps of roughly 4 units with at least one; a 30-unit run
            // gives 7 steps of about 4.29.
            long steps = Math.Max((long)(start.DistanceTo(end) / 4.0), 1L);
            // Ground is sampled this far out on both sides, 4 units beyond the tunnel half width.
            V2 reach = new V2(-dir.y, dir.x) * (tunnel.Half + 4.0);
            double stepLength = (double)start.DistanceTo(end) / steps;
            double top = tunnel.Top;
            double floor = tunnel.Floor;

            var covered = new bool[steps];
            for (long step = 0; step < steps; step++)
            {
                V2 mid = start.Lerp(end, (step + 0.5) / steps);
                double left = data.HeightAt((double)mid.x + reach.x, (double)mid.y + reach.y);
                double right = data.HeightAt((double)mid.x - reach.x, (double)mid.y - reach.y);
                // A step counts as covered when the higher side reaches within 2.5 of the tunnel
                // top and the lower side stands more than 4 above the floor.
                covered[step] = GD.maxf(left, right) > top - 2.5 && GD.minf(left, right) > floor + 4.0;
            }

            // Runs of consecutive covered steps are merged so each run gets one continuous roof
            // mesh.
            long first = 0;
            while (first < steps)
            {
                if (!covered[first])
                {
                    first++;
                    continue;
                }
                long last = first;
                while (last + 1 < steps && covered[last + 1])
                    last++;
                V2 from = start.Lerp(end, (double)first / steps);
                V2 to = start.Lerp(end, (double)(last + 1) / steps);
                // An end face is drawn open when the run starts or stops inside the tunnel, or
                // when the tunnel itself opens there; 0.3 extra length hides the seam.
                RockRoof(data, built, (from + to) * 0.5, dir, from.DistanceTo(to) + 0.3, wide, tunnel.Half, top, thick, floor, rock,
                    first > 0 || tunnel.OpenStart, last < steps - 1 || tunnel.OpenEnd);
                for (long step = first; step <= last; step++)
                {
                    V2 at = start.Lerp(end, (step + 0.5) / steps);
                    kit.Base = new Xf(Basis.Yaw(Math.Atan2(dir.x, dir.y)), V(at.x, 0.0, at.y));
                    // Each step also gets a solid block under the roof, lengthened by 0.3 so
                    // neighbouring blocks overlap.
                    kit.Block(V(wide, thick, stepLength + 0.3), V(0.0, top - thick * 0.5 + 0.1, 0.0), default);
                    // A glow sits in every third covered step, offset 3.2 units to the side and
                    // 1.2 above the floor.
                    if (step % 3 == 1)
                        kit.Ball(0.3, CAVE_GLOW, V(3.2, floor + 1.2, 0.0));
                }
                first = last + 1;
            }

            if (hasRoom)
            {
                V2 room = tunnel.Room;
                // A room gets a fixed 24 by 24 roof with both ends closed, a matching block and
                // four glows on a circle of radius 7.
                RockRoof(data, built, room, dir, 24.0, 24.0, 10.0, top, thick, floor, rock, false, false);
                kit.Base = new Xf(Basis.IDENTITY, V(room.x, 0.0, room.y));
                kit.Block(V(24.0, thick, 24.0), V(0.0, top - thick * 0.5 + 0.1, 0.0), default);
                for (int i = 0; i < 4; i++)
                {
                    V2 glow = V2.FromAngle(TAU * i / 4.0 + 0.6) * 7.0;
                    kit.Ball(0.45, CAVE_GLOW, V(glow.x, floor + 0.9, glow.y));
                }
            }
            kit.Build(built, "cave");
        }
    }

    /// <summary>
    /// Small height noise from sine products, bounded by 0.32 in magnitude, used to roughen the
    /// roof surface and underside.
    /// </summary>
    private static double Bump(double x, double z) =>
        0.22 * Math.Sin(x * 0.61 + z * 0.27) * Math.Sin(z * 0.53 - x * 0.33) + 0.1 * Math.Sin(x * 1.7 + z * 1.3);

    /// <summary>
    /// Builds one roof slab as a triangle mesh in world coordinates: a grassy top, a dark
    /// underside, bulging side walls and two end faces, added to Built as a cave piece.
    /// </summary>
    private static void RockRoof(LD data, Built built, V2 center, V2 along, double length, double wide, double half,
        double top, double thick, double floorY, Col rock, bool faceStart, bool faceEnd)
    {
        V2 across = new V2(-along.y, along.x);
        double underside = top - thick + 0.1;
        var points = new List<Vec3>();
        var colors = new List<Col>();
        int columns = 8;
        // The grid has nine points across and at least two rows along, one row per 2.5 units of
        // length.
        long rows = Math.Max((long)(length / 2.5), 2L);
        var grid = new List<Vec3[]>();

        for (long row = 0; row <= rows; row++)
        {
            var line = new Vec3[columns + 1];
            for (int i = 0; i <= columns; i++)
            {
                double acrossOffset = ((double)i / columns - 0.5) * wide;
                double alongOffset = ((double)row / rows - 0.5) * length;
                Vec3 p = At(acrossOffset, alongOffset, 0.0);
                // The top surface sits 0.25 above the tunnel top plus the Bump noise, so
                // neighbouring roofs at the same spots match.
                p.y = (float)(top + 0.1 + Bump(p.x, p.z) + 0.15);
                line[i] = p;
            }
            grid.Add(line);
        }

        for (int r = 0; r < rows; r++)
        {
            for (int i = 0; i < columns; i++)
            {
                Vec3 a = grid[r][i];
                Vec3 b = grid[r][i + 1];
                Vec3 c = grid[r + 1][i + 1];
                Vec3 d = grid[r + 1][i];
                // Each quad is tinted with the ground colour found near its centre, so the roof
                // top blends with the terrain around it.
                Col shade = GroundColor((a + c) * 0.5);
                Tri(a, b, c, shade, Vec3.UP);
                Tri(a, c, d, shade.Darkened(0.03), Vec3.UP);
            }
        }

        for (int r = 0; r < rows; r++)
        {
            for (int i = 0; i < columns; i++)
            {
                var under = new List<Vec3>(4);
                foreach ((int x, int z) in new[] { (i, r), (i + 1, r), (i + 1, r + 1), (i, r + 1) })
                {
                    Vec3 p = grid[z][x];
                    // Underside points drop below the underside height by 0.9 times the Bump
                    // magnitude with its arguments swapped, giving an uneven ceiling.
                    under.Add(V(p.x, underside - 0.3 * Math.Abs(Bump(p.z, p.x)) * 3.0, p.z));
                }
                Tri(under[0], under[1], under[2], rock.Darkened(0.45), Vec3.DOWN);
                Tri(under[0], under[2], under[3], rock.Darkened(0.45), Vec3.DOWN);
            }
        }

        // Each long edge is closed by a wall that reaches 2 units below the underside, 0.4
        // outward, with four triangles fanned around a bulge point per segment.
        foreach (double sign in new[] { -1.0, 1.0 })
        {
            int edge = sign < 0.0 ? 0 : columns;
            Vec3 outward = V(across.x, 0.0, across.y) * sign;
            for (int r = 0; r < rows; r++)
            {
                Vec3 a = grid[r][edge];
                Vec3 b = grid[r + 1][edge];
                Vec3 aLow = V(a.x, underside - 2.0, a.z) + outward * 0.4;
                Vec3 bLow = V(b.x, underside - 2.0, b.z) + outward * 0.4;
                Vec3 bulge = (a + bLow) * 0.5 + outward * (0.4 + 0.3 * Math.Sin((double)a.x + a.z));
                Tri(a, b, bulge, rock, outward);
                Tri(b, bLow, bulge, rock.Darkened(0.08), outward);
                Tri(bLow, aLow, bulge, rock.Darkened(0.12), outward);
                Tri(aLow, a, bulge, rock.Lightened(0.04), outward);
            }
        }

        for (int end = 0; end < 2; end++)
        {
            int row = end == 0 ? 0 : (int)rows;
            bool open = end == 0 ? faceStart : faceEnd;
            double direction = end == 0 ? -1.0 : 1.0;
            Vec3 outward = V(along.x, 0.0, along.y) * direction;
            Vec3[] rim = grid[row];
            var low = new List<Vec3>();
            var mid = new List<Vec3>();
            for (int i = 0; i <= columns; i++)
            {
                double acrossOffset = ((double)i / columns - 0.5) * wide;
                Vec3 p = rim[i];
                double bottom;
                // On an open end the face stays at the underside near the middle, leaving the
                // passage clear, and falls to half a unit below the floor beyond the tunnel half
                // width plus 1.2, forming an arch.
                if (open)
                    bottom = GD.lerpf(underside, floorY - 0.5, GD.smoothstep(half * 0.55, half + 1.2, Math.Abs(acrossOffset)));
                else
                    bottom = underside - 2.0;
                double jitter = 0.35 * Math.Sin(p.x * 1.3 + p.z * 0.7 + i);
                low.Add(V(p.x, bottom, p.z) + outward * (0.3 + jitter));
                mid.Add(V(p.x, GD.lerpf((double)p.y, bottom, 0.45), p.z) + outward * (0.7 + jitter * 1.4));
            }
            for (int i = 0; i < columns; i++)
            {
                Vec3 a = rim[i];
                Vec3 b = rim[i + 1];
                Tri(a, b, mid[i + 1], rock.Lightened(0.05), outward);
                Tri(a, mid[i + 1], mid[i], rock, outward);
                Tri(mid[i], mid[i + 1], low[i + 1], rock.Darkened(0.06), outward);
                Tri(mid[i], low[i + 1], low[i], rock.Darkened(0.1), outward);
            }
            // Open ends get a 2.2 unit lip under their lower edge so the arch has visible
            // thickness.
            if (open)
            {
                for (int i = 0; i < columns; i++)
                {
                    Vec3 a = low[i];
                    Vec3 b = low[i + 1];
                    Vec3 aIn = a - outward * 2.2;
                    Vec3 bIn = b - outward * 2.2;
                    Tri(a, b, bIn, rock.Darkened(0.4), Vec3.DOWN);
                    Tri(a, bIn, aIn, rock.Darkened(0.4), Vec3.DOWN);
                }
            }
        }

        // Every triangle owns its three vertices, so the index buffer is simply 0 to count minus
        // one.
        var indices = new int[points.Count];
        for (int i = 0; i < indices.Length; i++)
            indices[i] = i;
        built.Pieces.Add(new P
        {
            Kind = "cave",
            Origin = Vec3.ZERO,
            Vertices = points.ToArray(),
            Colors = colors.ToArray(),
            Indices = indices,
        });

        // Converts an offset across and along the roof into a world point around the roof centre.
        Vec3 At(double side, double forward, double height)
        {
            V2 flat = center + across * side + along * forward;
            return V(flat.x, height, flat.y);
        }

        // Samples the ground colour beside the tunnel: points inside half width plus 5 are pushed
        // sideways out of that band, and the result is clamped to 0 to 559.9 before LD.IndexOf.
        Col GroundColor(Vec3 spot)
        {
            V2 offset = new V2((double)spot.x - center.x, (double)spot.z - center.y);
            double dot = offset.Dot(across);
            V2 push = across * (dot != 0.0 ? signf(dot) : 1.0) * GD.maxf(half + 5.0 - Math.Abs(dot), 0.0);
            return data.Colors[LD.IndexOf(GD.clampf((double)spot.x + push.x, 0.0, 559.9), GD.clampf((double)spot.z + push.y, 0.0, 559.9))];
        }

        // Appends one triangle wound so that every face has the same winding relative to the given
        // outside direction, with a flat colour for all three vertices.
        void Tri(Vec3 p0, Vec3 p1, Vec3 p2, Col tint, Vec3 outside)
        {
            Vec3 normal = (p1 - p0).Cross(p2 - p0);
            if (normal.Dot(outside) < 0.0)
            {
                points.Add(p0);
                points.Add(p1);
                points.Add(p2);
            }
            else
            {
                points.Add(p0);
                points.Add(p2);
                points.Add(p1);
            }
            // Shading uses the normal flipped toward the outside: upward faces get 1.1, vertical
            // ones 0.85, downward ones 0.6.
            double light = GD.clampf((normal.Normalized() * signf(normal.Dot(outside))).y * 0.25 + 0.85, 0.6, 1.1);
            // The fractional part of a scaled sine of the first vertex gives a per-triangle grain
            // between -0.04 and 0.04, applied as lightening or darkening.
            double grain = fposmod(Math.Sin(p0.x * 12.9898 + p0.z * 78.233) * 43758.5453, 1.0) * 0.08 - 0.04;
            Col shaded = new Col(tint.r * light, tint.g * light, tint.b * light, 1.0)
                .Lightened(GD.maxf(grain, 0.0))
                .Darkened(GD.maxf(-grain, 0.0));
            colors.Add(shaded);
            colors.Add(shaded);
            colors.Add(shaded);
        }
    }
}
