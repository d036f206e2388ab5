/*
 * Holds the static data the rest of the partial IxmeroFace class reads: avatar definitions with
 * their dance clips and looks, colour palettes, named facial expressions as weighted lists of face
 * keys, mouth poses for speech, and tables that remap key names. The tables are linked only by
 * matching key names. Exprs and the small key arrays use the newer names, Cc3ToCc4 maps older
 * names onto them (sometimes one to many), and MorphAlias maps the v_ keys used by Poses to model
 * names, so one pose key can pass through both maps. Most tables are static readonly, but the
 * colours, camera frames and BodyWant fields are plain statics shared by every instance. No
 * methods are declared here, so when and in what order these values are read is decided wherever
 * they are used.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Rendering.Universal;
using UnityEngine.Video;

namespace Ixmero
{
    public partial class IxmeroFace : MonoBehaviour
    {
        // наборы танцевальных клипов для моделей
        static readonly string[] Solo = { "dance_combo" };
        /// <summary>
        /// Five clips. The face_source row is the only Avatars entry that passes this array, and
        /// its first clip is the same as the single clip in Solo. For this and every other static
        /// readonly array here, readonly fixes only the reference, not the contents. Any code that
        /// writes an element changes it for every avatar that shares the array.
        /// </summary>
        static readonly string[] Male = { "dance_combo", "bboy1", "bboy2", "bboy3", "gangnam" };
        /// <summary>
        /// Four clips shared by every .vrm row in Avatars. Those rows use the short four-argument
        /// constructor call, so any settings passed explicitly by the longer rows come from
        /// whatever AvatarDef's constructor supplies.
        /// </summary>
        static readonly string[] Anime = { "DanceGraceful", "HipHopArms", "HipHop", "HipHop5" };
        /// <summary>
        /// Shared by the three prefab rows that pass true and "girl" after their clips. Rows that
        /// pass an empty clip array pass false and null in those two positions instead, so changing
        /// this array affects exactly those three avatars.
        /// </summary>
        static readonly string[] GirlHD = { "dance", "dance2", "dance3", "dance4" };

        /// <summary>
        /// AVATARS — список персонажей: папка/префаб или файл, подпись, клипы, размеры и доступные облики.
        /// </summary>
        public static readonly AvatarDef[] Avatars = {
            // дефолт: модель из face_source со всеми обликами
            new AvatarDef("face_source", "Ixmero",      false, Male, false, new Look[]{ Look.NeonGrid, Look.NeonNoGrid, Look.WhiteGlow, Look.White, Look.Code }),
            new AvatarDef("Санни",  "girl_sunny.vrm", true, Anime), new AvatarDef("Луна",  "girl_luna.vrm", true, Anime),
            new AvatarDef("Мими",   "girl_mimi.vrm",  true, Anime), new AvatarDef("toon-goon/toon-goon", "Зелёный",  true, new string[]{}, false, null,   0.26f, 1.0f, new Look[]{ Look.Original }),
            new AvatarDef("black_mamba/Prefabs/black_mamba", "Ника", true, GirlHD, true,  "girl", 0.060f, 1.03f, new Look[]{ Look.Original }),
            new AvatarDef("profesor/Prefabs/profesor",       "Лео",  true, new string[]{}, false, null, 0.146f, 1.027f, new Look[]{ Look.Original }),
            new AvatarDef("brutall/Prefabs/brutall",         "Макс", true, new string[]{}, false, null, 0.228f, 1.003f, new Look[]{ Look.Original }),
            new AvatarDef("camila/Prefabs/camila", "Камила", true, GirlHD, true,  "girl", 0.078f, 1.008f, new Look[]{ Look.Original }),
            new AvatarDef("katya/Prefabs/katya",   "Ася",    true, GirlHD, true,  "girl",             new Look[]{ Look.Original }),
            new AvatarDef("Юки",    "girl_yuki.vrm",  true, Anime),
            new AvatarDef("kevin/kevin",            "Кевин",                true, new string[]{}, false, null, 0.236f, 1.061f, new Look[]{ Look.Original }),
        };

        /// <summary>
        /// Plain static fields, not readonly. They are shared by every IxmeroFace instance and are
        /// written at runtime, unlike the readonly tables around them.
        /// </summary>
        public static string BodyWant = "", VrmNote = ""; public static float BodyWantAt = -99f;

        /// <summary>
        /// Colour components are normalized floats in 0..1, so 0.5 on each channel gives the mid
        /// grey named in the trailing comment. Because the field is not readonly, any code in the
        /// class can reassign it at runtime, and the new value is then seen by every instance.
        /// </summary>
        static Color BodyOwn = new Color(0.5f, 0.5f, 0.5f); // собственный тон тела (#808080)

        // палитра HOLO/RIM/EYE/TEETH/BG и её вариант для облика Code
        static Color HoloTint = Hex(0x37B6D8), RimCol = Hex(0xBDF3FF), EyeTint = Hex(0x8FE4FF), TeethTint = Hex(0x1F6F88), BgCol = Hex(0x000000);
        /// <summary>
        /// CodeRim, CodeEye and CodeTeeth pair by name with RimCol, EyeTint and TeethTint on the
        /// line above. CodeDot, CodeSkin and CodeGlow have no same-named counterpart in the default
        /// palette. In Avatars, only the face_source row lists Look.Code among its looks. Every
        /// other row that lists looks gives only Look.Original.
        /// </summary>
        static Color CodeDot = Hex(0x3DFF6E), CodeSkin = Hex(0x03110A), CodeRim = Hex(0x4DFF88), CodeEye = Hex(0x7DFFA4), CodeTeeth = Hex(0x0C3A1E), CodeGlow = Hex(0x8C40FF);

        /// <summary>
        /// Банк выражений: имя выражения и веса ключей лица.
        /// </summary>
        public static readonly Expr[] Exprs = {
            new Expr("нейтраль"), // базовое — без ключей
            new Expr("радость", ("mouth_corner_pull_l",1f), ("mouth_corner_pull_r",1f), ("mouth_corner_up_l",0.45f), ("mouth_corner_up_r",0.45f),
                ("eye_cheek_raise_l",0.55f), ("eye_cheek_raise_r",0.55f), ("mouth_dimple_l",0.35f), ("mouth_dimple_r",0.35f),
                ("brow_raise_outer_l",0.15f), ("brow_raise_outer_r",0.15f)),
            new Expr("смех", ("jaw_open",0.32f), ("mouth_corner_pull_l",1f), ("mouth_corner_pull_r",1f),
                ("eye_cheek_raise_l",0.8f), ("eye_cheek_raise_r",0.8f), ("eye_squint_inner_l",0.35f), ("eye_squint_inner_r",0.35f),
                ("brow_raise_in_l",0.25f), ("brow_raise_in_r",0.25f), ("nose_nostril_dilate_l",0.3f), ("nose_nostril_dilate_r",0.3f)),
            new Expr("удивление", ("brow_raise_in_l",0.9f), ("brow_raise_in_r",0.9f), ("brow_raise_outer_l",1f), ("brow_raise_outer_r",1f),
                ("eye_widen_l",0.85f), ("eye_widen_r",0.85f), ("eye_lowerlid_down_l",0.3f), ("eye_lowerlid_down_r",0.3f), ("jaw_open",0.22f)),
            new Expr("грусть", ("brow_raise_in_l",0.85f), ("brow_raise_in_r",0.85f),
                ("mouth_corner_depress_l",0.7f), ("mouth_corner_depress_r",0.7f), ("mouth_corner_down_l",0.4f), ("mouth_corner_down_r",0.4f),
                ("eye_relax_l",0.5f), ("eye_relax_r",0.5f), ("mouth_lips_press_l",0.25f), ("mouth_lips_press_r",0.25f)),
            new Expr("злость", ("brow_down_l",1f), ("brow_down_r",1f), ("eye_squint_inner_l",0.6f), ("eye_squint_inner_r",0.6f),
                ("eye_lid_press_l",0.35f), ("eye_lid_press_r",0.35f), ("nose_wrinkle_l",0.45f), ("nose_wrinkle_r",0.45f),
                ("mouth_corner_depress_l",0.55f), ("mouth_corner_depress_r",0.55f), ("mouth_lips_press_l",0.5f), ("mouth_lips_press_r",0.5f),
                ("jaw_clench_l",0.4f), ("jaw_clench_r",0.4f)),
            new Expr("отвращение", ("nose_wrinkle_upper_l",0.9f), ("nose_wrinkle_upper_r",0.9f), ("nose_wrinkle_l",0.6f), ("nose_wrinkle_r",0.6f),
                ("mouth_upperlip_raise_l",0.75f), ("mouth_upperlip_raise_r",0.75f), ("eye_squint_inner_l",0.5f), ("eye_squint_inner_r",0.5f),
                ("brow_down_l",0.4f), ("brow_down_r",0.4f)),
            new Expr("страх", ("brow_raise_in_l",1f), ("brow_raise_in_r",1f), ("brow_raise_outer_l",0.6f), ("brow_raise_outer_r",0.6f),
                ("eye_widen_l",1f), ("eye_widen_r",1f), ("mouth_stretch_l",0.55f), ("mouth_stretch_r",0.55f), ("jaw_open",0.18f)),
            new Expr("сомнение", ("brow_raise_outer_l",0.9f), ("brow_raise_in_l",0.5f), ("brow_down_r",0.55f), ("mouth_corner_narrow_r",0.5f), ("eye_squint_inner_r",0.35f)),
            new Expr("ухмылка", ("mouth_corner_pull_l",0.85f), ("mouth_corner_up_l",0.4f), ("mouth_dimple_l",0.6f), ("brow_raise_outer_l",0.35f), ("eye_squint_inner_l",0.2f)),
            new Expr("подмигивание", ("eye_blink_l",1f), ("eye_cheek_raise_l",0.5f), ("mouth_corner_pull_l",0.5f), ("mouth_dimple_l",0.4f)),
            new Expr("задумчивость", ("brow_lateral_l",0.5f), ("brow_lateral_r",0.5f), ("brow_raise_in_l",0.3f), ("brow_raise_in_r",0.3f), ("mouth_corner_narrow_l",0.45f), ("mouth_corner_narrow_r",0.45f), ("eye_relax_l",0.3f), ("eye_relax_r",0.3f)),
            new Expr("сонливость", ("eye_blink_l",0.45f), ("eye_blink_r",0.45f), ("eye_relax_l",0.8f), ("eye_relax_r",0.8f), ("mouth_corner_depress_l",0.2f), ("mouth_corner_depress_r",0.2f), ("jaw_open",0.1f)),
            new Expr("восторг", ("jaw_open",0.38f), ("mouth_corner_pull_l",1f), ("mouth_corner_pull_r",1f), ("mouth_corner_up_l",0.6f), ("mouth_corner_up_r",0.6f),
                ("brow_raise_in_l",0.7f), ("brow_raise_in_r",0.7f), ("brow_raise_outer_l",0.8f), ("brow_raise_outer_r",0.8f), ("eye_widen_l",0.55f), ("eye_widen_r",0.55f),
                ("eye_cheek_raise_l",0.5f), ("eye_cheek_raise_r",0.5f), ("nose_nostril_dilate_l",0.4f), ("nose_nostril_dilate_r",0.4f)),
            new Expr("нежность", ("mouth_corner_pull_l",0.35f), ("mouth_corner_pull_r",0.35f), ("mouth_corner_up_l",0.3f), ("mouth_corner_up_r",0.3f),
                ("eye_relax_l",0.55f), ("eye_relax_r",0.55f), ("eye_cheek_raise_l",0.25f), ("eye_cheek_raise_r",0.25f),
                ("brow_raise_in_l",0.35f), ("brow_raise_in_r",0.35f), ("mouth_lips_thick_ul",0.2f), ("mouth_lips_thick_ur",0.2f)),
            new Expr("презрение", ("mouth_corner_pull_r",0.7f), ("mouth_corner_up_r",0.45f), ("mouth_dimple_r",0.5f), ("nose_nasolabial_deepen_r",0.5f), ("eye_squint_inner_r",0.3f), ("brow_raise_outer_r",0.35f), ("eye_lid_press_l",0.25f)),
            new Expr("скепсис", ("brow_raise_outer_l",1f), ("brow_raise_in_l",0.6f), ("brow_down_r",0.7f), ("eye_lid_press_r",0.35f), ("mouth_corner_narrow_l",0.45f), ("mouth_upperlip_shift_left",0.35f)),
            new Expr("недоумение", ("brow_raise_in_l",0.5f), ("brow_raise_in_r",0.5f), ("brow_lateral_l",0.5f), ("brow_lateral_r",0.5f), ("mouth_corner_down_l",0.3f), ("mouth_corner_down_r",0.3f),
                ("mouth_left",0.35f), ("eye_squint_inner_l",0.25f)),
            new Expr("интерес", ("brow_raise_outer_l",0.55f), ("brow_raise_outer_r",0.55f), ("brow_raise_in_l",0.3f), ("brow_raise_in_r",0.3f), ("eye_upperlid_up_l",0.45f), ("eye_upperlid_up_r",0.45f), ("eye_widen_l",0.3f), ("eye_widen_r",0.3f), ("mouth_corner_pull_l",0.2f), ("mouth_corner_pull_r",0.2f)),
            new Expr("решимость", ("brow_down_l",0.55f), ("brow_down_r",0.55f), ("eye_lid_press_l",0.3f), ("eye_lid_press_r",0.3f), ("jaw_fwd",0.35f), ("jaw_clench_l",0.5f), ("jaw_clench_r",0.5f),
                ("mouth_lips_press_l",0.6f), ("mouth_lips_press_r",0.6f), ("neck_mastoid_contract_l",0.25f), ("neck_mastoid_contract_r",0.25f)),
            new Expr("боль", ("eye_face_scrunch_l",0.85f), ("eye_face_scrunch_r",0.85f), ("eye_lid_press_l",0.7f), ("eye_lid_press_r",0.7f), ("brow_down_l",0.8f), ("brow_down_r",0.8f),
                ("nose_wrinkle_l",0.5f), ("nose_wrinkle_r",0.5f), ("mouth_stretch_l",0.5f), ("mouth_stretch_r",0.5f), ("mouth_lips_tighten_dl",0.4f), ("mouth_lips_tighten_dr",0.4f), ("jaw_clench_l",0.45f), ("jaw_clench_r",0.45f)),
            new Expr("смущение", ("mouth_corner_pull_l",0.4f), ("mouth_corner_pull_r",0.4f), ("mouth_lips_press_l",0.35f), ("mouth_lips_press_r",0.35f), ("mouth_corner_narrow_l",0.3f), ("mouth_corner_narrow_r",0.3f),
                ("eye_look_down_l",0.5f), ("eye_look_down_r",0.5f), ("eye_relax_l",0.3f), ("eye_relax_r",0.3f), ("brow_raise_in_l",0.3f), ("brow_raise_in_r",0.3f)),
            new Expr("злорадство", ("mouth_corner_pull_l",0.6f), ("mouth_corner_up_l",0.5f), ("mouth_dimple_l",0.5f), ("brow_down_l",0.5f), ("brow_down_r",0.5f),
                ("eye_squint_inner_l",0.4f), ("eye_squint_inner_r",0.4f), ("eye_lowerlid_up_l",0.35f), ("eye_lowerlid_up_r",0.35f)),
            new Expr("облегчение", ("jaw_open",0.15f), ("mouth_corner_pull_l",0.3f), ("mouth_corner_pull_r",0.3f), ("eye_relax_l",0.6f), ("eye_relax_r",0.6f), ("brow_raise_in_l",0.25f), ("brow_raise_in_r",0.25f), ("neck_throat_exhale",0.5f), ("nose_nostril_dilate_l",0.35f), ("nose_nostril_dilate_r",0.35f)),
            new Expr("усталость", ("eye_relax_l",0.7f), ("eye_relax_r",0.7f), ("eye_blink_l",0.3f), ("eye_blink_r",0.3f), ("brow_lateral_l",0.4f), ("brow_lateral_r",0.4f),
                ("mouth_corner_depress_l",0.25f), ("mouth_corner_depress_r",0.25f), ("jaw_chin_raise_ul",0.2f), ("jaw_chin_raise_ur",0.2f), ("neck_digastric_down",0.2f)),
            new Expr("зевок", ("jaw_open",0.75f), ("jaw_open_extreme",0.45f), ("eye_blink_l",0.85f), ("eye_blink_r",0.85f), ("eye_face_scrunch_l",0.5f), ("eye_face_scrunch_r",0.5f),
                ("brow_raise_in_l",0.4f), ("brow_raise_in_r",0.4f), ("mouth_stretch_l",0.3f), ("mouth_stretch_r",0.3f), ("neck_throat_inhale",0.6f), ("neck_digastric_down",0.35f)),
            new Expr("поцелуй", ("mouth_lips_purse_ul",0.85f), ("mouth_lips_purse_ur",0.85f), ("mouth_lips_purse_dl",0.85f), ("mouth_lips_purse_dr",0.85f), ("mouth_corner_narrow_l",0.7f), ("mouth_corner_narrow_r",0.7f),
                ("mouth_funnel_ul",0.4f), ("mouth_funnel_ur",0.4f), ("mouth_lips_push_ul",0.35f), ("mouth_lips_push_ur",0.35f), ("eye_blink_l",0.3f), ("eye_blink_r",0.3f), ("eye_cheek_raise_l",0.3f), ("eye_cheek_raise_r",0.3f)),
            new Expr("щёки", ("mouth_cheek_blow_l",0.9f), ("mouth_cheek_blow_r",0.9f), ("mouth_lips_together_ul",0.5f), ("mouth_lips_together_ur",0.5f),
                ("mouth_corner_narrow_l",0.4f), ("mouth_corner_narrow_r",0.4f), ("eye_squint_inner_l",0.25f), ("eye_squint_inner_r",0.25f)),
            new Expr("губы внутрь", ("mouth_upperlip_rollin_l",0.7f), ("mouth_upperlip_rollin_r",0.7f), ("mouth_lowerlip_rollin_l",0.7f), ("mouth_lowerlip_rollin_r",0.7f),
                ("mouth_lips_thin_ul",0.5f), ("mouth_lips_thin_ur",0.5f), ("jaw_chin_raise_ul",0.35f), ("jaw_chin_raise_ur",0.35f), ("brow_down_l",0.3f), ("brow_down_r",0.3f)),
        };

        // краткие выражения и их длительность в секундах
        public static readonly (string name, float sec)[] MomentaryExprs = { ("подмигивание", 0.8f), ("поцелуй", 0.8f), ("зевок", 2.2f) };
        /// <summary>
        /// Both eyes' blink keys, as a pair. The same names appear in Exprs with partial weights,
        /// for example 0.45 in "сонливость" and 0.85 in "зевок". The wink expression uses only the
        /// left key at 1. So anything that drives these keys every frame works on the same keys as
        /// those expressions.
        /// </summary>
        static readonly string[] BlinkKeys = { "eye_blink_l", "eye_blink_r" };
        /// <summary>
        /// A single key, "jaw_open", which Exprs also weight directly, from 0.1 up to 0.75.
        /// Cc3ToCc4 renames the old "mouth_open" to it. MorphAlias maps "v_open" to "mouth_open",
        /// so a pose weight on v_open reaches this key only if both maps are applied in turn.
        /// </summary>
        static readonly string[] JawKeys = { "jaw_open" };

        /// <summary>
        /// Seven side endings, with the bare name first, then left/right, then upper and lower
        /// left/right. They match the endings found in key names in this file, for example _l in
        /// "brow_down_l", _ul in "mouth_lips_purse_ul" and _dr in "mouth_lips_tighten_dr".
        /// </summary>
        static readonly string[] SideSuffix = { "", "_l", "_r", "_ul", "_ur", "_dl", "_dr" };

        // v_* — ключи фонем-поз и их имена в модели
        static readonly Dictionary<string, string[]> MorphAlias = new Dictionary<string, string[]>
        {
            { "v_open",        new[]{ "mouth_open" } },
            { "v_lip_open",    new[]{ "mouth_lips_part", "mouth_lips_open" } },
            { "v_wide",        new[]{ "mouth_widen" } },
            { "v_tight_o",     new[]{ "mouth_pucker" } },
            { "v_tight",       new[]{ "mouth_lips_tight" } },
            { "v_explosive",   new[]{ "mouth_plosive" } },
            { "v_dental_lip",  new[]{ "mouth_bottom_lip_under" } },
            { "v_affricate",   new[]{ "mouth_pucker_open" } },
        };

        // позы рта для речи
        static readonly Pose[] Poses = {
            new Pose(0f, 14f),
            new Pose(0.3f, 22f, ("v_open",0.35f)),
            new Pose(0.75f, 24f, ("v_open",0.9f)),
            new Pose(0.5f, 24f, ("v_tight_o",0.8f)),
            new Pose(0.4f, 24f, ("v_wide",0.7f)),
            new Pose(0.28f, 24f, ("v_lip_open",0.45f), ("v_tongue_curl_u",0.6f)),
            new Pose(0.18f, 26f, ("v_wide",1f)),
            new Pose(0.16f, 26f, ("v_tight_o",1f)),
            new Pose(0.42f, 26f, ("v_tight_o",0.95f)),
            new Pose(0.64f, 24f, ("v_open",0.75f)),
            new Pose(0.44f, 24f, ("v_tight_o",0.75f), ("v_wide",0.3f)),
            new Pose(0.68f, 24f, ("v_open",0.8f)),
            new Pose(0.26f, 26f, ("v_lip_open",0.5f)),
            new Pose(0.26f, 30f, ("v_lip_open",0.45f), ("v_tongue_raise",0.85f)),
            new Pose(0.24f, 30f, ("v_lip_open",0.5f), ("v_tongue_up",1f)),
            new Pose(0.1f, 34f, ("v_tight",0.85f), ("v_tongue_narrow",0.6f)),
            new Pose(0.18f, 32f, ("v_affricate",0.95f), ("v_tongue_curl_u",0.6f)),
            new Pose(0.16f, 30f, ("v_lip_open",0.4f), ("v_tongue_out",0.85f)),
            new Pose(0.1f, 34f, ("v_dental_lip",1f)),
            new Pose(0.18f, 36f, ("v_lip_open",0.45f), ("v_tongue_up",1f)),
            new Pose(0.24f, 32f, ("v_lip_open",0.5f), ("v_tongue_raise",0.7f)),
            new Pose(0f, 45f, ("v_explosive",1f)),
        };
        /// <summary>
        /// Five small integers. Poses has 22 entries (0 to 21), so if they are read as indices into
        /// it, all five are in range. They pick poses that use only v_open, v_wide and v_tight_o,
        /// keys MorphAlias lists. For example, index 2 is the pose with v_open at 0.9 and index 6
        /// is v_wide at 1.
        /// </summary>
        static readonly int[] DemoPoses = { 1, 2, 4, 6, 8 };
        /// <summary>
        /// The inner and outer brow-raise keys for both sides. They are the targets of the four
        /// brow_raise_* entries in Cc3ToCc4, so old and new models meet on these names. "удивление"
        /// sets all four high (0.9 inner, 1 outer).
        /// </summary>
        static readonly string[] BrowRaiseKeys = { "brow_raise_in_l", "brow_raise_in_r", "brow_raise_outer_l", "brow_raise_outer_r" };

        /// <summary>
        /// Карта старых имён ключей к новым.
        /// </summary>
        static readonly Dictionary<string, string[]> Cc3ToCc4 = new Dictionary<string, string[]>
        {
            { "brow_drop_left",          new[]{ "brow_down_l" } },
            { "brow_drop_right",         new[]{ "brow_down_r" } },
            { "brow_raise_inner_left",   new[]{ "brow_raise_in_l" } },
            { "brow_raise_inner_right",  new[]{ "brow_raise_in_r" } },
            { "brow_raise_outer_left",   new[]{ "brow_raise_outer_l" } },
            { "brow_raise_outer_right",  new[]{ "brow_raise_outer_r" } },
            { "cheek_raise_l",           new[]{ "eye_cheek_raise_l" } },
            { "cheek_raise_r",           new[]{ "eye_cheek_raise_r" } },
            { "cheek_blow_l",            new[]{ "mouth_cheek_blow_l" } },
            { "cheek_blow_r",            new[]{ "mouth_cheek_blow_r" } },
            { "eye_squint_l",            new[]{ "eye_squint_inner_l" } },
            { "eye_squint_r",            new[]{ "eye_squint_inner_r" } },
            { "eye_wide_l",              new[]{ "eye_widen_l" } },
            { "eye_wide_r",              new[]{ "eye_widen_r" } },
            { "mouth_smile_l",           new[]{ "mouth_corner_pull_l" } },
            { "mouth_smile_r",           new[]{ "mouth_corner_pull_r" } },
            { "mouth_frown_l",           new[]{ "mouth_corner_depress_l" } },
            { "mouth_frown_r",           new[]{ "mouth_corner_depress_r" } },
            { "mouth_snarl_upper_l",     new[]{ "mouth_upperlip_raise_l" } },
            { "mouth_snarl_upper_r",     new[]{ "mouth_upperlip_raise_r" } },
            // агрегаты — все грани старого имени разом
            { "mouth_open",              new[]{ "jaw_open" } },
            { "mouth_widen",             new[]{ "mouth_stretch_l", "mouth_stretch_r" } },
            { "mouth_lips_tight",        new[]{ "mouth_lips_press_l", "mouth_lips_press_r" } },
            { "mouth_pucker",            new[]{ "mouth_lips_purse_ul", "mouth_lips_purse_ur", "mouth_lips_purse_dl", "mouth_lips_purse_dr" } },
            { "nose_scrunch",            new[]{ "nose_wrinkle_l", "nose_wrinkle_r" } },
            { "nose_flank_raise_l",      new[]{ "nose_wrinkle_upper_l" } },
            { "nose_flank_raise_r",      new[]{ "nose_wrinkle_upper_r" } },
            { "nose_nostrils_flare",     new[]{ "nose_nostril_dilate_l", "nose_nostril_dilate_r" } },
        };

        /// <summary>Дыхательные ключи — ноздри.</summary>
        static readonly string[] BreathKeys = { "nose_nostril_dilate_l", "nose_nostril_dilate_r" };

        /// <summary>
        /// LookLeft, LookRight, LookUp and LookDown each hold the left-eye and right-eye key for
        /// one gaze direction. The same names, in the same order, make up LookKeys below.
        /// </summary>
        static readonly string[] LookLeft = { "eye_look_left_l", "eye_look_left_r" };
        static readonly string[] LookRight = { "eye_look_right_l", "eye_look_right_r" };
        static readonly string[] LookUp = { "eye_look_up_l", "eye_look_up_r" };
        static readonly string[] LookDown = { "eye_look_down_l", "eye_look_down_r" };
        /// <summary>
        /// The eight keys of LookLeft, LookRight, LookUp and LookDown concatenated in that order,
        /// not built from them. Renaming a key in one of those arrays needs the same edit here, or
        /// the two sets of names drift apart. "eye_look_down_l/r" also appears in Exprs, at 0.5 in
        /// "смущение".
        /// </summary>
        static readonly string[] LookKeys = { "eye_look_left_l", "eye_look_left_r", "eye_look_right_l", "eye_look_right_r", "eye_look_up_l", "eye_look_up_r", "eye_look_down_l", "eye_look_down_r" };
        /// <summary>
        /// Inhale key. "зевок" in Exprs also sets it, at 0.6.
        /// </summary>
        static readonly string[] ThroatIn  = { "neck_throat_inhale" };
        /// <summary>
        /// Exhale key. "облегчение" in Exprs sets it at 0.5, so that expression and any separate
        /// breathing control both touch it.
        /// </summary>
        static readonly string[] ThroatOut = { "neck_throat_exhale" };
        /// <summary>
        /// Five swallow phase keys, ph1 to ph5, in ascending order. Any code that steps through
        /// them by index depends on this order, so insert or remove names only with that in mind.
        /// </summary>
        static readonly string[] SwallowKeys = { "neck_swallow_ph1", "neck_swallow_ph2", "neck_swallow_ph3", "neck_swallow_ph4", "neck_swallow_ph5" };
        /// <summary>
        /// The digastric "up" key. The Exprs table uses only the "down" counterpart,
        /// neck_digastric_down, in "усталость" and "зевок", so this key is driven only by code that
        /// reads this array.
        /// </summary>
        static readonly string[] SwallowLift = { "neck_digastric_up" };

        // части меша по подстроке имени: скрываемые, затемняемые и сохраняемые
        static readonly string[] HideKeys = { "brow", "lash", "occlusion", "cornea", "tearline", "tear_line", "tearduct", "tear_duct" };
        /// <summary>
        /// These substrings also match inside longer mesh names, so "upper_teeth" or "tongue_mesh"
        /// would both count. HideKeys lists "tearline" and "tear_line" separately because neither
        /// string is a substring of the other.
        /// </summary>
        static readonly string[] DarkKeys = { "teeth", "tongue" };
        /// <summary>
        /// "eye" is also a substring of names that contain HideKeys entries, such as "eyelash"
        /// (which holds "lash") or "eye_occlusion". For those names, which list wins depends on the
        /// order in which the matching code checks the three lists.
        /// </summary>
        static readonly string[] KeepKeys = { "eye" };

        // кадрирование камеры по режимам
        static Vector3 FrameVoice = new Vector3(0f, 0f, 1.12f);
        /// <summary>
        /// Compared with FrameVoice above, it raises y by 0.34 and moves z from 1.12 to 1.15. Like
        /// every frame vector here it is not readonly, so a reassignment changes framing for all
        /// instances.
        /// </summary>
        static Vector3 FrameTyping = new Vector3(0f, 0.34f, 1.15f);
        /// <summary>
        /// Its z of 4.15 is about 3.6 times FrameTyping's 1.15, by far the largest of the frames,
        /// and y is raised to 0.66.
        /// </summary>
        static Vector3 FrameChat = new Vector3(0f, 0.66f, 4.15f);
        /// <summary>
        /// The only frame with a non-zero x (0.05); it otherwise matches FrameTyping's z of 1.15
        /// with y at 0.
        /// </summary>
        static Vector3 FrameShow = new Vector3(0.05f, 0f, 1.15f);
        /// <summary>
        /// The first frame with a negative y (-0.26), with z at 1.62.
        /// </summary>
        static Vector3 FramePic = new Vector3(0f, -0.26f, 1.62f);
        /// <summary>
        /// Doubles FramePic's y, from -0.26 to -0.52, and pushes z from 1.62 to 2, so the two
        /// picture frames differ along both axes.
        /// </summary>
        static Vector3 FramePicBody = new Vector3(0f, -0.52f, 2f);
    }
}
