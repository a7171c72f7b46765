/*
 * Checks the block and item looks with real Unity objects: an atlas built from a fresh
 * `BlockAppearance` must paint opaque tiles, every catalog block must have a visual keyed by its
 * own id, and an item look must build into a non-empty mesh.
 */
using UnityEngine;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using Xunit;

namespace VoxelGame.Tests.Looks;

/// <summary>Draws through 005 the way the client's BlockLooks does.</summary>
public class LooksDrawingTests
{
    [Fact]
    public void AtlasPaintsTheTilesOfABlockFromItsAppearance()
    {
        var appearance = ScriptableObject.CreateInstance<BlockAppearance>();
        var atlas = new BlockTextureAtlas(appearance);

        Rect rect = atlas.GetUvRect(BlockId.Chest, BlockFace.North, false, 0, new BlockPos(0, 0, 0));

        Assert.True(rect.width > 0 && rect.height > 0);
        Color32[] pixels = atlas.Texture.GetPixels32();
        int width = atlas.Texture.width;
        // Samples the middle pixel of the tile by scaling its 0..1 UV rect to texture pixels: with
        // rect.x 0.25, width 0.125 and a 256 px texture, x = floor((0.25 + 0.0625) * 256) = 80.
        int x = Mathf.FloorToInt((rect.x + rect.width / 2) * width);
        int y = Mathf.FloorToInt((rect.y + rect.height / 2) * atlas.Texture.height);
        // Pixels are stored row by row from the bottom, so the index is y * width + x; an alpha of
        // 255 shows the tile was painted opaque rather than left clear.
        Assert.Equal(255, pixels[y * width + x].a);
    }

    [Fact]
    public void EveryBlockOfTheCatalogHasItsOwnLook()
    {
        var appearance = ScriptableObject.CreateInstance<BlockAppearance>();

        // Walks every type in the default catalog, so a block added there without a matching
        // visual fails here and names its id.
        foreach (BlockType type in BlockCatalog.Default.Types)
        {
            Assert.True(appearance.TryGetVisual(type.Id, out BlockVisual visual), $"{type.Id} has no look");
            Assert.Equal(type.Id, visual.Id);
        }
    }

    [Fact]
    public void ItemModelBuilderMakesTheMeshOfAnItemWithALook()
    {
        Assert.True(ItemLooks.TryGet(ItemId.CopperPickaxe, out ItemLook look));

        Mesh mesh = ItemModelBuilder.Build(look);

        Assert.True(mesh.vertexCount > 0);
    }
}
