using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// One texture holding every block face. Ordinary blocks get a top, a side
    /// and a third tile, plus 46 joined slope tiles where they join their
    /// neighbours (see <see cref="FaceJoins"/>). Natural materials get larger
    /// pictures below the tiles, sampled per voxel through
    /// <see cref="NaturalTextures.Window"/>. Painted pixels are kept and reused
    /// by a later atlas built from the same content.
    /// </summary>
    public sealed class BlockTextureAtlas : IBlockUvProvider, IDisposable
    {
        /// <summary>
        /// Edge length of one block tile, in texels.
        /// </summary>
        public const int TileSize = 64;

        /// <summary>
        /// Edge length of one natural material picture, in texels.
        /// </summary>
        public const int PictureSize = 256;

        /// <summary>
        /// Gutter around every tile and picture, in texels.
        /// </summary>
        public const int Padding = 8;

        /// <summary>
        /// Mip levels the atlas keeps.
        /// </summary>
        public const int MipLevels = 4;

        /// <summary>
        /// Anisotropic filtering level of the atlas.
        /// </summary>
        public const int AnisotropicLevel = 8;

        private const int CellSize = 80; // TileSize + Padding*2 gutters

        private const int PictureCellSize = 272; // PictureSize + Padding*2 gutters

        /// <summary>
        /// Tiles every ordinary block occupies before its joined tiles.
        /// </summary>
        private const int TilesPerBlock = 3;

        private readonly int _tilesPerRow;
        private readonly int _tileRows;
        private readonly int _picturesPerRow;
        private readonly int _width;
        private readonly int _height;

        private static string s_paintedKey;
        private static Color32[] s_painted;

        /// <summary>
        /// The first of the tiles of every block that is not a natural material.
        /// </summary>
        private readonly Dictionary<BlockId, int> _firstTileIndex = new Dictionary<BlockId, int>();

        /// <summary>
        /// The first of the 46 joined tiles, for every block that has them
        /// (<see cref="JoinedTilesOf"/>).
        /// </summary>
        private readonly Dictionary<BlockId, int> _joinedTileIndex = new Dictionary<BlockId, int>();

        /// <summary>
        /// Picture a natural material block uses for each of its tiles; equal
        /// pictures are shared between blocks.
        /// </summary>
        private readonly Dictionary<(BlockId, BlockTile), int> _pictureIndex = new Dictionary<(BlockId, BlockTile), int>();

        /// <summary>
        /// Natural material blocks that have surface pictures
        /// (<see cref="BlockVisual.HasSurface"/>).
        /// </summary>
        private readonly HashSet<BlockId> _surfaces = new HashSet<BlockId>();

        /// <param name="appearance">Which blocks to draw, and how
        /// (<see cref="BlockVisual"/>).</param>
        public BlockTextureAtlas(BlockAppearance appearance)
        {
            if (appearance == null)
            {
                throw new ArgumentNullException(nameof(appearance));
            }

            var definitions = appearance.Definitions;
            var pictures = new List<(BlockVisual, BlockTile)>();
            var samePicture = new Dictionary<(BlockPattern, Color32, Color32, Color32, BlockTile), int>();
            int tileCount = 0;
            foreach(var definition in definitions)
            {
                if(BlockTexturePainter.IsNatural(definition))
                {
                    AddPictures(definition, pictures, samePicture);
                }
                else
                {
                    tileCount += TilesPerBlock + JoinedTilesOf(definition);
                }
            }

            // Counting at least one tile keeps the sheet from having zero width when every block
            // is natural or there are none. For example, 147 tiles give 13 tiles per row and 12
            // rows.
            tileCount = Mathf.Max(1, tileCount);
            _tilesPerRow = Mathf.CeilToInt(Mathf.Sqrt(tileCount));
            _tileRows = Mathf.CeilToInt(tileCount / (float)_tilesPerRow);
            // Integer division keeps picture rows no wider than tile rows, except that at least
            // one picture fits per row. For example, 13 tiles per row span 1040 texels and hold 3
            // pictures, while a single tile per row still gets one picture and a 272-texel-wide
            // sheet.
            _picturesPerRow = Mathf.Max(1, _tilesPerRow * CellSize / PictureCellSize);
            int pictureRows = Mathf.CeilToInt(pictures.Count / (float)_picturesPerRow);
            _width = Mathf.Max(_tilesPerRow * CellSize, _picturesPerRow * PictureCellSize);
            // With no pictures, no picture rows are added.
            _height = _tileRows * CellSize + pictureRows * PictureCellSize;

            // With linear set to false the texture is sRGB, so painted colours are read as
            // gamma-encoded.
            var texture = new Texture2D(_width, _height, TextureFormat.RGBA32, mipCount: MipLevels, linear: false)
            {
                name = "Generated Block Atlas",
            };
            // At the smallest of the 4 mip levels each texel covers 8 of level 0. The 8-texel
            // gutter then shrinks to one texel and an 80-texel cell to 10, so tiles still stay one
            // texel apart.
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = AnisotropicLevel;
            texture.wrapMode = TextureWrapMode.Clamp;
            Texture = texture;

            string key = ContentKey(definitions);
            // Only one painted result is kept, in static fields shared by every atlas, and a build
            // with other content replaces it. The key covers everything painting reads, and the
            // layout follows from the same definitions, so equal keys give an array of the same
            // size and content.
            PaintedFromCache = key == s_paintedKey;
            // the same content lays out and paints the same pixels, so reuse them
            var pixels = PaintedFromCache ? s_painted : new Color32[_width * _height];

            int tile = 0;
            foreach(var definition in definitions)
            {
                if(BlockTexturePainter.IsNatural(definition))
                {
                    continue;
                }

                _firstTileIndex[definition.Id] = tile;
                for(int kind = 0; kind < TilesPerBlock; kind++)
                {
                    // Tile indices are assigned even when the pixels are reused. Only the painting
                    // is skipped, so GetUvRect answers the same either way.
                    if(!PaintedFromCache)
                    {
                        Place(
                            pixels,
                            tile,
                            definition,
                            kind == 0
                                ? BlockTile.Top
                                : kind == 1 ? BlockTile.Side : BlockTile.Bottom);
                    }

                    tile++;
                }

                int joins = JoinedTilesOf(definition);
                if(joins > 0)
                {
                    // the 46 joined shapes; the unjoined one is the side tile above
                    _joinedTileIndex[definition.Id] = tile;
                    // Index 0 of FaceJoins is the unjoined shape and gets no tile here. GetUvRect
                    // subtracts 1 to match.
                    for(int index = 1; index < FaceJoins.DistinctCount ; index++)
                    {
                        if(!PaintedFromCache)
                        {
                            Place(pixels, tile, definition, BlockTile.Side, FaceJoins.MaskAt(index));
                        }

                        tile++;
                    }
                }
            }

            if(!PaintedFromCache)
            {
                PaintPictures(pixels, pictures, NaturalTextures.DefaultRock);
                s_paintedKey = key;
                s_painted = pixels;
            }

            // SetPixels32 copies the array into the texture, so the cached array stays usable
            // after Dispose.
            Texture.SetPixels32(pixels);

            // This builds the mip levels from the new pixels and then drops the CPU-side copy, so
            // the texture can no longer be read or repainted.
            Texture.Apply(true, true);
        }

        /// <summary>True when these pixels came from an earlier atlas built
        /// this session, with the same <c>BlockAppearance</c> content (see the
        /// constructor above).
        /// </summary>
        public bool PaintedFromCache { get; }

        /// <summary>
        /// Key of everything the painted pixels depend on: each definition's
        /// id, pattern, top, side and bottom colours, surface flag and
        /// surface colour.
        /// </summary>
        private static string ContentKey(IReadOnlyList<BlockVisual> definitions)
        {
            var builder = new StringBuilder(definitions.Count * 48);
            // Definitions are appended in list order, so the same blocks in another order give
            // another key. Tile and picture indices follow that order too.
            foreach(var definition in definitions)
            {
                var top = definition.GetColor(BlockFace.Top);
                var side = definition.GetColor(BlockFace.North);
                var bottom = definition.GetColor(BlockFace.Bottom);
                var surface = definition.SurfaceColor;
                // The separators keep neighbouring numbers apart, so 1,23 and 12,3 give different
                // keys.
                builder
                    .Append((int)definition.Id)
                    .Append(':')
                    .Append((int)definition.Pattern)
                    .Append(':')
                    .Append(top.r)
                    .Append(',')
                    .Append(top.g)
                    .Append(',')
                    .Append(top.b)
                    .Append(',')
                    .Append(top.a)
                    .Append(':')
                    .Append(side.r)
                    .Append(',')
                    .Append(side.g)
                    .Append(',')
                    .Append(side.b)
                    .Append(',')
                    .Append(side.a)
                    .Append(':')
                    .Append(bottom.r)
                    .Append(',')
                    .Append(bottom.g)
                    .Append(',')
                    .Append(bottom.b)
                    .Append(',')
                    .Append(bottom.a)
                    .Append(':')
                    .Append(definition.HasSurface ? 1 : 0)
                    .Append(':')
                    .Append(surface.r)
                    .Append(',')
                    .Append(surface.g)
                    .Append(',')
                    .Append(surface.b)
                    .Append(',')
                    .Append(surface.a)
                    .Append(';');
            }

            return builder.ToString();
        }

        /// <summary>The generated atlas texture, released by
        /// <see cref="Dispose"/>. The cached pixels outlive it for the next
        /// atlas.
        /// </summary>
        public Texture2D Texture { get; private set; }

        /// <summary>Returns true for a natural material block that has
        /// surface pictures.
        /// </summary>
        public bool HasSurface(BlockId block)
        {
            return _surfaces.Contains(block);
        }

        /// <summary>Returns true for a block drawn with natural material
        /// pictures (see <see cref="GetUvRect"/>).
        /// </summary>
        public bool IsNatural(BlockId block)
        {
            return _pictureIndex.ContainsKey((block, BlockTile.Top))
                || _pictureIndex.ContainsKey((block, BlockTile.Side));
        }

        /// <param name="block">Block type.</param>
        /// <param name="face">Face type (<see cref="BlockFace"/>).</param>
        /// <param name="openTop">Whether it's not covered from above; natural
        /// materials with a surface then use their surface pictures.</param>
        /// <param name="joins">Which neighbours the face joins, see
        /// <see cref="FaceJoins"/>.</param>
        /// <param name="position">Position of the voxel this face belongs to
        /// (<see cref="BlockPos"/>, for <see cref="NaturalTextures.Window"/>).</param>
        /// <returns>UV rectangle of the face's tile in the atlas, inside its
        /// gutter. A natural material gets the tile-sized window of its picture
        /// that belongs to <paramref name="position"/>. An unknown block gets
        /// an empty rectangle.
        /// </returns>
        public Rect GetUvRect(BlockId block, BlockFace face, bool openTop, int joins, BlockPos position)
        {
            if(TryGetPicture(block, face, openTop, out int picture))
            {
                var window = NaturalTextures.Window(face, position);
                // Window gives tile units within the picture. A 256-texel picture holds 4 by 4
                // windows of 64 texels, so each coordinate must stay from 0 to 3 to remain inside
                // its picture.
                float x = ((picture % _picturesPerRow) * PictureCellSize)
                    + Padding
                    + (window.x * TileSize);
                float y = (_tileRows * CellSize)
                    + ((picture / _picturesPerRow) * PictureCellSize)
                    + Padding
                    + (window.y * TileSize);
                return new Rect(
                    x / _width,
                    y / _height,
                    TileSize / (float)_width,
                    TileSize / (float)_height);
            }

            if(!_firstTileIndex.TryGetValue(block, out int first))
            {
                // A block in neither dictionary gets a zero-size rectangle.
                return Rect.zero;
            }

            int tile = first + GetTileOffset(face);

            // A face joined to its neighbours uses one of the block's 46
            // joined tiles; index 0 keeps the face's own tile
            int is_ = FaceJoins.IndexOf(FaceJoins.Normalize(joins));
            if(is_ > 0 && _joinedTileIndex.TryGetValue(block, out int joinedFirst))
            {
                // Joined tile i (1 to 46) was placed at joinedFirst + i - 1 by the constructor.
                // This holds only while FaceJoins.IndexOf and FaceJoins.MaskAt use the same
                // numbering.
                tile = joinedFirst + is_ - 1;
            }

            float left = ((tile % _tilesPerRow) * CellSize) + Padding;
            float bottom = ((tile / _tilesPerRow) * CellSize) + Padding;
            return new Rect(
                left / _width,
                bottom / _height,
                TileSize / (float)_width,
                TileSize / (float)_height);
        }

        public void Dispose()
        {
            if(Texture == null)
            {
                return;
            }

            // Object.Destroy is meant for play mode. Outside it, as in the editor, the texture
            // goes through DestroyImmediate.
            if(Application.isPlaying)
            {
                UnityEngine.Object.Destroy(Texture);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(Texture);
            }

            // A second Dispose returns early. The static cached pixels are not released.
            Texture = null;
        }

        private bool TryGetPicture(
            BlockId block,
            BlockFace face,
            bool openTop,
            out int picture
        )
        {
            // Surface pictures come first, for open faces other than the bottom. A material with
            // one picture has no Side entry, so its side faces fall through to the Top picture, as
            // all bottom faces do.
            if(openTop && face != BlockFace.Bottom && _surfaces.Contains(block))
            {
                return _pictureIndex.TryGetValue(
                    (block, face == BlockFace.Top ? BlockTile.SurfaceTop : BlockTile.SurfaceSide),
                    out picture);
            }

            if(face != BlockFace.Top && face != BlockFace.Bottom
                && _pictureIndex.TryGetValue((block, BlockTile.Side), out picture))
            {
                return true;
            }

            return _pictureIndex.TryGetValue((block, BlockTile.Top), out picture);
        }

        private void AddPictures(
            BlockVisual visual,
            List<(BlockVisual Visual, BlockTile Tile)> pictures,
            Dictionary<(BlockPattern, Color32, Color32, Color32, BlockTile), int> samePicture
        )
        {
            // A material with a single picture gets no side picture: every
            // face uses its top one
            bool remapped = NaturalTextures.TryGetMaterial(visual.Pattern, out var material)
                && NaturalTextures.HasOnePicture(material);

            AddPicture(visual, BlockTile.Top, pictures, samePicture);
            if(!remapped)
            {
                AddPicture(visual, BlockTile.Side, pictures, samePicture);
            }

            if(visual.HasSurface)
            {
                AddPicture(visual, BlockTile.SurfaceTop, pictures, samePicture);
                AddPicture(visual, BlockTile.SurfaceSide, pictures, samePicture);
                _surfaces.Add(visual.Id);
            }
        }

        private void AddPicture(
            BlockVisual visual,
            BlockTile tile,
            List<(BlockVisual, BlockTile)> pictures,
            Dictionary<(BlockPattern, Color32, Color32, Color32, BlockTile), int> samePicture
        )
        {
            // A Top tile is keyed by the top colour and every other tile by the north colour. The
            // north and surface colours are in every key, so blocks share a picture only when
            // these, the pattern and the tile all match. The first block with a key is the one
            // painted.
            var face = tile == BlockTile.Top ? BlockFace.Top : BlockFace.North;
            var key = (visual.Pattern, visual.GetColor(face), visual.GetColor(BlockFace.North), visual.SurfaceColor, tile);
            if(!samePicture.TryGetValue(key, out int picture))
            {
                picture = pictures.Count;
                pictures.Add((visual, tile));
                samePicture[key] = picture;
            }

            _pictureIndex[(visual.Id, tile)] = picture;
        }

        private void PaintPictures(
            Color32[] pixels,
            List<(BlockVisual Visual, BlockTile Tile)> pictures,
            Color32 rock
        )
        {
            // Every row of every picture is independent of the others, so
            // each one is a job of its own.
            int rowsPerPicture = PictureCellSize;
            // Each job paints one 272-texel row of one picture, gutter included, into its own span
            // of the array, so no two jobs write the same element. BlockTexturePainter.Pixel is
            // called from several threads at once.
            Parallel.For(0, pictures.Count * rowsPerPicture, job =>
                    {
                        int picture = job / rowsPerPicture;
                        int scanline = job % rowsPerPicture;
                        var item = pictures[picture];
                        var visual = item.Visual;
                        var tile = item.Tile;
                        int x = (picture % _picturesPerRow) * PictureCellSize;
                        // Pictures sit above all tile rows. The array runs row by row from the
                        // bottom row up, as SetPixels32 expects and as the UV rectangles assume.
                        int left = (
                                                    ((_tileRows * CellSize) + ((picture / _picturesPerRow) * PictureCellSize) + scanline) * _width
								  ) + x;
                        for(int column = 0; column < PictureCellSize; column++)
                        {
                            // Coordinates are relative to the picture's inner square, so the
                            // gutter passes -8 to -1 and 256 to 263.
                            pixels[left + column] = BlockTexturePainter.Pixel(
								visual,
								tile,
								column - Padding,
								scanline - Padding,
								rock,
								0
								);
                        }
                    }
             );
        }

        private static int GetTileOffset(BlockFace face)
        {
            // This order must match the kind loop in the constructor. Offset 0 is the Top tile and
            // 1 the Side tile, and bottom faces read the third tile, which is painted as
            // BlockTile.Bottom.
            return face == BlockFace.Top ? 0 : face == BlockFace.Bottom ? 2 : 1;
        }

        /// <summary>
        /// A block whose edges join its neighbours gains 46 more tiles
        /// (<see cref="Place"/> with a <see cref="FaceJoins"/> mask).
        /// </summary>
        private static int JoinedTilesOf(BlockVisual visual)
        {
            return BlockTexturePainter.JoinsEdges(visual) ? 46 : 0;
        }

        private void Place(Color32[] pixels, int tile, BlockVisual visual, BlockTile kind, int joins = 0)
        {
            // The gutter around the tile repeats its edge pixels, or wraps
            // around for tiles that repeat
            var pixels32 = BlockTexturePainter.Paint(visual, kind, joins);
            BlockTexturePainter.Wraps(visual, kind, out bool wrapU, out bool wrapV);

            // a joined tile's edges are clamped, not wrapped
            if(joins != 0)
            {
                wrapU = wrapV = false;
            }

            var left = (tile % _tilesPerRow) * CellSize;
            var bottom = (tile / _tilesPerRow) * CellSize;
            for(int y = 0; y < CellSize; y++)
            {
                // Paint must return TileSize * TileSize pixels, row by row from the bottom.
                int textureRow = SourceIndex(y - Padding, wrapV) * TileSize;
                for(int x = 0; x < CellSize; x++)
                {
                    int column = SourceIndex(x - Padding, wrapU);
                    pixels[((bottom + y) * _width) + left + x] = pixels32[textureRow + column];
                }
            }
        }

        private static int SourceIndex(int index, bool wrap)
        {
            // With TileSize 64, wrapping maps -8 to 56 and 71 to 7, while clamping maps -8 to 0
            // and 71 to 63. The second modulo brings negative remainders back into range.
            return wrap
                ? ((index % TileSize) + TileSize) % TileSize
                : Mathf.Clamp(index, 0, TileSize - 1);
        }
    }
}
