/*
 * Describes a finery forge as a list of named boxes, each given by two corner points and a
 * material, spanning x 0..192, y 0..128 and z 0..64. Parts() builds that list and P() wraps each
 * box in a ModelPart, tagging some with a group id. Model pairs the list with four moving groups
 * keyed by the same ids, so parts tagged Fire, Board, Leather or Rocker are driven by the matching
 * group while parts left at -1 join none. Model is a static readonly field, built once during
 * static initialization of the class.
 */
namespace VoxelGame.Looks;

public static class FineryForgeModel
{
    /// <summary>
    /// Group ids shared by the P() calls and the MovingGroup array; renumbering one side without
    /// the other detaches the animation. Fire tags the fire, the tuyere and the hot bloom.
    /// </summary>
    private const int Fire = 0;
    /// <summary>
    /// Board tags both the bellows top and the rod, so the rod slides with the top; its pivot
    /// (32,18,32) is the centre of the top's x 8..56 and z 16..48 at its underside y 18.
    /// </summary>
    private const int Board = 1;
    /// <summary>
    /// Leather tags only the bellows leather; its pivot (32,6,32) is the centre of the leather's x
    /// 10..54 and z 17..47 at its base y 6.
    /// </summary>
    private const int Leather = 2;
    /// <summary>
    /// Rocker tags only the rocker beam, which swings with amount 13 about the forward axis while
    /// its post stays fixed.
    /// </summary>
    private const int Rocker = 3;

    /// <summary>
    /// Used as the amount for both the Board slide and the Leather stretch, so the top and the
    /// leather move by the same figure; as a const it is copied into any code that reads it when
    /// that code is compiled.
    /// </summary>
    public const float BoardLift = 6f;

    /// <summary>
    /// Returns a new list on every call. Each ring frames an opening with four bars: the in ring's
    /// bars at x 84..88 and 104..108 and at y 20..24 and 40..44 leave an x 88..104, y 24..40 hole
    /// at z 62..64.
    /// </summary>
    private static System.Collections.Generic.List<ModelPart> Parts() => new()
    {
        P("hearth",          68, 0, 8,    124, 30, 56,   PartMaterial.Brick),
        P("hearth rim front", 74, 30, 14, 118, 32, 18,  PartMaterial.Iron),
        P("hearth rim back",  74, 30, 44, 118, 32, 48,  PartMaterial.Iron),
        P("hearth rim west",  74, 30, 18,  78, 32, 44,  PartMaterial.Iron),
        P("hearth rim east", 114, 30, 18, 118, 32, 44,  PartMaterial.Iron),
        P("coal bed",        78, 29, 18,  114, 31, 44,  PartMaterial.Coal),
        P("fire",            86, 30, 22,  106, 33, 40,  PartMaterial.Glow, Fire),
        P("cheek west",      68, 30, 14,   76, 82, 56,  PartMaterial.Brick),
        P("cheek east",     116, 30, 14,  124, 82, 56,  PartMaterial.Brick),
        P("back wall low west", 76, 30, 48, 86, 44, 56, PartMaterial.Brick),
        P("back wall low east", 106, 30, 48, 116, 44, 56, PartMaterial.Brick),
        P("back wall",       76, 44, 48,  116, 82, 56,  PartMaterial.Brick),
        P("hood lintel",     66, 78, 10,  126, 82, 14,  PartMaterial.Iron),
        P("hood",            66, 82, 10,  126, 94, 56,  PartMaterial.Brick),
        P("hood upper",      74, 94, 18,  118, 106, 54, PartMaterial.Brick),
        P("chimney",         82, 106, 26, 110, 128, 50, PartMaterial.Brick),

        P("trough floor",  86, 27, 44, 106, 30, 62, PartMaterial.Iron),
        P("trough side west", 84, 27, 44, 86, 36, 62, PartMaterial.Iron),
        P("trough side east", 106, 27, 44, 108, 36, 62, PartMaterial.Iron),
        P("pig bars",        88, 30, 46, 104, 34, 62, PartMaterial.PigIron),
        P("charcoal",        89, 34, 52, 103, 37, 62, PartMaterial.Coal),
        P("trough leg",      94, 0, 56,  98, 27, 60,  PartMaterial.Iron),

        P("in ring top",    84, 40, 62, 108, 44, 64, PartMaterial.Iron),
        P("in ring bottom", 84, 20, 62, 108, 24, 64, PartMaterial.Iron),
        P("in ring west",   84, 24, 62,  88, 40, 64, PartMaterial.Iron),
        P("in ring east",  104, 24, 62, 108, 40, 64, PartMaterial.Iron),

        P("bellows bed",   6, 0, 14,  58, 4, 50,   PartMaterial.Oak),
        P("bellows bottom", 8, 4, 16, 56, 6, 48,   PartMaterial.Oak),
        P("bellows leather", 10, 6, 17, 54, 18, 47, PartMaterial.Leather, Leather),
        P("bellows top",   8, 18, 16, 56, 21, 48,  PartMaterial.Oak, Board),
        P("nozzle",        54, 12, 30, 70, 16, 34, PartMaterial.Iron),
        P("tuyere",        67, 10, 28, 68, 18, 36, PartMaterial.Glow, Fire),
        P("drive collar",   0, 20, 20,  4, 44, 44, PartMaterial.Iron),
        P("drive stub",     4, 28, 28, 14, 36, 36, PartMaterial.Iron),

        P("rocker post",  12, 4, 38,  18, 46, 44, PartMaterial.Oak),
        P("rocker",       10, 46, 30, 52, 50, 38, PartMaterial.OakDark, Rocker),
        P("rod",          40, 21, 31, 43, 46, 35, PartMaterial.Iron, Board),

        P("block",        134, 0, 14, 170, 20, 50, PartMaterial.Granite),
        P("plate",        132, 20, 12, 172, 22, 52, PartMaterial.Iron),
        P("bloom hot",    140, 22, 20, 152, 30, 32, PartMaterial.Glow, Fire),
        P("bloom",        152, 22, 34, 164, 29, 46, PartMaterial.Bloom),
        P("tongs",        136, 22, 40, 166, 23, 42, PartMaterial.Iron),
        P("tongs jaw",    136, 22, 38, 140, 24, 44, PartMaterial.Iron),

        P("chute floor",  172, 24, 22, 188, 27, 42, PartMaterial.Iron),
        P("chute side front", 172, 27, 20, 188, 32, 22, PartMaterial.Iron),
        P("chute side back",  172, 27, 42, 188, 32, 44, PartMaterial.Iron),
        P("chute bloom",  175, 27, 25,  186, 34, 39, PartMaterial.Bloom),
        P("chute leg",    178, 0, 30,   182, 24, 34, PartMaterial.Iron),

        P("out ring top",    188, 40, 20, 192, 44, 44, PartMaterial.Iron),
        P("out ring bottom", 188, 20, 20, 192, 24, 44, PartMaterial.Iron),
        P("out ring front",  188, 24, 20, 192, 40, 24, PartMaterial.Iron),
        P("out ring back",   188, 24, 40, 192, 40, 44, PartMaterial.Iron),
    };

