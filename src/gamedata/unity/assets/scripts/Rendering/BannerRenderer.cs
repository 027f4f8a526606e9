/*
 * Keeps the banner positions sent by the server. While the player holds a banner or the banner
 * tool, it draws a shader pass that highlights up to 16 banners in the camera frustum. SetBanners
 * replaces the list, and RenderPass culls the positions and packs them into a property block.
 * Reset clears the list and caches the shader property ids that RenderPass relies on.
 */
using System.Collections.Generic;
using static ModLoader;
using Shared;
using UnityEngine;
using UnityEngine.Rendering;
using Welremex;
using BlockTypes.Builtin;

namespace Client.Rendering
{
    [ModLoader.ModManager]
    public static class BannerRenderer
    {
        const int CLOSEPASS_MAX = 16;

        static MaterialPropertyBlock propertyBlock;
        static int prop_BannerPassRange, prop_BannerPassCount, prop_BannerPassPositions;
        static int bannerRadius;

        /// <summary>
        /// Reused every frame. Only the first closeCount slots are current, later slots keep older
        /// positions, and the shader is told the count.
        /// </summary>
        static Vector4[] bannerPassPositions = new Vector4[CLOSEPASS_MAX];
        public static List<Welremex.Vector3Int> BannerPositions = new List<Welremex.Vector3Int>();

        public static bool HasBanner
        {
            get
            {
                return BannerPositions.Count > 0;
            }
        }

        public static void SetBanners(ByteReader reader)
        {
            BannerPositions.Clear();
            bannerRadius = reader.ReadS32();
            int count = reader.ReadS32();
            BannerPositions.Capacity = count;
            for (int i = 0; i < count; i++)
            {
                BannerPositions.Add(reader.ReadVector3Int());
            }
        }

        /// <summary>
        /// A banner counts as visible when a cube with sides twice the radius touches the frustum;
        /// a radius of 5 gives a 10-unit cube and a shader range of 5.4. Positions pass through
        /// FloatingOrigin to match render space, and the pass draws a cube scaled by 10 centred on
        /// the player.
        /// </summary>
        public static void RenderPass(Plane[] frustrum, CommandBuffer buffer, Vector3 playerPos)
        {
            if (Inventory.GetSelectedType() != BuiltinBlocks.BannerTool && Inventory.GetSelectedType() != BuiltinBlocks.Banner)
                return;

            if (propertyBlock == null)
                propertyBlock = new MaterialPropertyBlock();
            else
                propertyBlock.Clear();

            int closeCount = 0;
            for (int i = 0; i < BannerPositions.Count; i++)
            {
                Vector3 pos = FloatingOrigin.RealToFake(BannerPositions[i]).Vector;
                if (GeometryUtility.TestPlanesAABB(frustrum, new Bounds(pos, (float)(bannerRadius * 2) * Vector3.one)))
                {
                    bannerPassPositions[closeCount++] = pos;

                    if (closeCount == CLOSEPASS_MAX)
                        break; // Got them all
                }
            }

            propertyBlock.SetFloat(prop_BannerPassCount, closeCount);
            propertyBlock.SetFloat(prop_BannerPassRange, bannerRadius + 0.4f);
            propertyBlock.SetVectorArray(prop_BannerPassPositions, bannerPassPositions);

            buffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(playerPos, Quaternion.identity, 10f * Vector3.one),
            GameManager.Instance.BannerRenderingMaterial, 0, 0, propertyBlock);
        }

        /// <summary>
        /// Property ids are looked up only here, so RenderPass depends on the main menu having
        /// loaded at least once.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.resetbanners")]
        static void Reset()
        {
            BannerPositions.Clear();
            prop_BannerPassCount = Shader.PropertyToID("_BannerPassCount");
            prop_BannerPassRange = Shader.PropertyToID("_BannerPassRange");
            prop_BannerPassPositions = Shader.PropertyToID("_BannerPassPositions");
        }
    }
}
