/*
 * Self-tests for the generated skin textures and how they reach character bodies. Two tests sample
 * the albedo, normal and roughness images from SkinTextures.Get on a 4-pixel grid to check size,
 * mipmaps, variation and mean colour. The body tests instantiate a model, apply either a full
 * default Appearance or only SkinTextures.Apply, and free the model in a finally block. They then
 * walk the node tree recursively, splitting surfaces by whether their mesh material's name starts
 * with Skin. The last test checks that MaterialFor returns one shared material per tint.
 */
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Debug;
using Assert = Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests
{
    public static class SkinTests
    {
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("skin textures have pores, tone variation, normal relief and roughness variation", MapsHaveRealDetail);
            suite.Test("skin textures preserve base tint without darkening", AlbedoMeanPreservesSkinTone);
            suite.Test("male and female bodies receive textured skin via Appearance.ApplyTo", BothBodiesReceiveSkinTexture);
            suite.Test("non-skin surfaces (underwear and eyes) are not overwritten", NonSkinSurfacesUntouched);
            suite.Test("skin materials are cached by base colour", MaterialsAreCached);
        }

        private static void MapsHaveRealDetail()
        {
            var set = SkinTextures.Get();
            Assert.True(set.Albedo != null && set.Normal != null && set.Roughness != null,
                "SkinTextures.Get must return albedo, normal and roughness textures");

            var albedo = set.Albedo.GetImage();
            var normal = set.Normal.GetImage();
            var roughness = set.Roughness.GetImage();
            Assert.True(albedo != null && !albedo.IsEmpty(), "albedo image missing");
            Assert.True(normal != null && !normal.IsEmpty(), "normal image missing");
            Assert.True(roughness != null && !roughness.IsEmpty(), "roughness image missing");
            // Only the albedo size is asserted, but the loops below read all three maps on the
            // same 256 by 256 grid.
            Assert.Equal(256, albedo.GetWidth(), "albedo width");
            Assert.Equal(256, albedo.GetHeight(), "albedo height");

            Assert.True(albedo.HasMipmaps(), "albedo should have mipmaps");
            Assert.True(normal.HasMipmaps(), "normal should have mipmaps");
            Assert.True(roughness.HasMipmaps(), "roughness should have mipmaps");

            // Each minimum starts at 1 and each maximum at 0, the ends of the 0 to 1 channel
            // range, so the first sample sets both.
            float minL = 1f, maxL = 0f, minR = 1f, maxR = 0f;
            float maxNormalTilt = 0f;
            float maxWarmCoolShift = 0f;

            // Stepping by 4 in each direction reads 64 by 64 = 4096 of the 65 536 pixels.
            for (int y = 0; y < 256; y += 4)
            {
                for (int x = 0; x < 256; x += 4)
                {
                    var p = albedo.GetPixel(x, y);
                    // The red channel serves as the albedo's brightness measure.
                    if (p.R < minL) minL = p.R;
                    if (p.R > maxL) maxL = p.R;
                    // |R - B| measures how far a pixel leans warm or cool; the largest value found
                    // must exceed 0.01.
                    float tone = Mathf.Abs(p.R - p.B);
                    if (tone > maxWarmCoolShift) maxWarmCoolShift = tone;

                    var n = normal.GetPixel(x, y);
                    // Normal maps store each component in 0 to 1, and times 2 minus 1 maps that
                    // back to -1 to 1. The length of the x and y parts is the tilt, which is 0 for
                    // a flat texel stored as (0.5, 0.5).
                    float nx = n.R * 2f - 1f;
                    float ny = n.G * 2f - 1f;
                    float tilt = Mathf.Sqrt(nx * nx + ny * ny);
                    if (tilt > maxNormalTilt) maxNormalTilt = tilt;

                    var r = roughness.GetPixel(x, y);
                    if (r.R < minR) minR = r.R;
                    if (r.R > maxR) maxR = r.R;
                }
            }

            // Each bound is a floor on variation, so a flat or near-flat map fails. The messages
            // print the measured value.
            Assert.True(maxL - minL > 0.03f, $"skin albedo should vary naturally in brightness (range {(maxL - minL):F4})");
            Assert.True(maxWarmCoolShift > 0.01f, $"skin albedo should have warm/cool vascular tone shift (max |R-B| {maxWarmCoolShift:F4})");
            Assert.True(maxNormalTilt > 0.08f, $"skin normal map should have pore/crease relief (max tilt {maxNormalTilt:F4})");
            Assert.True(maxR - minR > 0.05f, $"skin roughness should vary between pores and ridges (range {(maxR - minR):F4})");
        }

        private static void AlbedoMeanPreservesSkinTone()
        {
            var set = SkinTextures.Get();
            var albedo = set.Albedo.GetImage();
            double sumR = 0, sumG = 0, sumB = 0;
            int n = 0;
            for (int y = 0; y < 256; y += 4)
            {
                for (int x = 0; x < 256; x += 4)
                {
                    var p = albedo.GetPixel(x, y);
                    sumR += p.R;
                    sumG += p.G;
                    sumB += p.B;
                    n++;
                }
            }

            // n is 4096, from the same 64 by 64 grid as above.
            double meanR = sumR / n;
            double meanG = sumG / n;
            double meanB = sumB / n;

            // Each mean must lie between 0.9 (0.89 for blue) and 1.0, so the texture may shift the
            // base tint only slightly.
            Assert.True(meanR > 0.90 && meanR < 1.0, $"mean sRGB R should stay near ~0.97 to preserve base skin colour (got {meanR:F3})");
            Assert.True(meanG > 0.90 && meanG < 1.0, $"mean sRGB G should stay near ~0.96 to preserve base skin colour (got {meanG:F3})");
            Assert.True(meanB > 0.89 && meanB < 1.0, $"mean sRGB B should stay near ~0.95 to preserve base skin colour (got {meanB:F3})");
        }

        private static void BothBodiesReceiveSkinTexture()
        {
            foreach (var bodyType in new[] { BodyType.Male, BodyType.Female })
            {
                var model = CharacterModel.Instantiate(bodyType);
                Assert.True(model != null, $"{bodyType} body model failed to load");
                try
                {
                    var look = Appearance.Default(bodyType);
                    // The full default appearance goes through ApplyTo, so the checks below see
                    // what that path leaves on the surfaces.
                    look.ApplyTo(model);

                    int skinSurfaces = 0;
                    CheckBodyMeshes(model, ref skinSurfaces);
                    Assert.True(skinSurfaces > 0, $"{bodyType} body must have at least one textured Skin surface");
                }
                finally
                {
                    // The model is never added to a scene tree, so it must be freed here even when
                    // an assertion fails.
                    model.Free();
                }
            }
        }

        private static void CheckBodyMeshes(Node node, ref int skinSurfaces)
        {
            // Checks this node's surfaces, then recurses into every child, adding each Skin
            // surface to the shared count.
            if (node is MeshInstance3D mi && mi.Mesh != null)
            {
                for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
                {
                    var mat = mi.Mesh.SurfaceGetMaterial(i);
                    string matName = mat?.ResourceName ?? string.Empty;
                    // A surface counts as skin by the name of the mesh's own material, not the
                    // override. A surface with no material gets an empty name and is skipped.
                    if (matName.StartsWith("Skin", System.StringComparison.Ordinal))
                    {
                        var arrays = mi.Mesh.SurfaceGetArrays(i);
                        // The UV array must exist and be non-empty, since the tiled textures have
                        // nothing to map onto without it.
                        var uv = arrays[(int)Mesh.ArrayType.TexUV];
                        Assert.True(uv.VariantType != Variant.Type.Nil &&
                            uv.AsVector2Array().Length > 0,
                            $"Skin surface {i} on {mi.Name} must have UV coordinates");

                        var over = mi.GetSurfaceOverrideMaterial(i);
                        Assert.True(over is StandardMaterial3D, $"Skin surface {i} on {mi.Name} should have StandardMaterial3D override");
                        var sm = (StandardMaterial3D)over;
                        Assert.True(sm.AlbedoTexture != null, "Skin material must have AlbedoTexture");
                        Assert.True(sm.NormalEnabled && sm.NormalTexture != null, "Skin material must have NormalTexture");
                        Assert.True(sm.RoughnessTexture != null, "Skin material must have RoughnessTexture");
                        Assert.True(sm.SubsurfScatterEnabled && sm.SubsurfScatterSkinMode, "Skin material must enable skin subsurface scattering");
                        // A UV scale above 1 on both axes makes the 256-pixel textures repeat
                        // across the surface.
                        Assert.True(sm.Uv1Scale.X > 1.0 && sm.Uv1Scale.Y > 1.0, "Skin material should tile UVs");

                        skinSurfaces++;
                    }
                }
            }

            foreach (var child in node.GetChildren())
            {
                CheckBodyMeshes(child, ref skinSurfaces);
            }
        }

        private static void NonSkinSurfacesUntouched()
        {
            // Apply only the skin tint (no outfit) so only surfaces touched are Skin_*
            var model = CharacterModel.Instantiate(BodyType.Male);
            Assert.True(model != null, "Male body model failed to load");
            try
            {
                // Apply returns the number of surfaces it tinted.
                int tinted = SkinTextures.Apply(model);
                Assert.True(tinted > 0, "Expected at least one Skin surface applied");

                int checkedNonSkin = 0;
                VerifyNonSkinUntouched(model, ref checkedNonSkin);
                // A count of zero would mean the walk found nothing to check, so that case fails
                // too.
                Assert.True(checkedNonSkin > 0, "Expected non-skin surfaces (Underwear/Eyes) to exist on body model");
            }
            finally
            {
                model.Free();
            }
        }

        private static void VerifyNonSkinUntouched(Node node, ref int checkedNonSkin)
        {
            if (node is MeshInstance3D mi && mi.Mesh != null)
            {
                for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
                {
                    var mat = mi.Mesh.SurfaceGetMaterial(i);
                    string matName = mat?.ResourceName ?? string.Empty;
                    // Any surface whose material name does not start with Skin, including one with
                    // no material, must carry no override.
                    if (!matName.StartsWith("Skin", System.StringComparison.Ordinal))
                    {
                        Assert.True(mi.GetSurfaceOverrideMaterial(i) == null,
                            $"Non-skin surface '{matName}' on {mi.Name} must not be overridden by SkinTextures.Apply");
                        checkedNonSkin++;
                    }
                }
            }

            foreach (var child in node.GetChildren())
            {
                VerifyNonSkinUntouched(child, ref checkedNonSkin);
            }
        }

        private static void MaterialsAreCached()
        {
            var tint = SkinTextures.DefaultSkinColor;
            var m1 = SkinTextures.MaterialFor(tint);
            var m2 = SkinTextures.MaterialFor(tint);
            // Two calls with the same tint must return the very same object, not two equal
            // materials.
            Assert.True(ReferenceEquals(m1, m2), "MaterialFor must return the same cached instance for identical tints");
        }
    }
}
