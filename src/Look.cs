using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace PotatoPainter
{
    /// Makes the painting. A plain sign is the beech's leaf material wearing the rune art; an etched one
    /// is painted red ochre and lit with an ember glow. Every material here is a copy of one the game
    /// already has loaded.
    internal static class Look
    {
        internal static readonly Color RedOchre = new Color(0.62f, 0.12f, 0.06f, 1f);
        internal static readonly Color Ember = new Color(1f, 0.267f, 0f, 1f);
        internal const float HaloFaint = 0.4f;

        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        /// The rune's art as a mipmapped texture, with its coverage kept across mip levels so the sign
        /// doesn't vanish under the leaf shader's cutout at a distance.
        internal static Texture2D Texture(Rune rune)
        {
            // A null texture is never cached, so art that fails to load is read again on every
            // call.
            if (textures.TryGetValue(rune.Art, out Texture2D cached))
            {
                return cached;
            }
            byte[] bytes = Runes.ArtBytes(rune);
            if (bytes == null)
            {
                return null;
            }
            // The 2x2 size is replaced by LoadImage; true requests the mip chain KeepCoverage
            // works on.
            cached = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "PotatoPainter " + rune.Art, wrapMode = TextureWrapMode.Clamp };
            ImageConversion.LoadImage(cached, bytes);
            // Must match the 0.5 _Cutoff set in Leaf, or the kept coverage is measured against the
            // wrong threshold.
            KeepCoverage(cached, 0.5f);
            textures[rune.Art] = cached;
            return cached;
        }

        /// The sign's material: the leaf material with the rune as its texture, or for the etched one
        /// the rune painted red ochre with an ember glow.
        internal static Material Material(Rune rune, bool etched)
        {
            // The prefixes keep plain, etched and halo entries apart in the one dictionary.
            string key = (etched ? "etched " : "") + rune.Art;
            if (materials.TryGetValue(key, out Material cached))
            {
                return cached;
            }
            Texture2D texture = Texture(rune);
            if (!Leaf() || !texture)
            {
                return null;
            }
            Material made = etched
                ? Paint(key, texture, RedOchre, Ember, 1f)
                : new Material(leaf) { name = "PotatoPainter " + key, mainTexture = texture };
            // Only the etched copy loses the leaf's normal map; the plain one keeps it.
            if (etched && made && made.HasProperty("_BumpMap"))
            {
                made.SetTexture("_BumpMap", null);
            }
            materials[key] = made;
            return made;
        }

        /// Its glow halo: the sign blurred into a soft margin, drawn additively in a faint ember tint.
        internal static Material HaloFor(Rune rune)
        {
            string key = "halo " + rune.Art;
            if (materials.TryGetValue(key, out Material cached))
            {
                return cached;
            }
            Texture2D texture = Texture(rune);
            // A null result is cached too, so a rune whose halo can't be made isn't retried.
            cached = texture ? Halo(rune.Art, HaloTexture(texture), Ember * HaloFaint) : null;
            materials[key] = cached;
            return cached;
        }

        /// The sign blurred outward, glow written to alpha - the sign's own pixels are cut out of it so
        /// only a margin around the sign glows.
        private static Texture2D HaloTexture(Texture2D rune)
        {
            int width = rune.width;
            int height = rune.height;
            Color32[] source = rune.GetPixels32(0);
            float[] coverage = new float[width * height];

            for (int i = 0; i < coverage.Length; i++)
            {
                coverage[i] = source[i].a / 255f;
            }
            // Blur width follows texture width. At 256 wide, sigma is 7 and radius 21 (43 taps);
            // at 512, sigma is 14 and radius 42.
            float sigma = 7f * width / 256f;
            int radius = Mathf.CeilToInt(sigma * 3f);
            float[] weight = new float[radius * 2 + 1];
            float total = 0f;
            for (int k = -radius; k <= radius; k++)
            {
                weight[k + radius] = Mathf.Exp(-k * k / (2f * sigma * sigma));
                total += weight[k + radius];
            }
            // Normalised to sum 1, so a solidly covered area blurs to exactly 1. Samples past the
            // edge are skipped, which counts them as empty.
            for (int k = 0; k < weight.Length; k++)
            {
                weight[k] /= total;
            }
            float[] horizontal = new float[coverage.Length];
            float[] blurred = new float[coverage.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float sum = 0f;
                    for (int k = -radius; k <= radius; k++)
                    {
                        int sampleX = x + k;
                        if (sampleX >= 0 && sampleX < width)
                        {
                            sum += coverage[y * width + sampleX] * weight[k + radius];
                        }
                    }
                    horizontal[y * width + x] = sum;
                }
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float sum = 0f;
                    for (int k = -radius; k <= radius; k++)
                    {
                        int sampleY = y + k;
                        if (sampleY >= 0 && sampleY < height)
                        {
                            sum += horizontal[sampleY * width + x] * weight[k + radius];
                        }
                    }
                    blurred[y * width + x] = sum;
                }
            }

            Color32[] pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Coverage is boosted by 1.6 and then multiplied by (1 - own coverage), so fully
                // covered sign pixels get zero glow. Example: blurred 0.5 at an empty pixel gives
                // alpha 0.8 (204).
                pixels[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(blurred[i] * 1.6f) * (1f - coverage[i]) * 255f));
            }
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "PotatoPainter halo " + rune.name };
            texture.SetPixels32(pixels);
            // The mip chain is rebuilt from these pixels, and the texture stays readable.
            texture.Apply(true, false);
            return texture;
        }

        /// A copy of the leaf material painted in col, with glowCol * glow as emission when glow is above zero.
        internal static Material Paint(string name, Texture2D tex, Color col, Color glowCol, float glow)
        {
            if (!Leaf() || !tex)
            {
                return null;
            }
            var material = new Material(leaf) { name = "PotatoPainter " + name, mainTexture = tex };
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", col);
            }
            if (glow > 0f && material.HasProperty("_EmissionColor"))
            {
                if (material.HasProperty("_EmissiveTex"))
                {
                    material.SetTexture("_EmissiveTex", tex);
                }
                material.SetColor("_EmissionColor", glowCol * glow);
                material.EnableKeyword("_EMISSION");
                // Lets the emission count in realtime global illumination.
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            return material;
        }

        /// A copy of one of the game's additive particle materials - the embers one if it is loaded -
        /// wearing the halo texture in the given colour. Looked up once per session.
        internal static Material Halo(string name, Texture2D tex, Color col)
        {
            // Unity BlendMode 5 is SrcAlpha and 1 is One, so this accepts only alpha-weighted
            // additive materials.
            bool Additive(Material x) => x && x.shader && x.shader.name == "Particles/Standard Unlit2" && x.HasProperty("_DstBlend") && x.GetFloat("_DstBlend") == 1f && x.HasProperty("_SrcBlend") && x.GetFloat("_SrcBlend") == 5f;
            if (!haloLooked)
            {
                // Set before searching, so a failed search is logged once and not repeated.
                haloLooked = true;
                List<Material> additive = Resources.FindObjectsOfTypeAll<Material>().Where(Additive).ToList();
                // The material named "embers" is preferred. Otherwise the first one whose only
                // keyword is _ALPHABLEND_ON and whose soft particles are off is used.
                halo = additive.FirstOrDefault(x => x.name == "embers") ?? additive.FirstOrDefault(x => x.shaderKeywords.Length == 1 && x.shaderKeywords[0] == "_ALPHABLEND_ON" && x.GetFloat("_SoftParticlesEnabled") == 0f);
                if (!halo)
                {
                    Plugin.Log.LogWarning($"Glow halo off this session: none of the game's additive Particles/Standard Unlit2 materials is loaded ({additive.Count} found).");
                }
            }
            if (!halo || !tex)
            {
                return null;
            }
            var material = new Material(halo) { name = "PotatoPainter halo " + name, mainTexture = tex };
            Color glow = col;
            // The colour arrives already scaled by HaloFaint, alpha included. Ember * 0.4 has
            // alpha 0.4, so alpha is reset to 1 and brightness comes only from rgb.
            glow.a = 1f;
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", glow);
            }
            return material;
        }

        private static Material halo;
        private static bool haloLooked;

        /// A copy of the beech's leaf material, painted red ochre, cut out at half alpha, with its sway
        /// and ripple zeroed and emission off. Looked up once per session.
        private static Material Leaf()
        {
            if (looked)
            {
                return leaf;
            }
            // Set first, so a missing beech material is reported once and null is returned from
            // then on.
            looked = true;
            GameObject prefab = PrefabManager.Instance.GetPrefab("Beech1");
            Material original = prefab ? prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).FirstOrDefault(x => x && x.shader && x.shader.name == "Custom/Vegetation") : null;
            if (!original)
            {
                Plugin.Log.LogError("The beech's leaf material wasn't found; paint can't be drawn this session.");
                return null;
            }
            leaf = new Material(original) { name = "PotatoPainter paint" };
            if (leaf.HasProperty("_Color"))
            {
                leaf.SetColor("_Color", RedOchre);
            }
            if (leaf.HasProperty("_Cutoff"))
            {
                leaf.SetFloat("_Cutoff", 0.5f);
            }
            // A property the shader lacks is skipped.
            foreach (string wave in new[] { "_SwaySpeed", "_SwayDistance", "_RippleDistance", "_RippleSpeed", "_PushDistance" })
            {
                if (leaf.HasProperty(wave))
                {
                    leaf.SetFloat(wave, 0f);
                }
            }
            // The base has no glow; Paint turns emission back on only when glow is above zero.
            leaf.DisableKeyword("_EMISSION");
            leaf.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            return leaf;
        }

        private static Material leaf;
        private static bool looked;

        /// Colours one renderer through a property block, so the shared material isn't cloned per instance.
        internal static void Colour(Renderer r, Color col, Color glow)
        {
            // A fresh block replaces any block set on the renderer before.
            var block = new MaterialPropertyBlock();
            block.SetColor("_Color", new Color(col.r, col.g, col.b, 1f));
            // A black glow sets no _EmissionColor, so the material's own emission shows.
            if (glow.maxColorComponent > 0f)
            {
                block.SetColor("_EmissionColor", new Color(glow.r, glow.g, glow.b, 1f));
            }
            r.SetPropertyBlock(block);
        }

        internal static void HaloColour(Renderer r, Color glow)
        {
            var block = new MaterialPropertyBlock();
            // Uses the same HaloFaint scaling as HaloFor, with alpha forced to 1 for the same
            // reason.
            Color col = glow * HaloFaint;
            col.a = 1f;
            block.SetColor("_Color", col);
            r.SetPropertyBlock(block);
        }

        /// Scales each mip level's alpha so that the share of pixels at or above the cutoff matches the
        /// full-size image, found by bisecting the scale between 0.25 and 8.
        internal static void KeepCoverage(Texture2D t, float cutoff)
        {
            float Cover(Color[] px, float l) { int n = 0; foreach (var c in px) if (c.a * l >= cutoff) n++; return (float)n / px.Length; }
            float net = Cover(t.GetPixels(0), 1f);
            for (int level = 1; level < t.mipmapCount; level++)
            {
                Color[] px = t.GetPixels(level);
                // Bisects the alpha scale over 24 steps. Afterwards hi is the smallest scale found
                // whose coverage reaches the full-size share. If even 8 falls short, hi stays at
                // 8. Example: full image 40% covered, this level 30% at scale 1, so hi ends above
                // 1.
                float lo = 0.25f, hi = 8f;
                for (int i = 0; i < 24; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Cover(px, mid) < net) lo = mid; else hi = mid;
                }
                // Clamp01 keeps boosted alpha in range, so opaque pixels stay at 1 however large
                // hi is.
                for (int i = 0; i < px.Length; i++) px[i].a = Mathf.Clamp01(px[i].a * hi);
                t.SetPixels(px, level);
            }
            // false keeps the adjusted mip levels; regenerating mips here would rebuild them from
            // level 0 and undo the scaling.
            t.Apply(false);
        }

        /// Rasterize the rune art into a 64x64 icon sprite centred on 0.5 - tinted ochre red for the
        /// plain sign, orange with a soft glow halo for the etched one.
        internal static Sprite Icon(Rune rune, bool etched)
        {
            byte[] bytes = Runes.ArtBytes(rune);
            if (bytes == null)
            {
                return null;
            }
            var source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(source, bytes);
            const int Size = 64;
            var icon = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "PotatoPainter icon " + rune.Art };
            Color tint = etched ? new Color(1f, 0.55f, 0.2f) : new Color(0.86f, 0.34f, 0.18f);
            float[] sourceAlpha = new float[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Samples at texel centres, (x + 0.5) / 64.
                    sourceAlpha[y * Size + x] = source.GetPixelBilinear((x + 0.5f) / Size, (y + 0.5f) / Size).a;
                }
            }
            var alpha = new float[Size * Size];
            if (etched)
            {
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float sum = 0f;
                        float weight = 0f;
                        const int Spread = 2;
                        for (int yy = -Spread; yy <= Spread; yy++)
                        {
                            for (int xx = -Spread; xx <= Spread; xx++)
                            {
                                int sx = x + xx;
                                int sy = y + yy;
                                // The weight is 1 at the centre, 0.5 beside it and 1/9 at the
                                // corners. Weight counts off-edge taps as well, so the glow fades
                                // toward the border.
                                float w = 1f / (1f + xx * xx + yy * yy);
                                weight += w;
                                if (sx >= 0 && sx < Size && sy >= 0 && sy < Size)
                                {
                                    sum += sourceAlpha[sy * Size + sx] * w;
                                }
                            }
                        }
                        // A full neighbourhood gives 1.5, clamped to 1 and then scaled to 0.35, so
                        // the halo never passes 0.35 alpha.
                        alpha[y * Size + x] = Mathf.Clamp01(sum / weight * 1.5f) * 0.35f;
                    }
                }
            }
            var pixels = new Color[Size * Size];
            for (int i = 0; i < pixels.Length; i++)
            {
                // The maximum keeps the art's own alpha wherever it exceeds the halo.
                float a = Mathf.Max(sourceAlpha[i], alpha[i]);
                pixels[i] = new Color(tint.r, tint.g, tint.b, a);
            }
            icon.SetPixels(pixels);
            icon.Apply(false);
            // Only the sampled source is destroyed; the icon texture stays alive under the sprite.
            Object.Destroy(source);
            return Sprite.Create(icon, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
        }
    }
}