    /// <summary>
    /// Group defaults to -1, which no MovingGroup in Model uses, so a part given no group stays
    /// still.
    /// </summary>
    private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1, PartMaterial material, int group = -1)
        => new(name, new UnityEngine.Vector3(x0, y0, z0), new UnityEngine.Vector3(x1, y1, z1), material, group);

    /// <summary>
    /// Fire glows only on Lit activity. Board, leather and rocker follow Driven activity and
    /// scale with power. The rocker pivot (15,48,34) is the centre of the post's x 12..18 and of
    /// the rocker's z 30..38, at its underside height.
    /// </summary>
    public static readonly PartModel Model = new("FineryForge", Parts(), new[]
    {
        new MovingGroup(Fire, PartMotion.Glow, UnityEngine.Vector3.zero, UnityEngine.Vector3.up, 0f, 0f,
            VoxelGame.Core.Simulation.MachineActivity.Lit),
        new MovingGroup(Board, PartMotion.Slide, new UnityEngine.Vector3(32f, 18f, 32f), UnityEngine.Vector3.up, BoardLift, 1f,
            VoxelGame.Core.Simulation.MachineActivity.Driven, perShaftTurn: true),
        new MovingGroup(Leather, PartMotion.Stretch, new UnityEngine.Vector3(32f, 6f, 32f), UnityEngine.Vector3.up, BoardLift, 1f,
            VoxelGame.Core.Simulation.MachineActivity.Driven, perShaftTurn: true),
        new MovingGroup(Rocker, PartMotion.Swing, new UnityEngine.Vector3(15f, 48f, 34f), UnityEngine.Vector3.forward, 13f, 1f,
            VoxelGame.Core.Simulation.MachineActivity.Driven, perShaftTurn: true),
    });
}
