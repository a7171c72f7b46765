/*
 * Draws a scaffold for each construction site reported by `SitesBuildingEvent`. Each event creates
 * missing sites, redraws only those whose block or fill height in eighths changed, and deletes
 * sites the event no longer lists. Four times a second, `Update` hides any site whose cell no
 * longer holds a construction block. For the rest it rebuilds the in-the-way marking when
 * `InteractionRules` reports a different cell list, and pushes cell light into all four renderers
 * when it changes. Per-block texture sheets and the two marking materials are created once, shared
 * by every site, and destroyed in `OnDestroy`. `Attach` must set the world first; until then
 * events are dropped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.Networking;

namespace VoxelGame.World
{
    /// <summary>Scaffolding around construction sites: the plan seen through, the part built so far, and the marking of the cells that are in the way.</summary>
    [DisallowMultipleComponent]
    public sealed class ConstructionSitesView : GameConnectionListener
    {
        /// <summary>
        /// Pixel size of one square tile. The column offsets 128 to 576 in `SheetOf` are written as
        /// multiples of 64, so they line up only while this stays 64.
        /// </summary>
        const int Tile = 64;
        // Across the sheet: the plan's side, top and bottom, the built side, top and bottom, and the four port marks.
        const int Tiles = 10;
        /// <summary>
        /// Tile indices into the per-block sheet. `Box.Face` turns index i into the u range i/Tiles
        /// to (i+1)/Tiles, so tile 3 covers u 0.3 to 0.4.
        /// </summary>
        const int PlanSide = 0, PlanTop = 1, PlanBottom = 2, BuiltSide = 3, CourseTop = 4, BuiltBottom = 5, PlanPutsIn = 6, PlanTakesOut = 7, PlanShaft = 8, PlanWater = 9;
        // How often the light and the cells in the way are checked again.
        const float RefreshSeconds = 0.25f;
        // The six sides a mark can show on (the model's absolute outward normals), which also fix their crossing directions.
        static readonly Vector3[] MarkNormals = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        // The marking for the cells in the way, drawn as it is and as a seen-through copy.
        Material _inTheWayMaterial, _seenThroughMaterial;
        /// <summary>
        /// Kept only so `OnDestroy` can free them; each is made lazily by `InTheWayMaterial`.
        /// </summary>
        Texture2D _inTheWayTexture, _seenThroughTexture;
        /// <summary>
        /// Shown sites keyed by the cell the site occupies, which is also where its root object
        /// sits.
        /// </summary>
        readonly Dictionary<BlockPos, Site> _sites = new Dictionary<BlockPos, Site>();
        /// <summary>
        /// One sheet per block type, shared by every site of that block and never evicted before
        /// `OnDestroy`.
        /// </summary>
        readonly Dictionary<BlockId, Sheet> _sheets = new Dictionary<BlockId, Sheet>();
        /// <summary>
        /// Scratch list of positions to delete. Removing from `_sites` while enumerating its keys
        /// would throw, so removal happens in a second pass.
        /// </summary>
        readonly List<BlockPos> _gone = new List<BlockPos>();
        /// <summary>
        /// Scratch set of the positions listed in the current event.
        /// </summary>
        readonly HashSet<BlockPos> _told = new HashSet<BlockPos>();
        /// <summary>
        /// Scratch result of the in-the-way query, compared against each site's stored list before
        /// anything is rebuilt.
        /// </summary>
        readonly List<BlockPos> _inTheWay = new List<BlockPos>();
        VoxelWorld _world;
        /// <summary>
        /// Unscaled time at which `Update` next does work. Events reset it to zero so new or
        /// changed sites refresh on the next frame.
        /// </summary>
        float _refreshAt;

        /// <summary>
        /// Reuses an existing component, since only one is allowed per object, and sets the world
        /// again on every call.
        /// </summary>
        public static ConstructionSitesView Attach(VoxelWorld world)
        {
            var view = world.GetComponent<ConstructionSitesView>();
            if (view == null) view = world.gameObject.AddComponent<ConstructionSitesView>();
            view._world = world;
            return view;
        }

        public int SiteCount => _sites.Count;

        /// <summary>What the site at a position was last drawn as (the tests read it); false when there is no site there. Plan and built are null while their mesh is empty.</summary>
        public bool TryGetSite(BlockPos position, out BlockId block, out int eighths, out MeshRenderer plan, out MeshRenderer built)
        {
            // Plan and built are reported as null when their mesh has no vertices. For example,
            // `BuildPlan` at a height of 56 or more leaves the plan mesh empty.
            bool shown = _sites.TryGetValue(position, out Site site);
            block = shown ? site.Block : BlockId.Air;
            eighths = shown ? site.Eighths : 0;
            plan = shown && site.Plan.sharedMesh != null && site.Plan.sharedMesh.vertexCount > 0 ? site.PlanRenderer : null;
            built = shown && site.Built.sharedMesh != null && site.Built.sharedMesh.vertexCount > 0 ? site.BuiltRenderer : null;
            return shown;
        }

        /// <summary>Copies the cells in the way of the site at a position into the list; false when there is no site there.</summary>
        public bool TryGetInTheWay(BlockPos position, List<BlockPos> cells)
        {
            // The list is emptied even when the method returns false.
            cells.Clear();
            if (!_sites.TryGetValue(position, out Site site)) return false;
            // Copied, so the caller cannot alter the list the site compares against.
            cells.AddRange(site.InTheWay);
            return true;
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            // Events that arrive before `Attach` or before the world's looks exist are ignored
            // entirely. The sites then appear only with the next event.
            if (!(gameEvent is SitesBuildingEvent building) || _world == null || _world.Looks == null) return;
            _told.Clear();
            foreach (SiteBuild site in building.Sites)
            {
                _told.Add(site.Position);
                // A new site starts with `Eighths` at -1, so the check below always draws it the
                // first time.
                if (!_sites.TryGetValue(site.Position, out Site shown))
                {
                    shown = CreateSite(site.Position);
                    _sites.Add(site.Position, shown);
                }
                // Redrawing is skipped when nothing visible changed, which keeps the meshes and
                // materials from being rebuilt every event.
                if (shown.Block != site.Block || shown.Eighths != site.Eighths) Draw(shown, site.Block, site.Eighths);
            }
            // Any shown site missing from this event's list counts as finished or cancelled and is
            // destroyed with its meshes.
            _gone.Clear();
            foreach (BlockPos position in _sites.Keys)
                if (!_told.Contains(position)) _gone.Add(position);
            foreach (BlockPos position in _gone)
            {
                Remove(_sites[position]);
                _sites.Remove(position);
            }
            // Forces the next `Update` to check light and in-the-way cells at once instead of
            // waiting out the interval.
            _refreshAt = 0f;
        }

        void Update()
        {
            // Throttled to once per `RefreshSeconds` of unscaled time, so it keeps running while
            // the game's time scale is zero.
            if (_world == null || _sites.Count == 0 || Time.unscaledTime < _refreshAt) return;
            _refreshAt = Time.unscaledTime + RefreshSeconds;
            foreach (KeyValuePair<BlockPos, Site> item in _sites)
            {
                BlockPos position = item.Key;
                Site site = item.Value;
                // The site hides while its cell holds no construction block.
                bool shown = _world.GetBlock(new Vector3Int(position.X, position.Y, position.Z)) == BlockId.ConstructionSite;
                if (site.Root.activeSelf != shown) site.Root.SetActive(shown);
                if (!shown) continue;
                // Only visible sites are checked for cells in the way; a hidden site keeps its
                // last marking until it shows again.
                MarkInTheWay(site);
                // Light is sampled at the centre of the site's cell.
                int light = _world.GetLightAt(new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f));
                // `Light` is -1 after creation and after every `Draw`, so the first check after
                // either always pushes a value.
                if (light != site.Light)
                {
                    site.Light = light;
                    // All four renderers get the same converted value, so plan, built part and
                    // both markings shade alike.
                    uint value = EntityLighting.UserValueOf((byte)light);
                    site.PlanRenderer.SetShaderUserValue(value);
                    site.BuiltRenderer.SetShaderUserValue(value);
                    site.InTheWayRenderer.SetShaderUserValue(value);
                    site.SeenThroughRenderer.SetShaderUserValue(value);
                }
            }
        }

        Site CreateSite(BlockPos position)
        {
            // The root sits at the cell's lower corner and the parts at its local origin, so every
            // mesh is built in cell-local coordinates from 0 to 1.
            var root = new GameObject($"Site {position}");
            root.transform.SetParent(transform, false);
            root.transform.position = new Vector3(position.X, position.Y, position.Z);
            // `Light` of -1 matches no real light level, forcing the first push in `Update`.
            var site = new Site { Root = root, Position = position, Light = -1 };
            site.Plan = AddPart(root.transform, "Plan", out site.PlanRenderer);
            site.Built = AddPart(root.transform, "Built", out site.BuiltRenderer);
            site.InTheWayMesh = AddPart(root.transform, "In The Way", out site.InTheWayRenderer);
            site.InTheWayRenderer.sharedMaterial = InTheWayMaterial(false);
            // The seen-through copy shares the marking's mesh and draws through what is in front of it.
            MeshFilter seen = AddPart(root.transform, "In The Way Seen Through", out site.SeenThroughRenderer);
            // The mesh `AddPart` made for this copy is destroyed before sharing, so `Remove` frees
            // the shared marking mesh exactly once through `InTheWayMesh`.
            Object.Destroy(seen.sharedMesh);
            seen.sharedMesh = site.InTheWayMesh.sharedMesh;
            site.SeenThroughRenderer.sharedMaterial = InTheWayMaterial(true);
            return site;
        }

        void MarkInTheWay(Site site)
        {
            IBlockView view = _world;
            // The built state is derived from the site's block and the state stored in its cell.
            byte built = InteractionRules.BuiltState(_world.Blocks, site.Block, view.GetState(site.Position));
            InteractionRules.CellsInTheWay(view, site.Position, site.Block, built, _inTheWay);
            // The comparison is by order as well as content, so the same cells in a different
            // order still cause a rebuild.
            bool same = _inTheWay.Count == site.InTheWay.Count;
            for (int i = 0; same && i < _inTheWay.Count; i++) same = _inTheWay[i] == site.InTheWay[i];
            if (same) return;
            site.InTheWay.Clear();
            site.InTheWay.AddRange(_inTheWay);
            BuildInTheWay(site.InTheWayMesh.sharedMesh, site.Position, site.InTheWay);
        }

        /// <summary>The marking for the cells in the way: one two-faced patch per side that is not against another such cell, its tile picked by which of its edges are outer. Tests may call this with a throwaway mesh.</summary>
        public static void BuildInTheWay(Mesh mesh, BlockPos site, List<BlockPos> cells)
        {
            // A set for quick neighbour lookups while `cells` keeps the drawing order.
            var inTheWay = new HashSet<BlockPos>(cells);
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            foreach (BlockPos cell in cells)
            {
                // Cell centre relative to the site, because the mesh is placed under the site's
                // root.
                var center = new Vector3(cell.X - site.X + 0.5f, cell.Y - site.Y + 0.5f, cell.Z - site.Z + 0.5f);
                foreach (Vector3 normal in MarkNormals)
                {
                    // A side facing another in-the-way cell is inside the marked region and gets
                    // no patch.
                    BlockPos beyond = Step(cell, normal);
                    if (inTheWay.Contains(beyond)) continue;
                    // Two axes spanning the side. For normal right, across is `Cross(up, right)` =
                    // back and along is `Cross(right, back)` = up; for normal up, across is right
                    // and along is back.
                    Vector3 across = normal.y != 0 ? Vector3.right : Vector3.Cross(Vector3.up, normal);
                    Vector3 along = Vector3.Cross(normal, across);
                    // Outer edges reach a little past the cell.
                    int outer = (Outer(inTheWay, cell, -across, normal) ? 1 : 0) | (Outer(inTheWay, cell, across, normal) ? 2 : 0)
                        | (Outer(inTheWay, cell, -along, normal) ? 4 : 0) | (Outer(inTheWay, cell, along, normal) ? 8 : 0);
                    // Bits 1 and 2 extend the patch across, bits 4 and 8 extend it along. For a
                    // lone cell every neighbour is missing, so `outer` is 15 and the patch spans
                    // -0.03125 to 1.03125 both ways.
                    float overFrom = (outer & 1) != 0 ? -0.03125f : 0f;
                    float overTo = 1f + ((outer & 2) != 0 ? 0.03125f : 0f);
                    float alongFrom = (outer & 4) != 0 ? -0.03125f : 0f;
                    float alongTo = 1f + ((outer & 8) != 0 ? 0.03125f : 0f);
                    // The patch lies 0.53125 from the centre, 1/32 outside the cell face, so it
                    // does not fight with the block's own surface.
                    Vector3 origin = center + normal * 0.53125f - (across + along) * 0.5f + across * overFrom + along * alongFrom;
                    Vector3 spanOver = across * (overTo - overFrom);
                    Vector3 spanAlong = along * (alongTo - alongFrom);
                    // The mark's tile in the four by four sheet.
                    Vector2Int tile = ScaffoldLooks.MarkTileAt(outer);
                    // UVs pick one quarter-by-quarter tile. `MarkSheet` fills the tile for each
                    // mode through the same `MarkTileAt`, so mesh and texture agree.
                    float left = tile.x / 4f, right = (tile.x + 1) / 4f, bottom = tile.y / 4f, top = (tile.y + 1) / 4f;
                    // Two faces: outward and back.
                    for (int face = 0; face < 2; face++)
                    {
                        // Each face gets its own four vertices because the back copy needs the
                        // opposite normal.
                        int first = vertices.Count;
                        vertices.Add(origin);
                        vertices.Add(origin + spanOver);
                        vertices.Add(origin + spanOver + spanAlong);
                        vertices.Add(origin + spanAlong);
                        uvs.Add(new Vector2(left, bottom));
                        uvs.Add(new Vector2(right, bottom));
                        uvs.Add(new Vector2(right, top));
                        uvs.Add(new Vector2(left, top));
                        Vector3 faceNormal = face == 0 ? normal : -normal;
                        for (int i = 0; i < 4; i++) normals.Add(faceNormal);
                        // The back face reverses both the winding and the normal.
                        if (face == 0) { triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1); triangles.Add(first); triangles.Add(first + 3); triangles.Add(first + 2); }
                        else { triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2); triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3); }
                    }
                }
            }
            // Clearing first lets the new arrays be shorter than the old ones; an empty cell list
            // leaves an empty mesh.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        // An edge is outer when the neighbour that way is not in the way, or the cell beyond that neighbour along the normal is.
        static bool Outer(HashSet<BlockPos> inTheWay, BlockPos cell, Vector3 way, Vector3 normal)
        {
            // The neighbour across this edge is tested first; the second test looks one step
            // further along the side's normal.
            BlockPos beyond = Step(cell, way);
            return !inTheWay.Contains(beyond) || inTheWay.Contains(Step(beyond, normal));
        }

        static BlockPos Step(BlockPos cell, Vector3 way)
        {
            // Every direction passed here is a unit axis, so rounding turns it into a step of
            // exactly one cell.
            return new BlockPos(cell.X + Mathf.RoundToInt(way.x), cell.Y + Mathf.RoundToInt(way.y), cell.Z + Mathf.RoundToInt(way.z));
        }

        Material InTheWayMaterial(bool seenThrough)
        {
            // Each kind of marking material is built once and then shared by every site.
            Material material = seenThrough ? _seenThroughMaterial : _inTheWayMaterial;
            if (material != null) return material;
            Texture2D sheet = MarkSheet(seenThrough);
            // Both markings start from the world's model material made see-through and differ only
            // in depth testing.
            material = BlockLooks.CreateSeeThrough(_world.Looks.ModelMaterial, seenThrough ? "Site In The Way Seen Through" : "Site In The Way");
            material.mainTexture = sheet;
            if (seenThrough)
            {
                // `Greater` passes only where something nearer is already drawn, so this copy
                // shows the marking through whatever is in front of it.
                material.SetFloat("_ZTest", (float)CompareFunction.Greater);
                _seenThroughTexture = sheet;
                _seenThroughMaterial = material;
            }
            else
            {
                _inTheWayTexture = sheet;
                _inTheWayMaterial = material;
            }
            return material;
        }

        /// <summary>Public for the tests: the sixteen marking modes, each in its own tile of a four by four sheet.</summary>
        public static Texture2D MarkSheet(bool seenThrough)
        {
            // 4 × 64 = 256 pixels a side, holding sixteen 64-pixel tiles.
            int size = Tile * 4;
            var sheet = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = seenThrough ? "Site In The Way Seen Through" : "Site In The Way",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            // Rows run upward from the bottom. Tile (1, 2) at u 3 and v 5 lands at index (128 + 5)
            // × 256 + 64 + 3.
            var pixels = new Color32[size * size];
            for (int mode = 0; mode < 16; mode++)
            {
                Vector2Int tile = ScaffoldLooks.MarkTileAt(mode);
                // Each pixel is painted by `ScaffoldLooks` from its tile position, the mode and
                // whether this is the seen-through sheet.
                for (int v = 0; v < Tile; v++)
                    for (int u = 0; u < Tile; u++)
                        pixels[(tile.y * Tile + v) * size + tile.x * Tile + u] = ScaffoldLooks.InTheWay(u, v, mode, seenThrough);
            }
            sheet.SetPixels32(pixels);
            // No mipmaps are built, and the texture is made unreadable, releasing its CPU copy.
            sheet.Apply(false, true);
            return sheet;
        }

        /// <summary>One part of the site: a child with its own mesh and a renderer that casts no shadows.</summary>
        static MeshFilter AddPart(Transform parent, string name, out MeshRenderer renderer)
        {
            // Each part is its own child object so its renderer can carry its own material.
            var child = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            child.transform.SetParent(parent, false);
            renderer = child.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            var filter = child.GetComponent<MeshFilter>();
            // A fresh mesh per part, owned by the site and freed in `Remove`.
            filter.sharedMesh = new Mesh { name = "Site " + name };
            return filter;
        }

        /// <summary>Draws the site for a block at a height in eighths: as the block's part model, as its build shape, or as a plain scaffold box.</summary>
        void Draw(Site site, BlockId block, int eighths)
        {
            // Recorded first so the change check in `OnGameEvent` sees these values next time.
            site.Block = block;
            site.Eighths = eighths;
            // A new height colours the block's own faces afresh too.
            site.Light = -1;
            // Sheet materials are the default; the part-model branch replaces them with the
            // model's own.
            Sheet sheet = SheetOf(block);
            site.PlanRenderer.sharedMaterial = sheet.Plan;
            site.BuiltRenderer.sharedMaterial = sheet.Built;
            BuildShape built = _world.Blocks.BuildShapeOf(block);
            // Three cases: a block with both a build shape and a part model, a block with only a
            // build shape, and otherwise the plain scaffold box.
            if (built != null && _world.Looks.TryGetPartModel(block, out PartModelLook model))
            {
                // The plan is the part above the built height, the built block the part below it.
                int turn = BuildCells.TurnOf(_world.GetState(site.Position));
                // The fill height is the shape's full height scaled by eighths; a height of 16 at
                // 4 eighths gives 8.
                float height = BuildModel.HeightOf(built) * eighths / 8f;
                site.PlanRenderer.sharedMaterial = model.PlanMaterial;
                site.BuiltRenderer.sharedMaterial = model.Material;
                // The plan takes everything from the fill height up to 1000, which reaches above
                // any shape; the built part takes everything from 0 to that height.
                PartModelBuilder.Fill(site.Plan.sharedMesh, model.Sheet, built, turn, int.MinValue, height, 1000f, Vector3.zero, null, null, null);
                PartModelBuilder.Fill(site.Built.sharedMesh, model.Sheet, built, turn, int.MinValue, 0f, height, Vector3.zero, null, null, null);
                return;
            }
            if (built != null)
            {
                int turn = BuildCells.TurnOf(_world.GetState(site.Position));
                // Same fill height as the part-model case, with the shape's full height also
                // handed to the plan fill.
                int sixteenths = BuildModel.HeightOf(built);
                float height = sixteenths * eighths / 8f;
                // The plan uses the see-through plan tiles and the four port-mark tiles.
                BuildModel.Fill(site.Plan.sharedMesh, built, turn, height, sixteenths, PlanSide, PlanTop, PlanBottom, Tiles, true, null, PlanPutsIn, PlanTakesOut, PlanShaft, PlanWater);
                // The literals 3, 4 and 5 are the same indices as `BuiltSide`, `CourseTop` and
                // `BuiltBottom`.
                BuildModel.Fill(site.Built.sharedMesh, built, turn, 0f, height, 3, 4, 5, Tiles, false);
                return;
            }
            // The fraction built becomes a height in 64ths, the unit `BuildPlan` and `BuildBuilt`
            // take.
            int fitted = ScaffoldLooks.BuiltHeight(eighths / 8f);
            BuildPlan(site.Plan.sharedMesh, fitted);
            BuildBuilt(site.Built.sharedMesh, fitted);
        }

        /// <summary>Public for the tests: the plan above a height in 64ths of a block, up to 56; its bottom only while the height is eight or less.</summary>
        public static void BuildPlan(Mesh mesh, int height)
        {
            // The box runs from the built height up to 56, which together with the eighth inset at
            // the bottom gives a box inset 8/64 on every side.
            var box = new Box(height, 56);
            // At or above 56 nothing of the plan remains, so the mesh is cleared to empty.
            if (height >= 56)
            {
                box.ApplyTo(mesh);
                return;
            }
            // The side texture spans the 48 64ths from 8 to 56. At height 32 the plan shows v 0.5
            // to 1, the upper half of the tile.
            box.Sides(PlanSide, (height - 8) / 48f, 1f, true);
            box.Top(PlanTop, true);
            // The bottom shows only while nothing is built yet, because the built box starts at 8.
            if (height <= 8) box.Bottom(PlanBottom, true);
            box.ApplyTo(mesh);
        }

        /// <summary>Public for the tests: the part built so far, from eight 64ths up to a height in 64ths.</summary>
        public static void BuildBuilt(Mesh mesh, int height)
        {
            // Starts at 8, the same eighth inset as the plan.
            var box = new Box(8, height);
            // At 8 or below the box has no height, so the mesh is cleared to empty.
            if (height > 8)
            {
                // At height 32 the sides show v 0 to 0.5, the part of the tile the plan leaves
                // out. These faces are one-sided because the built part is solid.
                box.Sides(BuiltSide, 0f, (height - 8) / 48f, false);
                box.Top(CourseTop, false);
                box.Bottom(BuiltBottom, false);
            }
            box.ApplyTo(mesh);
        }

        Sheet SheetOf(BlockId block)
        {
            // Cached per block so every site of that block reuses one texture and two materials.
            if (_sheets.TryGetValue(block, out Sheet sheet)) return sheet;
            // The sheet is painted from the block's own look, once per block.
            var texture = new Texture2D(Tile * Tiles, Tile, TextureFormat.RGBA32, false)
            {
                name = $"Site Sheet {block}",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            // A 640 × 64 strip, one 64-pixel tile per index. A block without a visual keeps the
            // default, fully transparent pixels.
            var pixels = new Color32[Tile * Tiles * Tile];
            if (_world.Appearance != null && _world.Appearance.TryGetVisual(block, out BlockVisual visual))
            {
                for (int v = 0; v < Tile; v++)
                    for (int u = 0; u < Tile; u++)
                    {
                        // The distance to the nearest edge of the tile.
                        float depth = Mathf.Min(Mathf.Min(u, Tile - 1 - u), Mathf.Min(v, Tile - 1 - v));
                        Color32 side = BlockTexturePainter.Pixel(visual, BlockTile.Side, u, v, 0);
                        Color32 top = BlockTexturePainter.Pixel(visual, BlockTile.Top, u, v, 0);
                        Color32 bottom = BlockTexturePainter.Pixel(visual, BlockTile.Bottom, u, v, 0);
                        // Start of pixel row v, with the ten tiles side by side; `Tile` is 64, so
                        // tile i starts i × 64 pixels in.
                        int row = v * Tile * Tiles;
                        pixels[row + u] = ScaffoldLooks.Plan(side, depth);
                        pixels[row + Tile + u] = ScaffoldLooks.Plan(top, depth);
                        // Tiles 0 to 2 are the plan's side, top and bottom, each shaded by its
                        // distance to the tile edge.
                        pixels[row + 128 + u] = ScaffoldLooks.Plan(bottom, depth);
                        // Tiles 3 to 5 are the built side, course top and bottom, forced fully
                        // opaque.
                        pixels[row + 192 + u] = Opaque(side);
                        pixels[row + 256 + u] = ScaffoldLooks.Course(Opaque(top), depth);
                        pixels[row + 320 + u] = Opaque(bottom);
                        // Tiles 6 to 9 overlay the port marks on the side picture, each drawn as
                        // plan.
                        pixels[row + 384 + u] = ScaffoldLooks.Plan(BuildModel.PortMark(side, u, v, Tile, false), depth);
                        pixels[row + 448 + u] = ScaffoldLooks.Plan(BuildModel.PortMark(side, u, v, Tile, true), depth);
                        pixels[row + 512 + u] = ScaffoldLooks.Plan(BuildModel.PortMark(side, u, v, Tile, false, BuildModel.PortCyan), depth);
                        pixels[row + 576 + u] = ScaffoldLooks.Plan(BuildModel.PortMark(side, u, v, Tile, false, BuildModel.PortBlue), depth);
                    }
            }
            // No mipmaps are built, and the CPU copy is released once uploaded.
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            // The built part is drawn solid, the plan seen through.
            Material source = _world.Looks.ModelMaterial;
            // The built material copies the world's model material and swaps in this sheet.
            var built = new Material(source) { name = $"Site Built {block}", mainTexture = texture };
            var plan = BlockLooks.CreateSeeThrough(source, $"Site Plan {block}");
            plan.mainTexture = texture;
            sheet = new Sheet { Texture = texture, Plan = plan, Built = built };
            _sheets.Add(block, sheet);
            return sheet;
        }

        /// <summary>
        /// Keeps the colour and forces full alpha, so the built part never shows through.
        /// </summary>
        static Color32 Opaque(Color32 pixel)
        {
            return new Color32(pixel.r, pixel.g, pixel.b, 255);
        }

        static void Remove(Site site)
        {
            // Only the three owned meshes are destroyed; the seen-through copy shares the marking
            // mesh, and all materials are shared and left alone.
            Object.Destroy(site.Plan.sharedMesh);
            Object.Destroy(site.Built.sharedMesh);
            Object.Destroy(site.InTheWayMesh.sharedMesh);
            Object.Destroy(site.Root);
        }

        protected override void OnDestroy()
        {
            // Every remaining site's meshes and objects are freed first, then the cached per-block
            // sheets.
            foreach (Site site in _sites.Values) Remove(site);
            _sites.Clear();
            foreach (Sheet sheet in _sheets.Values)
            {
                Object.Destroy(sheet.Texture);
                Object.Destroy(sheet.Plan);
                Object.Destroy(sheet.Built);
            }
            _sheets.Clear();
            // The marking materials and textures may never have been created, so each is checked
            // for null.
            foreach (Object owned in new Object[] { _inTheWayMaterial, _inTheWayTexture, _seenThroughMaterial, _seenThroughTexture })
                if (owned != null) Object.Destroy(owned);
            base.OnDestroy();
        }

        /// <summary>
        /// Lets code in the same assembly reach both marking renderers of a site; false and nulls
        /// when there is no site there.
        /// </summary>
        internal bool TryGetMarkRenderers(BlockPos position, out MeshRenderer mark, out MeshRenderer seenThrough)
        {
            bool shown = _sites.TryGetValue(position, out Site site);
            mark = shown ? site.InTheWayRenderer : null;
            seenThrough = shown ? site.SeenThroughRenderer : null;
            return shown;
        }

        /// <summary>
        /// Per-site scene objects and the values last drawn, which `OnGameEvent` and `Update`
        /// compare against to skip work.
        /// </summary>
        sealed class Site
        {
            public GameObject Root;
            public BlockPos Position;
            public MeshFilter Plan;
            public MeshFilter Built;
            public MeshFilter InTheWayMesh;
            public MeshRenderer PlanRenderer;
            public MeshRenderer BuiltRenderer;
            public MeshRenderer InTheWayRenderer;
            public MeshRenderer SeenThroughRenderer;
            public BlockId Block;
            /// <summary>
            /// -1 until a light level has been pushed, and again after each `Draw`.
            /// </summary>
            public int Light;
            /// <summary>
            /// The last computed cells in the way, in query order.
            /// </summary>
            public readonly List<BlockPos> InTheWay = new List<BlockPos>();
            /// <summary>
            /// -1 so the first event always counts as a change and draws the site.
            /// </summary>
            public int Eighths = -1;
        }

        /// <summary>
        /// Per-block texture and its see-through plan and solid built materials.
        /// </summary>
        sealed class Sheet
        {
            public Texture2D Texture;
            public Material Plan;
            public Material Built;
        }

        /// <summary>The quads of a box inset an eighth from the cell's sides, between two heights in 64ths of a block.</summary>
        sealed class Box
        {
            /// <summary>
            /// `_low` and `_high` are the 1/8 and 7/8 insets on x and z; `_bottom` and `_top` are
            /// heights in block units.
            /// </summary>
            readonly float _low, _high, _bottom, _top;
            readonly List<Vector3> _vertices = new List<Vector3>();
            readonly List<Vector3> _normals = new List<Vector3>();
            readonly List<Vector2> _uvs = new List<Vector2>();
            readonly List<Color32> _colors = new List<Color32>();
            readonly List<int> _triangles = new List<int>();

            /// <summary>
            /// Box(8, 56) gives a cube from 0.125 to 0.875 on every axis.
            /// </summary>
            public Box(int bottom, int top)
            {
                _low = 0.125f;
                _high = 1f - _low;
                _bottom = bottom / 64f;
                _top = top / 64f;
            }

            /// <summary>The four outer sides, their texture running from vFrom to vTo; none when the box has no height.</summary>
            public void Sides(int tile, float vFrom, float vTo, bool twoSided)
            {
                // A box with no height or a negative one adds no sides.
                if (_top <= _bottom) return;
                // The four sides run round the box: at z low facing back, x high facing right, z
                // high facing forward, and x low facing left.
                Face(tile, new Vector3(_low, _bottom, _low), Vector3.right * (_high - _low), Vector3.up * (_top - _bottom), Vector3.back, vFrom, vTo, twoSided);
                Face(tile, new Vector3(_high, _bottom, _low), Vector3.forward * (_high - _low), Vector3.up * (_top - _bottom), Vector3.right, vFrom, vTo, twoSided);
                Face(tile, new Vector3(_high, _bottom, _high), Vector3.left * (_high - _low), Vector3.up * (_top - _bottom), Vector3.forward, vFrom, vTo, twoSided);
                Face(tile, new Vector3(_low, _bottom, _high), Vector3.back * (_high - _low), Vector3.up * (_top - _bottom), Vector3.left, vFrom, vTo, twoSided);
            }

            public void Top(int tile, bool twoSided)
            {
                // The top is always added, even when the box has no height.
                Face(tile, new Vector3(_low, _top, _low), Vector3.right * (_high - _low), Vector3.forward * (_high - _low), Vector3.up, 0f, 1f, twoSided);
            }

            public void Bottom(int tile, bool twoSided)
            {
                // The two spanning vectors are swapped relative to `Top`, reversing the winding so
                // the face points down.
                Face(tile, new Vector3(_low, _bottom, _low), Vector3.forward * (_high - _low), Vector3.right * (_high - _low), Vector3.down, 0f, 1f, twoSided);
            }

            void Face(int tile, Vector3 origin, Vector3 across, Vector3 up, Vector3 normal, float vFrom, float vTo, bool twoSided)
            {
                // The tile picks the u range; v comes from the caller so sides can show only part
                // of the tile.
                float uFrom = tile / (float)Tiles, uTo = (tile + 1) / (float)Tiles;
                AddQuad(origin, across, up, normal, new Vector2(uFrom, vFrom), new Vector2(uTo, vTo), false);
                // A two-sided face adds a back copy with flipped normal and winding, so the plan
                // can be seen from inside.
                if (twoSided) AddQuad(origin, across, up, -normal, new Vector2(uFrom, vFrom), new Vector2(uTo, vTo), true);
            }

            /// <summary>One face; flip reverses the winding for a back face.</summary>
            void AddQuad(Vector3 origin, Vector3 across, Vector3 up, Vector3 normal, Vector2 uvFrom, Vector2 uvTo, bool flip)
            {
                // Corners go origin, up, up plus across, across, with UVs matching from the low to
                // the high corner.
                int first = _vertices.Count;
                _vertices.Add(origin);
                _vertices.Add(origin + up);
                _vertices.Add(origin + up + across);
                _vertices.Add(origin + across);
                _uvs.Add(new Vector2(uvFrom.x, uvFrom.y));
                _uvs.Add(new Vector2(uvFrom.x, uvTo.y));
                _uvs.Add(new Vector2(uvTo.x, uvTo.y));
                _uvs.Add(new Vector2(uvTo.x, uvFrom.y));
                for (int i = 0; i < 4; i++)
                {
                    _normals.Add(normal);
                    // Every vertex gets the same constant colour.
                    _colors.Add(new Color32(255, 0, 255, 255));
                }
                // `flip` swaps the winding for the back copy.
                if (flip) { _triangles.Add(first); _triangles.Add(first + 2); _triangles.Add(first + 1); _triangles.Add(first); _triangles.Add(first + 3); _triangles.Add(first + 2); }
                else { _triangles.Add(first); _triangles.Add(first + 1); _triangles.Add(first + 2); _triangles.Add(first); _triangles.Add(first + 2); _triangles.Add(first + 3); }
            }

            /// <summary>
            /// Writes everything gathered so far. A `Box` that received no faces leaves the mesh
            /// empty.
            /// </summary>
            public void ApplyTo(Mesh mesh)
            {
                mesh.Clear();
                mesh.SetVertices(_vertices);
                mesh.SetNormals(_normals);
                mesh.SetUVs(0, _uvs);
                mesh.SetColors(_colors);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
            }
        }
    }
}
