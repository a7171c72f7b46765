using System;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks {
    /// <summary>
    /// A part model made ready to draw: its sheet, the built and the plan material painted from it, and the mesh it is held as an item.
    /// </summary>
    public sealed class PartModelLook {
        public PartModelLook(PartModel model, BuildShape shape, Material baseMaterial) {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            if (baseMaterial == null) throw new ArgumentNullException(nameof(baseMaterial));
            Model = model;
            Sheet = PartModelSheet.Of(model);
            Material = MaterialOf(baseMaterial, false, shape);
            PlanMaterial = MaterialOf(baseMaterial, true, shape);
            ItemMesh = new Mesh { name = $"{model.Name} Item" };
            PartModelBuilder.FillItem(ItemMesh, Sheet);
        }

        public PartModel Model { get; }
        public PartModelSheet Sheet { get; }
        /// <summary>The built machine, drawn from the sheet's own pixels.</summary>
        public Material Material { get; private set; }
        /// <summary>The part still to be built, drawn from the sheet's dimmed pixels.</summary>
        public Material PlanMaterial { get; private set; }
        /// <summary>The whole model in a unit box, for a held or dropped item.</summary>
        public Mesh ItemMesh { get; private set; }

        /// <summary>Destroys the textures, materials and mesh made here.</summary>
        public void Destroy() {
            if (Material != null) { DestroyObject(Material.mainTexture); DestroyObject(Material); }
            if (PlanMaterial != null) { DestroyObject(PlanMaterial.mainTexture); DestroyObject(PlanMaterial); }
            DestroyObject(ItemMesh);
            Material = null;
            PlanMaterial = null;
            ItemMesh = null;
        }

        private Material MaterialOf(Material baseMaterial, bool plan, BuildShape shape) {
            var texture = new Texture2D(Sheet.Width, Sheet.Height, TextureFormat.RGBA32, false) {
                name = $"{Model.Name} {(plan ? "Plan" : "Sheet")}",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            texture.SetPixels32(Sheet.Paint(plan, shape));
            texture.Apply();
            return new Material(baseMaterial) {
                name = $"{baseMaterial.name} ({Model.Name}{(plan ? " Plan" : "")})",
                mainTexture = texture,
            };
        }

        private static void DestroyObject(UnityEngine.Object target) {
            if (target == null) return;
            // Outside play mode an object has to go at once.
            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }
    }
}
