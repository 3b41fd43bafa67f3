/*
 * Adds one extra PickupDef per visible item tier and per lunar or non-lunar equipment kind while
 * the pickup catalog is assembled, each labelling that quality with English and Chinese name
 * tokens. Register walks a snapshot of the pickup list, keys each source by tier or equipment
 * kind, and lets the first source of each key supply the label's colours and icon.
 * DominionQualityIcons paints that icon into a 64×64 texture from the source's colour and tier,
 * supersampling each pixel. Get and IsLabel look the stored labels up afterwards.
 */
using R2API;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HurricaneDifficulty
{
    internal static class DominionChoiceLabels
    {
        internal const string DescriptionToken = "ROS_DOMINION_CATEGORY_DESCRIPTION";

        internal static void Install()
        {
            PickupCatalog.modifyPickups += Register;
        }

        internal static void Uninstall()
        {
            PickupCatalog.modifyPickups -= Register;
        }

        internal static PickupIndex Get(string key)
        {
            // Returns PickupIndex.none for keys never registered, such as a tier with no visible
            // item.
            return Labels.TryGetValue(key, out PickupDef definition) ? definition.pickupIndex : PickupIndex.none;
        }

        internal static bool IsLabel(PickupDef def)
        {
            // Checks membership among the stored label definitions only, so ordinary pickups
            // return false.
            return Labels.Values.Contains(def);
        }

        private static void Register(List<PickupDef> pickups)
        {
            // Without clearing, a rebuilt catalog would skip every key already stored and never
            // receive its labels.
            Labels.Clear();
            LanguageAPI.Add(DescriptionToken, "Choose this quality. Without Command, receive a random matching reward from this source. With Command, choose the specific item or equipment from a Command essence.", "en");
            LanguageAPI.Add(DescriptionToken, "选择此品质。未开启统率时，从该来源的对应品质中随机获得一件奖励；开启统率时，生成统率精华，再选择具体物品或装备。", "zh-CN");
            // Iterates a copy because labels are appended to the same list inside the loop.
            foreach (PickupDef source in pickups.ToArray())
            {
                string key;
                string english;
                string chinese;
                if (source.itemIndex != ItemIndex.None)
                {
                    ItemDef item = ItemCatalog.GetItemDef(source.itemIndex);
                    // Hidden items and indices with no definition never produce a label.
                    if (!item || item.hidden)
                    {
                        continue;
                    }
                    // The key pairs the kind with the tier's numeric value, such as "Item:1";
                    // equipment keys read "Equipment:True" or "Equipment:False".
                    key = "Item:" + ((int)item.tier);
                    (english, chinese) = TierName(item.tier);
                }
                else if (source.equipmentIndex != EquipmentIndex.None)
                {
                    bool lunar = EquipmentCatalog.GetEquipmentDef(source.equipmentIndex).isLunar;
                    key = "Equipment:" + lunar;
                    english = lunar ? "Lunar equipment" : "Equipment";
                    chinese = lunar ? "月球装备" : "装备";
                }
                else
                {
                    continue;
                }
                // Only the first source seen for a key defines the label's colours and icon.
                if (Labels.ContainsKey(key)) continue;
                // Colons become underscores, so "Item:1" yields ROS_DOMINION_CATEGORY_Item_1.
                string token = "ROS_DOMINION_CATEGORY_" + key.Replace(':', '_');
                LanguageAPI.Add(token, english, "en");
                LanguageAPI.Add(token, chinese, "zh-CN");
                Sprite icon = DominionQualityIcons.Create(source);
                PickupDef label = new PickupDef
                {
                    internalName = "Resonators.Dominion." + key,
                    nameToken = token,
                    baseColor = source.baseColor,
                    darkColor = source.darkColor,
                    iconSprite = icon,
                    iconTexture = icon.texture
                };
                Labels.Add(key, label);
                pickups.Add(label);
            }
        }

        /// <summary>
        /// Built-in tiers get fixed names; any other tier falls back to its ItemTierCatalog name,
        /// or the enum text, in both languages.
        /// </summary>
        private static (string English, string Chinese) TierName(ItemTier tier)
        {
            return tier switch
            {
                ItemTier.Tier1 => ("Common", "普通（白色）"),
                ItemTier.Tier2 => ("Uncommon", "罕见（绿色）"),
                ItemTier.Tier3 => ("Legendary", "传说（红色）"),
                ItemTier.Boss => ("Boss", "首领（黄色）"),
                ItemTier.Lunar => ("Lunar item", "月球物品"),
                ItemTier.VoidTier1 => ("Void common", "虚空普通（对应白色物品）"),
                ItemTier.VoidTier2 => ("Void uncommon", "虚空罕见（对应绿色物品）"),
                ItemTier.VoidTier3 => ("Void legendary", "虚空传说（对应红色物品）"),
                ItemTier.VoidBoss => ("Void boss", "虚空首领（对应黄色物品）"),
                ItemTier.NoTier => ("Untiered", "无品级"),
                ItemTier.AssignedAtRuntime => ("Food", "食物"),
                _ => (ItemTierCatalog.GetItemTierDef(tier)?.name ?? tier.ToString(), ItemTierCatalog.GetItemTierDef(tier)?.name ?? tier.ToString()),
            };
        }

        private static readonly Dictionary<string, PickupDef> Labels = new Dictionary<string, PickupDef>();
    }

    internal static class DominionQualityIcons
    {
        /// <summary>
        /// Samples Pixel on a 2×2 grid at quarter offsets inside each texel. Colour is weighted by
        /// sample alpha and divided by total alpha, while alpha is the plain average: two opaque
        /// red samples and two clear ones give red at alpha 0.5, so edges fade without darkening.
        /// </summary>
        internal static Sprite Create(PickupDef source)
        {
            ItemTier tier = source.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(source.itemIndex).tier : ItemTier.NoTier;
            bool equipment = source.equipmentIndex != EquipmentIndex.None;
            // Void tiers map to ranks 1 to 4; equipment and every other tier get rank 0.
            int rank = tier == ItemTier.VoidTier1 ? 1 : tier == ItemTier.VoidTier2 ? 2 :
                tier == ItemTier.VoidTier3 ? 3 : tier == ItemTier.VoidBoss ? 4 : 0;
            // A void tier's accent takes the colour of its non-void counterpart; for rank 0 this
            // lookup is made but not used.
            ItemTierDef visibleTier = ItemTierCatalog.GetItemTierDef(
                rank == 1 ? ItemTier.Tier1 : rank == 2 ? ItemTier.Tier2 : rank == 3 ? ItemTier.Tier3 : ItemTier.Boss);
            Color accent = rank > 0 && visibleTier != null
                ? ColorCatalog.GetColor(visibleTier.colorIndex)
                : Color.Lerp(source.baseColor, Color.white, 0.8f);
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "DominionQualityGlyph_" + (equipment ? "Equipment" : tier.ToString()),
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            const int scale = 2;
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < scale; sy++)
                    {
                        for (int sx = 0; sx < scale; sx++)
                        {
                            Color sample = Pixel(x + 0.25f + sx * 0.5f, y + 0.25f + sy * 0.5f,
                                source.baseColor, accent, tier, equipment, rank);
                            sum.r += sample.r * sample.a; sum.g += sample.g * sample.a;
                            sum.b += sample.b * sample.a; sum.a += sample.a;
                        }
                    }
                    pixels[y * 64 + x] = sum.a > 0f
                        ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a / (scale * scale))
                        : Color.clear;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Offsets are measured from the centre (32, 32), and radialDistance sums them, so each
        /// "radius" below is a diamond. Equipment draws a hexagon with a 3-unit base-colour rim,
        /// two accent triangles and a shaded interior; void tiers draw a ring from 23 to 27 around
        /// accent marks; lunar items a ring and crescent; other items a solid diamond brightening
        /// toward the centre.
        /// </summary>
        private static Color Pixel(float x, float y, Color color, Color accent, ItemTier tier, bool equipment, int rank)
        {
            float nx = Mathf.Abs(x - 32f), ny = Mathf.Abs(y - 32f);
            float radialDistance = nx + ny;
            if (equipment)
            {
                if (!Hex(nx, ny, 0f)) return Color.clear;
                if (!Hex(nx, ny, 3f)) return color;
                bool plus = Triangle(x, y, 35f, 48f, 23f, 30f, 34f, 30f)
                    || Triangle(x, y, 30f, 34f, 41f, 34f, 28f, 16f);
                return plus ? accent : Shade(color);
            }
            if (rank > 0)
            {
                if (radialDistance > 27f) return Color.clear;
                if (radialDistance >= 23f) return color;
                bool glyph = false;
                if (rank == 4)
                {
                    glyph = Segment(x, y, 20f, 37f, 25f, 25f) || Segment(x, y, 25f, 25f, 39f, 25f)
                        || Segment(x, y, 39f, 25f, 44f, 37f) || Segment(x, y, 20f, 37f, 27f, 32f)
                        || Segment(x, y, 27f, 32f, 32f, 41f) || Segment(x, y, 32f, 41f, 37f, 32f)
                        || Segment(x, y, 37f, 32f, 44f, 37f);
                }
                else
                {
                    // Draws rank bars 20 wide and 4 tall, 7 apart and centred vertically: rank 3
                    // puts them at y 25, 32 and 39.
                    for (int i = 0; i < rank; i++)
                        glyph |= nx <= 10f && Mathf.Abs(y - (32f + (i - (rank - 1) * 0.5f) * 7f)) <= 2f;
                }
                return glyph ? accent : Color.clear;
            }
            if (radialDistance > 26f) return Color.clear;
            if (tier == ItemTier.Lunar)
            {
                if (radialDistance >= 23f) return color;
                // A radius-15 disc at the centre minus a radius-14 disc offset to (39, 37).
                bool crescent = Circle(x, y, 32f, 32f, 15f) && !Circle(x, y, 39f, 37f, 14f);
                return crescent ? accent : Shade(color);
            }
            // The white blend runs from 0 at the edge to 26/45, about 0.58, at the centre.
            return Color.Lerp(color, Color.white, (26f - radialDistance) / 45f);
        }

        private static Color Shade(Color color)
        {
            // Keeps 22% of each channel and forces full opacity.
            return new Color(color.r * 0.22f, color.g * 0.22f, color.b * 0.22f, 1f);
        }

        private static bool Hex(float x, float y, float inset)
        {
            // Takes absolute offsets, so one quadrant's test covers the whole shape; the inset
            // shrinks both axis limits and the slanted corner cut by the same amount.
            return x <= 23f - inset && y <= 23f - inset && x * 0.58f + y <= 30f - inset;
        }

        private static bool Circle(float x, float y, float cx, float cy, float r)
        {
            return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;
        }

        private static bool Segment(float x, float y, float ax, float ay, float bx, float by)
        {
            Vector2 line = new Vector2(bx - ax, by - ay);
            Vector2 point = new Vector2(x - ax, y - ay);
            // Projects the point onto the segment, clamps to its ends, and accepts a squared
            // distance up to 3, a stroke about 1.7 units either side of the line.
            return (point - line * Mathf.Clamp01(Vector2.Dot(point, line) / line.sqrMagnitude)).sqrMagnitude <= 3f;
        }

        private static bool Triangle(float x, float y, float ax, float ay, float bx, float by, float cx, float cy)
        {
            // Edge functions against each side; the point is inside, edges included, unless their
            // signs are mixed, which holds for either winding.
            float a = (x - bx) * (ay - by) - (ax - bx) * (y - by);
            float b = (x - cx) * (by - cy) - (bx - cx) * (y - cy);
            float c = (x - ax) * (cy - ay) - (cx - ax) * (y - ay);
            return !((a < 0f || b < 0f || c < 0f) && (a > 0f || b > 0f || c > 0f));
        }
    }
}
