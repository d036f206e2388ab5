/*
 * Turns orb presets into procedural-draw materials and keeps the user's own presets and the worn
 * choice in PlayerPrefs. Own presets load lazily into a cached list; Add and Remove change that
 * list and write it all back as JSON. The worn preset is stored only by id and resolved through
 * ById, with the command-line tour preset taking precedence. Make or Apply must run before Draw,
 * because Draw reads _Count, _Lines, _Form and _GlowAmt back from the material. Draw then renders
 * into the target and adds bloom through a chain of temporary half-size textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixmero
{
/// <summary>
/// Сферы: формы, цвет, скорость, сборка. Встроенные + свои.
/// </summary>
public static class Orbs
{
    /// <summary>
    /// Spin and glowAmt fall back to OrbPreset's defaults (0.4 and 1) where not set. Ids must stay
    /// stable because the worn choice stores them.
    /// </summary>
    public static readonly OrbPreset[] Builtin = new OrbPreset[]
    {
        new OrbPreset{ id="b1", name="Сфера",        form=0,  core="#4FD8FF", glow="#B88CFF", back="#06142A", speed=1.0f, density=1.0f, reach=1.1f, spin=0.4f },
        new OrbPreset{ id="b2", name="Волны",        form=1,  core="#2FE6FF", glow="#FF4FD8", back="#10061E", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b3", name="Рой",          form=2,  core="#FFD27A", glow="#FF8A4D", back="#1A0A02", speed=0.8f, density=1.0f, reach=1.1f },
        new OrbPreset{ id="b4", name="Кольца",       form=3,  core="#45E0FF", glow="#9FF4FF", back="#021420", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b5", name="Спектр",       form=4,  core="#3DF5C8", glow="#B8FF5C", back="#021410", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b6", name="Туманность",   form=5,  core="#C9B8FF", glow="#FF5FA8", back="#2A0A3A", speed=0.8f, density=1.0f, reach=1.0f, spin=0.5f },
        new OrbPreset{ id="b7", name="Вода",         form=6,  core="#2E9BFF", glow="#9FF0FF", back="#021226", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b8", name="Система",      form=7,  core="#7FB8FF", glow="#FFB347", back="#120A02", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b9", name="Планета",      form=8,  core="#5CC8FF", glow="#7AF0FF", back="#04121F", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b10",name="Портал",       form=9,  core="#8A5CFF", glow="#3DE8FF", back="#0A0420", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b11",name="Электричество",form=10, core="#D8C8FF", glow="#8A4DFF", back="#0A0420", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b12",name="Огонь",        form=11, core="#FFC44D", glow="#FF3B1F", back="#1A0500", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b15",name="Сердце",       form=14, core="#FF4FB8", glow="#5C7CFF", back="#12041F", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b16",name="Молния",       form=15, core="#E8F0FF", glow="#7AA8FF", back="#0A1020", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b17",name="Грозовое ядро",form=16, core="#F0E8FF", glow="#9A6BFF", back="#0A0620", speed=1.0f, density=1.0f, reach=1.2f },
        new OrbPreset{ id="b20",name="Календарь",    form=19, core="#5CE1FF", glow="#FFB347", back="#06101C", speed=1.0f, density=1.0f, reach=1.2f },
    };

    /// <summary>Убранные формы: у своих видов с ними рисуется сфера.</summary>
    public static readonly int[] Retired = new int[] { 12, 13, 17, 18 };

    public const int Forms = 20;
    /// <summary>
    /// When set, this replaces both WornId and Worn, so the stored choice is ignored.
    /// </summary>
    public static OrbPreset Tour;
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void TourBoot() { if (Array.IndexOf(Environment.GetCommandLineArgs(), "-orbtour") >= 0) Tour = Builtin[0]; }

    /// <summary>
    /// These four per-form tables are indexed by form, so each must keep Forms (20) entries.
    /// </summary>
    static readonly int[] BaseCount = { 420, 1800, 2400, 520, 64, 3000, 900, 2400, 4000, 4500, 6000, 5000, 2000, 3000, 6000, 5000, 5000, 7000, 5000, 900 };
    static readonly float[] Thick = { 1f, 1f, 1f, 1f, 1f, 1.4f, 2f, 1f, 3f, 1f, 4f, 4f, 1f, 1f, 3f, 4f, 3f, 3f, 2.5f, 1f };
    static readonly float[] Trail = { 0f, 0f, 0f, 0f, 0f, 0.1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.12f };
    // сила свечения по формам
    static readonly float[] BloomAt = { 0f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0.5f, 1f, 1f, 1f, 1f, 1f, 1.4f, 1.2f, 0.9f };
    /// <summary>
    /// One temporary texture per halving, so bloom goes at most five levels down.
    /// </summary>
    static readonly int[] BloomIds = { Shader.PropertyToID("_OrbBloom1"), Shader.PropertyToID("_OrbBloom2"),
                                       Shader.PropertyToID("_OrbBloom3"), Shader.PropertyToID("_OrbBloom4"), Shader.PropertyToID("_OrbBloom5") };
    static readonly int GainId = Shader.PropertyToID("_BloomGain");
    static Material _bloom;                       // размытие кадра: спуск по уровням, подъём со сложением

    const int MaxCount = 60000;

    const string MineKey = "argus_orbs";
    static List<OrbPreset> _mine;
    /// <summary>
    /// JsonUtility cannot serialize a bare array at the top level, so the list is wrapped in an
    /// object.
    /// </summary>
    [Serializable] class Box { public OrbPreset[] items; }

    /// <summary>
    /// Loads once, then returns the same live list that Add and Remove edit. Unreadable JSON is
    /// logged and leaves the list empty, and entries that are null or lack an id are dropped.
    /// Reload clears the cache so the next read goes back to PlayerPrefs.
    /// </summary>
    public static List<OrbPreset> Mine
    {
        get
        {
            if (_mine != null) return _mine;
            _mine = new List<OrbPreset>();
            var raw = PlayerPrefs.GetString(MineKey, "");
            if (!string.IsNullOrEmpty(raw))
            {
                Box box = null;
                try { box = JsonUtility.FromJson<Box>(raw); } catch (Exception e) { Debug.LogWarning("[Orbs] не разобрал свои виды: " + e.Message); }
                if (box?.items != null) foreach (var p in box.items) if (p != null && !string.IsNullOrEmpty(p.id)) _mine.Add(p);
            }
            return _mine;
        }
    }
    public static void Reload() { _mine = null; }

    /// <summary>
    /// Writes the entire list and flushes at once.
    /// </summary>
    static void SaveMine() { PlayerPrefs.SetString(MineKey, JsonUtility.ToJson(new Box { items = Mine.ToArray() })); PlayerPrefs.Save(); }

    /// <summary>Добавляет в свои; вид с тем же именем заменяется. fresh — подобрать свободное имя.</summary>
    public static string Add(OrbPreset p, bool fresh = false)
    {
        // A null preset returns an empty id and stores nothing.
        if (p == null) return "";
        // Stores a copy, so later edits to the caller's object do not reach the saved one.
        p = p.Copy();
        if (string.IsNullOrWhiteSpace(p.name)) p.name = "Мой вид";
        // A fresh name differs from every stored one, not only by containment: "Огонь 2" still contains "Огонь".
        // Equal lengths turn Same's containment into equality.
        if (fresh) { var baseName = p.name; var k = 2; while (Mine.Exists(m => Same(m.name, p.name) && m.name.Trim().Length == p.name.Trim().Length)) { p.name = baseName + " " + k; k++; } }
        // Names match through Same, so case, ё/е, or one name containing the other all count as
        // the same orb; a fresh one is always added.
        var same = fresh ? null : Mine.Find(m => Same(m.name, p.name));
        // Replacing keeps the existing id, so a worn choice that points at it still resolves. A new id
        // made in the same second as a stored one gets a number.
        string stamp = "m" + DateTime.Now.ToString("yyMMddHHmmss"), id = stamp;
        for (int n = 2; Mine.Exists(m => m.id == id); n++) id = stamp + "_" + n;
        p.id = same != null ? same.id : id;
        // Replacing keeps the old entry's position in the list.
        if (same != null) Mine[Mine.IndexOf(same)] = p; else Mine.Add(p);
        SaveMine();
        return p.id;
    }

    public static void Remove(string id)
    {
        // An unknown id is ignored; removing the worn preset also clears the worn choice.
        var i = Mine.FindIndex(m => m.id == id);
        if (i < 0) return;
        Mine.RemoveAt(i);
        SaveMine();
        if (WornId == id) Wear("");
    }

    const string WornKey = "argus_orb";
    public static string WornId { get => Tour != null ? Tour.id : PlayerPrefs.GetString(WornKey, ""); }
    /// <summary>
    /// A stored id that no longer resolves is deleted from PlayerPrefs and treated as nothing worn.
    /// </summary>
    public static OrbPreset Worn
    {
        get
        {
            if (Tour != null) return Tour;
            var id = WornId;
            if (string.IsNullOrEmpty(id)) return null;
            var p = ById(id);
            if (p != null) return p;
            PlayerPrefs.DeleteKey(WornKey);
            PlayerPrefs.Save();
            return null;
        }
    }

    /// <summary>
    /// Built-ins are searched first, so a built-in id shadows an own preset with the same id.
    /// </summary>
    public static OrbPreset ById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var p in Builtin) if (p.id == id) return p;
        return Mine.Find(m => m.id == id);
    }

    /// <summary>Поиск по имени: сначала среди своих, потом среди встроенных.</summary>
    public static OrbPreset Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var mine = Mine.Find(m => Same(m.name, name));
        if (mine != null) return mine;
        foreach (var p in Builtin) if (Same(p.name, name)) return p;
        return null;
    }

    public static void Wear(string id)
    {
        if (string.IsNullOrEmpty(id)) PlayerPrefs.DeleteKey(WornKey); else PlayerPrefs.SetString(WornKey, id);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Example: "Огонь" and " огонь 2" match, because one contains the other after trimming and
    /// lower-casing. Blank or null names never match anything.
    /// </summary>
    public static bool Same(string a, string b)
    {
        string n(string s) => (s ?? "").Trim().ToLowerInvariant().Replace("ё", "е");
        var x = n(a); var y = n(b);
        return x.Length > 0 && y.Length > 0 && (x == y || x.Contains(y) || y.Contains(x));
    }

    /// <summary>
    /// Text that does not parse, or is blank, gives the fallback colour.
    /// </summary>
    public static Color Col(string hex, Color fallback)
        => !string.IsNullOrWhiteSpace(hex) && ColorUtility.TryParseHtmlString(hex.Trim(), out var c) ? c : fallback;

    /// <summary>Материал по данным вида: форма, число, цвет, скорость.</summary>
    public static Material Make(OrbPreset p)
    {
        // Returns null when the shader is missing. A null preset gives a material named "Orb_?"
        // and keeps the shader's defaults, since Apply returns early.
        var sh = Need("Ixmero/Orb");
        if (sh == null) return null;
        var m = new Material(sh) { name = "Orb_" + (p?.id ?? "?") };
        Apply(m, p);
        return m;
    }

    public static Material MakeShow(Texture tex)
    {
        var sh = Need("Ixmero/OrbShow");
        if (sh == null) return null;
        var m = new Material(sh) { name = "OrbShow" };
        m.mainTexture = tex;
        return m;
    }

    /// <summary>
    /// Shader.Find returns null for shaders left out of the build, so callers must handle null.
    /// </summary>
    static Shader Need(string name)
    {
        var sh = Shader.Find(name);
        if (sh == null) Debug.LogError($"[Orbs] нет шейдера {name} — проверь Always Included Shaders (Build.EnsureShaders)");
        return sh;
    }

    public static RenderTexture MakeTarget(int w, int h)
    {
        // Each side is at least 8 pixels. Half-float colour with no depth buffer lets bloom add up
        // values above 1.
        var rt = new RenderTexture(Mathf.Max(w, 8), Mathf.Max(h, 8), 0, RenderTextureFormat.ARGBHalf) { name = "OrbFrame" };
        rt.useMipMap = false;
        rt.antiAliasing = 1;
        rt.Create();
        return rt;
    }

    /// <summary>Рисует сферу в текстуру и добавляет свечение.</summary>
    public static void Draw(CommandBuffer cmd, RenderTexture rt, Material m)
    {
        if (cmd == null || rt == null || m == null) return;
        m.SetFloat("_Aspect", (float)rt.width / rt.height);
        // One slot per point, one per line, plus one extra; each slot gets 6 vertices, which is
        // two triangles. Example: a form-0 preset at density 1 has 420 points and 1260 lines, so
        // 1681 × 6 = 10086 vertices.
        int verts = (int)m.GetFloat("_Count") + (int)m.GetFloat("_Lines") + 1;
        cmd.SetRenderTarget(rt);
        // Only colour is cleared to transparent; depth is left alone.
        cmd.ClearRenderTarget(false, true, Color.clear);
        cmd.DrawProcedural(Matrix4x4.identity, m, 0, MeshTopology.Triangles, verts * 6);
        int form = Mathf.Clamp(Mathf.RoundToInt(m.GetFloat("_Form")), 0, Forms - 1);
        // Example: form 11 (BloomAt 0.5) with glowAmt 2 gives 0.35 × 1.5 = 0.525. Forms 0 and 9 at
        // glowAmt 1 or less give 0 and skip bloom.
        float gain = 0.35f * (BloomAt[form] + Mathf.Max(m.GetFloat("_GlowAmt") - 1f, 0f));
        if (gain > 0.001f) Bloom(cmd, rt, gain);
    }

    /// <summary>
    /// The bloom material is created once and reused. A 512×512 target gives 256, 128, 64, 32 and
    /// 16 px levels. A target under 8 px on a side makes no level and returns untouched.
    /// </summary>
    static void Bloom(CommandBuffer cmd, RenderTexture rt, float gain)
    {
        if (_bloom == null)
        {
            var bsh = Need("Ixmero/OrbBloom"); if (bsh == null) return;
            _bloom = new Material(bsh) { name = "OrbBloom", hideFlags = HideFlags.DontSave };
        }
        var w = rt.width; var h = rt.height; int n = 0; var prev = new RenderTargetIdentifier(rt);
        for (int i = 0; i < BloomIds.Length; i++)
        {
            w /= 2; h /= 2;
            if (w < 4 || h < 4) break;
            cmd.GetTemporaryRT(BloomIds[i], w, h, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
            cmd.Blit(prev, BloomIds[i], _bloom, 0);
            prev = new RenderTargetIdentifier(BloomIds[i]);
            n++;
        }
        if (n == 0) return;
        // Inner upsample steps run at gain 1, so only the final blend back into rt is scaled by
        // the form's gain.
        cmd.SetGlobalFloat(GainId, 1f);
        for (int i = n - 1; i > 0; i--)
            cmd.Blit(BloomIds[i], BloomIds[i - 1], _bloom, 1);
        cmd.SetGlobalFloat(GainId, gain);
        cmd.Blit(BloomIds[0], rt, _bloom, 1);
        // Each temporary texture taken in the downsample loop is released, so none leak between
        // frames.
        for (int i = 0; i < n; i++) cmd.ReleaseTemporaryRT(BloomIds[i]);
    }

    /// <summary>Текущая дата для формы 19: день месяца, дней в месяце, сдвиг первого дня (пн=0), номер месяца.</summary>
    public static void SetDate(DateTime d)
    {
        var first = new DateTime(d.Year, d.Month, 1);
        // DayOfWeek counts Sunday as 0, so Sunday becomes (0+6)%7 = 6 and Monday (1) becomes 0.
        int lead = ((int)first.DayOfWeek + 6) % 7;                     // пн=0 … вс=6
        Shader.SetGlobalVector("_IxmeroDate", new Vector4(d.Day, DateTime.DaysInMonth(d.Year, d.Month), lead, d.Month));
    }

    public static void Apply(Material m, OrbPreset p)
    {
        if (m == null || p == null) return;
        // Out-of-range forms are clamped first, so form 25 becomes 19, while retired 12, 13, 17
        // and 18 fall back to 0.
        int form = Mathf.Clamp(p.form, 0, Forms - 1);
        if (Array.IndexOf(Retired, form) >= 0) form = 0;       // убранные → сфера
        float mult = Mathf.Clamp(p.density, 0.2f, 3f);
        int count, lines = 0;
        var fib = Vector4.zero;
        // Form 4 sizes by node count: density 1 gives 64 nodes and 896 points, while density 3
        // gives 192, capped to 128 (1792 points).
        if (form == 4)                                       // свой счёт узлов по густоте
        {
            int nodes = Mathf.Clamp(Mathf.RoundToInt(BaseCount[4] * mult), 24, 128);
            fib.x = nodes;
            count = nodes * 14;
        }
        else
            count = Mathf.Clamp(Mathf.RoundToInt(BaseCount[form] * mult * Thick[form]), 16, MaxCount);

        // Finds consecutive Fibonacci numbers just past 0.8·√count. For 420 points the limit is
        // about 16.4; b runs 2, 3, 5, 8, 13, 21 and stops, so fib is (13, 21, 34, 0). Forms other
        // than 0 and 4 keep a zero vector.
        if (form == 0)                                       // сфера: соседние числа Фибоначчи под количество точек
        {
            int a = 1, b = 2;
            while (b <= 0.8f * Mathf.Sqrt(count)) { int c = a + b; a = b; b = c; }
            fib = new Vector4(a, b, a + b, 0f);
            lines = count * 3;
        }

        m.SetFloat("_Count", count);
        // Thick 1 gives 1 and Thick 4 gives 0.5.
        m.SetFloat("_Dim", 1f / Mathf.Sqrt(Thick[form]));
        m.SetFloat("_Trail", Trail[form]);
        m.SetFloat("_Lines", lines);
        m.SetVector("_Fib", fib);
        m.SetFloat("_Form", form);
        // Each colour falls back to a fixed default when its hex text is blank or invalid.
        m.SetColor("_Core", Col(p.core, new Color(0.55f, 0.35f, 1f)));
        m.SetColor("_Glow", Col(p.glow, new Color(1f, 0.35f, 0.85f)));
        m.SetColor("_Back", Col(p.back, new Color(0.05f, 0.02f, 0.15f)));
        // These clamps are the legal ranges; any preset value outside them is cut to the nearest
        // bound.
        m.SetFloat("_Speed", Mathf.Clamp(p.speed, 0.1f, 4f));
        m.SetFloat("_Density", Mathf.Clamp(p.density, 0.2f, 3f));
        m.SetFloat("_Reach", Mathf.Clamp(p.reach, 0f, 2.5f));
        m.SetFloat("_Spin", Mathf.Clamp(p.spin, -3f, 3f));
        m.SetFloat("_GlowAmt", Mathf.Clamp(p.glowAmt, 0.2f, 2.5f));
    }
}
}
