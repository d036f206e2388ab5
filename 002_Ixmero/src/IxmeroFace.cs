/*
 * Stores the avatar's persistent choices in PlayerPrefs and pushes each change into the live
 * model. The choices are the catalog entry, look, garment per slot, tints, enabled dances and two
 * overlay toggles. Most setters write the preference, save at once, then update the model. An orb
 * wear/unwear flip or a look change into or out of Original calls Rebuild; other changes adjust
 * wire, tint or overlays in place. Stored catalog indexes and per-index keys from older catalog
 * layouts are remapped by MigrateCatalog. A coroutine loads FBX models asynchronously before
 * SetAvatar commits the switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;

namespace Ixmero
{
/// <summary>
/// Аватар: выбор модели, вида, наряда и танцев. Выбор хранится в PlayerPrefs;
/// модели нет на диске — честный лог, не крэш.
/// </summary>
public partial class IxmeroFace : MonoBehaviour
{
    /// <summary>
    /// Written as 1 or 0 by SetMedicalCross; EyeKey is written the same way by SetThirdEye.
    /// </summary>
    const string CrossKey = "argus_cross";

    const string EyeKey = "argus_eye";


    public bool FullBodyAvatar => Cur.fullBody;

    /// <summary>VRM-файл аватара — пусто для FBX (и когда надета сфера).</summary>
    public string VrmFile => Orbs.Worn == null ? Cur.vrm : "";

    /// <summary>
    /// True only when no orb is worn and the current entry names a VRM file, so a worn orb hides
    /// the VRM exactly as VrmFile does.
    /// </summary>
    public bool Foreign => (Orbs.Worn == null)
                           && !string.IsNullOrEmpty(Cur.vrm);

    /// <summary>
    /// A null id is treated as "". Rebuild runs only when the state flips between no orb and some
    /// orb. Swapping orb "a" for orb "b" gives was = true and true afterwards, so the model is
    /// kept.
    /// </summary>
    public void SetOrb(string id)
    {
        id = id ?? "";
        // Уже надета — ни перемонтажа, ни пересылки.
        if (Orbs.WornId == id) return;
        bool was = Orbs.Worn != null;
        Orbs.Wear(id);
        if (was != (Orbs.Worn != null)) Rebuild();
    }

    /// <summary>
    /// MouthNow's level is used only when it returns true; otherwise the voice level reads as 0.
    /// </summary>
    public float VoiceLevel01 => MouthNow(out int _, out float level) ? level : 0f;





    // Стоп-лист танцев — в PlayerPrefs, между запусками играет только то,
    // что не выключено. Стэм = имя ролика (например "combo1_2").

    const string DanceOffKey = "argus_dance_off";

    /// <summary>
    /// Static, so it is shared by every instance and loaded from PlayerPrefs once by DanceOff.
    /// Stems are global, not per avatar: disabling a stem hides it for every avatar that has it.
    /// </summary>
    static HashSet<string> _danceOff;

    const string AvatarKey = "argus_avatar";

    /// <summary>
    /// Changed only by SetAvatar, which first wraps the requested index into the catalog range.
    /// </summary>
    public int AvatarIndex { get; private set; } = 0;

    /// <summary>
    /// The clamp keeps a bad index inside the catalog: with 10 entries, 12 reads entry 9 and -3
    /// reads entry 0.
    /// </summary>
    public string AvatarLabel => Avatars[Mathf.Clamp(AvatarIndex, 0, Avatars.Length - 1)].label;

    public static AvatarDef Def(int i) => Avatars[Mathf.Clamp(i, 0, Avatars.Length - 1)];

    /// <summary>
    /// Every per-avatar read in this class goes through Cur, so it always follows AvatarIndex.
    /// </summary>
    AvatarDef Cur => Def(AvatarIndex);

    /// <summary>Имя картинки для карточки аватара.</summary>
    public static string CardPhoto(AvatarDef def, Look? look = null)
    {
        // Naming priority: a VRM entry uses its file name without extension; a head-only entry
        // uses the look (given or default); a full-body FBX uses the last path segment. For
        // example, resource "kevin/kevin" gives "avatar_kevin".
        if (!string.IsNullOrEmpty(def.vrm))
            return "avatar_" + System.IO.Path.GetFileNameWithoutExtension(def.vrm);
        if (!def.fullBody)
            return "look_" + (look ?? def.look);
        return "avatar_" + System.IO.Path.GetFileName(def.resource);
    }


    const string CatalogKey = "argus_catalog";
    /// <summary>
    /// Current catalog layout version; MigrateCatalog treats a missing stored version as 1.
    /// </summary>
    const int CatalogNow = 3;

    /// <summary>
    /// An entry without dances yields an empty array, so callers can iterate without a null check.
    /// </summary>
    public string[] AvatarDances => Cur.dances ?? new string[0];

    // новая позиция каталога ← v1 (-1: в v2 убран)
    static readonly int[] FromV1 = { 0, 1, 2, 6, 5, 4, 7 };
    // новая позиция каталога ← v2 (-1: убран в v3)
    static readonly int[] FromV2 = { 0, 1, 3, 4, 5, 6, 7, 8, 9, 2, -1 };

    /// <summary>
    /// Lazily parses the comma-separated stop list. Entries are trimmed and blank ones skipped, so
    /// an empty stored string gives an empty set.
    /// </summary>
    static HashSet<string> DanceOff()
    {
        if (_danceOff != null) return _danceOff;

        _danceOff = new HashSet<string>();
        var raw = PlayerPrefs.GetString(DanceOffKey, "");
        foreach (var s in raw.Split(','))
            if (!string.IsNullOrWhiteSpace(s)) _danceOff.Add(s.Trim());

        return _danceOff;
    }

    /// <summary>
    /// Any stem not in the stop list counts as enabled, including stems never seen before.
    /// </summary>
    public bool DanceOn(string stem) => !DanceOff().Contains(stem);

    /// <summary>
    /// Enabling removes the stem and always saves. Disabling is refused while the current avatar
    /// has one or fewer enabled dances. With dances a and b and b already off, turning a off
    /// returns without touching PlayerPrefs.
    /// </summary>
    public void SetDanceOn(string stem, bool on)
    {
        var off = DanceOff();
        if (on) off.Remove(stem);
        else
        {
            // последнего не выключить: без танцев мир мёртв, а не спокоен
            if (DancesOn.Length <= 1) return;
            off.Add(stem);
        }
        // The whole set is rewritten in its enumeration order and saved immediately.
        PlayerPrefs.SetString(DanceOffKey, string.Join(",", off));
        PlayerPrefs.Save();
    }

    public string[] DancesOn
    {
        get
        {
            // Filters the current avatar's dances through the shared stop list. If every one is
            // off, the full list is returned instead of an empty array. That can happen because
            // the list is shared across avatars.
            var all = AvatarDances;
            var on = new List<string>(all.Length);
            foreach (var d in all) if (DanceOn(d)) on.Add(d);
            // защита, не ветка поведения
            return on.Count > 0 ? on.ToArray() : all;
        }
    }

    /// <summary>Имя брейк-танца по стэму, либо null.</summary>
    public static string BreakName(string stem) => stem switch
    {
        "bboy1" => "Bboy 1",
        "bboy2" => "Bboy 2",
        "bboy3" => "Bboy 3",
        "gangnam" => "Gangnam",
        _ => null,
    };

    /// <summary>Название танца для меню; неизвестный стэм — как есть.</summary>
    public static string DanceName(string stem) => stem switch
    {
        "dance_combo" => "Связка",
        "bboy1" => "Брейк",
        "bboy2" => "Брейк 2",
        "bboy3" => "Брейк на голове",
        "gangnam" => "Gangnam Style",
        "dance" => "Грация",
        "dance2" => "Хип-хоп руками",
        "dance3" => "Хип-хоп",
        "dance4" => "Хип-хоп короткий",
        "DanceGraceful" => "Грация",
        "HipHopArms" => "Хип-хоп руками",
        "HipHop" => "Хип-хоп",
        "HipHop5" => "Хип-хоп короткий",
        _ => stem,
    };

    /// <summary>
    /// Keyed by catalog index, so MovePerAvatarKeys must move it whenever indexes shift.
    /// </summary>
    static string LookKey(int avatar) => "argus_look2_" + avatar;

    public Look[] LooksAvailable => Cur.looks;

    bool CodeLook => CurrentLook == Look.Code;

    /// <summary>Сетка неона (NeonGrid) и Code — wire-рендер поверх меша.</summary>
    static bool HasWire(Look look) =>
        look == Look.NeonGrid || look == Look.Code;

    bool WhiteGlowLook => CurrentLook == Look.WhiteGlow;

    bool NeonGridLook => CurrentLook == Look.NeonGrid;

    public bool FemaleAvatar => Cur.female;

    public bool MedicalCrossOn { get; private set; }

    /// <summary>
    /// Persists first, then refreshes. SetThirdEye calls the same RefreshMedicalCross, so both
    /// overlays are updated in one place.
    /// </summary>
    public void SetMedicalCross(bool on)
    {
        MedicalCrossOn = on;
        PlayerPrefs.SetInt(CrossKey, on ? 1 : 0);
        PlayerPrefs.Save();
        RefreshMedicalCross();
    }

    public bool ThirdEyeOn { get; private set; }

    public void SetThirdEye(bool on)
    {
        ThirdEyeOn = on;
        PlayerPrefs.SetInt(EyeKey, on ? 1 : 0);
        PlayerPrefs.Save();
        RefreshMedicalCross();
    }

    /// <summary>
    /// The stored int is cast to Look and kept only if the avatar lists it in looks. An avatar
    /// without Code that has Code stored falls back to its default look.
    /// </summary>
    Look StoredLook(int avatar)
    {
        var def = Def(avatar);
        var look = (Look) PlayerPrefs.GetInt(LookKey(avatar), (int) def.look);
        return Array.IndexOf(def.looks, look) < 0 ? def.look : look;
    }

    /// <summary>
    /// Any look except Original and White counts as futuristic. The look is saved for the current
    /// avatar before any rebuild. Only a change into or out of Original rebuilds the model.
    /// Otherwise the wire is started when needed and no build is already pending, the wire shader
    /// is swapped, and overlays are refreshed.
    /// </summary>
    public void SetLook(Look look)
    {
        bool wasOriginal = CurrentLook == Look.Original;
        CurrentLook = look;
        futuristic = look != Look.Original && look != Look.White;
        showWire = HasWire(look);
        PlayerPrefs.SetInt(LookKey(AvatarIndex), (int) look);
        PlayerPrefs.Save();
        if (wasOriginal != (look == Look.Original)) { Rebuild(); return; }
        // Срез в полёте: доехал бы — доделал, нет — починит следующий заход.
        if (showWire && _wireSmr == null && !_wirePending) BuildWire();
        if (_wireMat != null) _wireMat.shader = WireShader();
        RefreshMedicalCross();
    }

    /// <summary>
    /// Runs only while the stored version is below 3. A v1 index passes through FromV1 and then
    /// FromV2; a v2 index passes only through FromV2. A position mapped to -1 becomes 1, and
    /// out-of-range indexes are left unchanged. For example, v1 index 3 becomes FromV1[3]=6 and
    /// then FromV2[6]=7, and v2 index 10 becomes 1.
    /// </summary>
    static void MigrateCatalog()
    {
        int cat = PlayerPrefs.GetInt(CatalogKey, 1);
        if (cat >= CatalogNow) return;

        int old = PlayerPrefs.GetInt(AvatarKey, 0);
        int now = old;
        if (cat < 2 && now >= 0 && now < FromV1.Length) now = FromV1[now];

        if (cat < 3)
        {
            // Per-avatar keys are moved only when the stored version is exactly 2.
            if (cat == 2) MovePerAvatarKeys(FromV2);
            if (now >= 0 && now < FromV2.Length)
                now = FromV2[now] < 0 ? 1 : FromV2[now];
        }

        if (now != old)
        {
            PlayerPrefs.SetInt(AvatarKey, now);
            Debug.Log($"[IxmeroFace] каталог обновлён: аватар {old} → {now}");
        }

        // The version is written even when the index did not change, so the migration runs once.
        PlayerPrefs.SetInt(CatalogKey, CatalogNow);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Всё, что привязано к НОМЕРУ. map[старая] = новая; все источники читаются
    /// до записи, иначе цепочка сдвигов (2→3, 3→4, …) читала бы свои же копии.
    /// </summary>
    static void MovePerAvatarKeys(int[] map)
    {
        // A missing source key deletes the target, so an absent setting moves as absent instead of
        // leaving the target's previous value behind. Writes wait until every source is read.
        var writes = new List<Action>();
        // Captures presence and value now and queues the write, so no move can read a key that
        // another move has already overwritten.
        void MoveStr(string from, string to)
        {
            bool has = PlayerPrefs.HasKey(from); string v = PlayerPrefs.GetString(from);
            writes.Add(() => { if (has) PlayerPrefs.SetString(to, v); else PlayerPrefs.DeleteKey(to); });
        }
        void MoveInt(string from, string to)
        {
            bool has = PlayerPrefs.HasKey(from); int v = PlayerPrefs.GetInt(from);
            writes.Add(() => { if (has) PlayerPrefs.SetInt(to, v); else PlayerPrefs.DeleteKey(to); });
        }

        // Slot i moves to slot map[i]. Dropped slots (-1) and slots that keep their position are
        // skipped. With FromV2, 2→3 and 3→4 both read their old values before either write lands.
        for (int i = 0; i < map.Length; i++)
        {
            int s = map[i];
            if (s < 0 || s == i) continue;
            MoveInt(LookKey(i), LookKey(s));
            MoveStr(OutfitKeyV1(i), OutfitKeyV1(s));
            foreach (var kind in Wardrobe.Kinds)
                MoveStr(OutfitKey(i, kind), OutfitKey(s, kind));
            // Tint keys carry the garment name, so only the destination avatar's garment names are
            // looked up and moved.
            foreach (var g in Wardrobe.Items(Avatars[s].resource))
                MoveStr(OutfitTintKey(i) + "_" + g.name, OutfitTintKey(s) + "_" + g.name);
            MoveStr(BodyTintKey(i), BodyTintKey(s));
            MoveInt(LightKey(i), LightKey(s));
        }
        // All queued writes run after every source has been read.
        foreach (var write in writes) write();
        // Slots past the current catalog length lose their look, outfit, body-tint and light keys
        // once the moves are done.
        for (int i = Avatars.Length; i < map.Length; i++)
        {
            PlayerPrefs.DeleteKey(LookKey(i));
            PlayerPrefs.DeleteKey(OutfitKeyV1(i));
            foreach (var kind in Wardrobe.Kinds)
                PlayerPrefs.DeleteKey(OutfitKey(i, kind));
            PlayerPrefs.DeleteKey(BodyTintKey(i));
            PlayerPrefs.DeleteKey(LightKey(i));
        }
    }

    static string OutfitKey(int avatar, string kind) =>
        "argus_outfit_" + avatar + "_" + kind;

    /// <summary>Старый ключ — раньше была одна вещь на аватара, без типа.</summary>
    static string OutfitKeyV1(int avatar) => "argus_outfit_" + avatar;

    static string OutfitTintKey(int avatar) => "argus_outfit_tint_" + avatar;


    /// <summary>
    /// Свои VRM не участвуют: их наряд — сам файл.
    /// </summary>
    public Garment[] Outfits => string.IsNullOrEmpty(Cur.vrm)
        ? Wardrobe.Items(Cur.resource) : System.Array.Empty<Garment>();

    /// <summary>Имя надетой вещи этого типа, либо "". Сброс — (kind, "").</summary>
    public string Outfit(string kind) => _wardrobe.Worn(kind);

    /// <summary>
    /// An unknown garment gives white. The stored hex has no '#', so one is added before parsing. A
    /// missing or unparsable value falls back to the garment's own tint.
    /// </summary>
    public Color OutfitTint(string item)
    {
        var g = Wardrobe.Find(Cur.resource, item);
        if (g == null) return Color.white;
        var hex = PlayerPrefs.GetString(OutfitTintKey(AvatarIndex) + "_" + item, "");
        return !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString("#" + hex, out var c)
            ? c : g.tint;
    }

    /// <summary>
    /// Only an entry whose resource is exactly "kevin/kevin" allows body recoloring.
    /// </summary>
    public static bool BodyTintable(AvatarDef def) => def.resource == "kevin/kevin";

    public bool BodyTintableNow => BodyTintable(Cur);

    static string BodyTintKey(int avatar) => "argus_body_tint_" + avatar;


    public Color BodyTint
    {
        get
        {
            // An empty or invalid stored hex falls back to BodyOwn.
            return ColorUtility.TryParseHtmlString("#" + PlayerPrefs.GetString(BodyTintKey(AvatarIndex), ""), out var c) ? c : BodyOwn;
        }
    }

    public void SetBodyTint(Color c)
    {
        // Stored as RGB hex only, so alpha is not kept.
        PlayerPrefs.SetString(BodyTintKey(AvatarIndex), ColorUtility.ToHtmlStringRGB(c));
        PlayerPrefs.Save();
        ApplyBodyTint();
    }

    /// <summary>
    /// Skipped for non-tintable avatars or when no model exists. Only renderers named CC_Base_Body
    /// are touched, inactive ones included. Reading materials gives that renderer its own material
    /// instances.
    /// </summary>
    void ApplyBodyTint()
    {
        if (!BodyTintableNow || _model == null) return;
        var c = BodyTint;
        foreach (var smr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr.name == "CC_Base_Body")
                foreach (var m in smr.materials) m.SetColor("_BaseColor", c);
        }
    }

    /// <summary>
    /// Одеть вещь её родного типа, цвет оттенка сохраняется. Вещи других
    /// типов, что с ней не сочетаются, снимаются или заменяются.
    /// </summary>
    public bool SetOutfit(string kind, string item)
    {
        // An empty or null item empties the slot. If Wear fails, the method returns false and
        // PlayerPrefs is left unchanged. The item's saved tint is reused, and a null transform is
        // passed when there is no model.
        if (string.IsNullOrEmpty(item)) _wardrobe.TakeOff(kind);
        else if (!_wardrobe.Wear(_model != null ? _model.transform : null,
                                 Cur.resource, item, OutfitTint(item))) return false;
        PlayerPrefs.SetString(OutfitKey(AvatarIndex, kind), item ?? "");
        PlayerPrefs.Save();
        // Runs after saving, because each displaced slot is changed through SetOutfit and is
        // therefore saved as well.
        Unclash(kind, item);
        return true;
    }

    /// <summary>
    /// For each other slot whose worn item is Apart from the new one: an add-on slot is simply
    /// emptied. Other slots get the first garment of that kind that does not clash, or are emptied
    /// if none exists. A replacement goes through SetOutfit, which unclashes again from that
    /// garment.
    /// </summary>
    void Unclash(string kind, string item)
    {
        var it = Wardrobe.Find(Cur.resource, item);
        if (it == null) return;
        foreach (var other in Wardrobe.Kinds)
        {
            if (other == kind) continue;
            var worn = _wardrobe.Worn(other);
            if (string.IsNullOrEmpty(worn) || !Wardrobe.Apart(it, Wardrobe.Find(Cur.resource, worn)))
                continue;

            var repl = "";
            if (!Wardrobe.AddOn(other, Outfits))
                foreach (var g in Outfits)
                    if (Wardrobe.KindOf(g) == other && !Wardrobe.Apart(it, g))
                    { repl = g.name; break; }
            SetOutfit(other, repl);
        }
    }

    /// <summary>
    /// Перекраска остаётся той же вещью.
    /// </summary>
    public void SetOutfitTint(string kind, Color c)
    {
        // Nothing happens for an empty slot. The tint is stored per garment name, so the same
        // garment keeps its color if worn again later, and it is re-worn at once with the new
        // color.
        var it = _wardrobe.Worn(kind);
        if (string.IsNullOrEmpty(it)) return;
        PlayerPrefs.SetString(OutfitTintKey(AvatarIndex) + "_" + it,
                              ColorUtility.ToHtmlStringRGB(c));
        PlayerPrefs.Save();
        _wardrobe.Wear(_model != null ? _model.transform : null, Cur.resource, it, c);
    }

    /// <summary>
    /// VRM avatars are skipped entirely. _model must already exist, since its transform is used
    /// without a check. The old single-item key is migrated before slots are read, so a migrated
    /// garment is worn in the same pass. A stored name this model lacks is deleted.
    /// </summary>
    void WearStored()
    {
        if (!string.IsNullOrEmpty(Cur.vrm)) return;
        ApplyBodyTint();
        MigrateOutfit();
        Wardrobe.HideNativeGlasses(_model.transform, Cur.resource);

        foreach (var kind in Wardrobe.Kinds)
        {
            var key = PlayerPrefs.GetString(OutfitKey(AvatarIndex, kind), "");
            if (string.IsNullOrEmpty(key)) continue;
            if (Wardrobe.Find(Cur.resource, key) == null)
            { // вещи нет у этой модели — тихий очист
                PlayerPrefs.DeleteKey(OutfitKey(AvatarIndex, kind));
                PlayerPrefs.Save();
                continue;
            }
            _wardrobe.Wear(_model.transform, Cur.resource, key, OutfitTint(key));
        }

        var all = Outfits;
        // Пустой тип со стартовой вещью — одеваем стартовую, если она не
        // конфликтует с надетым, иначе первую подходящую.
        foreach (var kind in Wardrobe.Kinds)
        {
            // A slot is treated as filled if it is worn, if it is Cloth while a top or bottom is
            // worn, or if it is a top or bottom while Cloth is worn.
            if (!string.IsNullOrEmpty(_wardrobe.Worn(kind))) continue;
            // Cloth and top/bottom take each other off, so a slot whose counterpart is worn is not empty.
            if (kind == Wardrobe.Cloth ? (_wardrobe.Worn(Wardrobe.Top) + _wardrobe.Worn(Wardrobe.Bottom)).Length > 0
                : (kind == Wardrobe.Top || kind == Wardrobe.Bottom) && _wardrobe.Worn(Wardrobe.Cloth).Length > 0) continue;

            // Only kinds that have a starter garment are filled automatically.
            Garment starter = null;
            foreach (var g in all)
                if (Wardrobe.KindOf(g) == kind && g.starter) { starter = g; break; }
            if (starter == null) continue;

            // The starter is chosen if it clashes with nothing worn; otherwise the first
            // compatible garment of that kind in Outfits order is used. These picks are not
            // written to PlayerPrefs, so they are chosen again on each load until the user sets
            // the slot.
            Garment pick = null;
            foreach (var g in all)
            {
                if (Wardrobe.KindOf(g) != kind) continue;

                bool clean = true;
                foreach (var other in Wardrobe.Kinds)
                    if (other != kind &&
                        Wardrobe.Apart(g, Wardrobe.Find(Cur.resource, _wardrobe.Worn(other))))
                        { clean = false; break; }
                if (!clean) continue;

                if (g == starter) { pick = g; break; }
                if (pick == null) pick = g;
            }
            if (pick != null)
                _wardrobe.Wear(_model.transform, Cur.resource, pick.name, OutfitTint(pick.name));
        }
    }

    /// <summary>Старый ключ без типа → ключ по типу вещи.</summary>
    void MigrateOutfit()
    {
        // The untyped key is always deleted. The garment is saved under its kind only if this
        // model still has it, and that write replaces any value already stored for that kind.
        var old = PlayerPrefs.GetString(OutfitKeyV1(AvatarIndex), "");
        if (string.IsNullOrEmpty(old)) return;
        PlayerPrefs.DeleteKey(OutfitKeyV1(AvatarIndex));
        var g = Wardrobe.Find(Cur.resource, old);
        if (g != null) PlayerPrefs.SetString(OutfitKey(AvatarIndex, Wardrobe.KindOf(g)), old);
        PlayerPrefs.Save();
    }

    public bool SetAvatar(int index)
    {
        // Wraps in both directions: with 10 entries, -1 becomes 9 and 10 becomes 0.
        index = (index % Avatars.Length + Avatars.Length) % Avatars.Length;
        // VRM entries skip the Resources check. A missing FBX logs a warning and returns false
        // without changing AvatarIndex or any preference.
        var def = Avatars[index];
        // Пришелец — VRM с диска снаружи, не в Assets/Resources.
        if (string.IsNullOrEmpty(def.vrm) && Resources.Load<GameObject>(def.resource) == null)
        {
            Debug.LogWarning($"[IxmeroFace] аватара «{def.label}» нет на диске: " +
                      $"положи {def.resource}.fbx в Assets/Models/Resources/");
            return false;
        }

        // Persists the index, restores that avatar's stored look, and derives futuristic and
        // showWire the same way SetLook does before rebuilding.
        AvatarIndex = index;
        modelResource = def.resource;
        PlayerPrefs.SetInt(AvatarKey, index);
        PlayerPrefs.Save();
        CurrentLook = StoredLook(index);
        futuristic = CurrentLook != Look.Original && CurrentLook != Look.White;
        showWire = HasWire(CurrentLook);
        Rebuild();
        return true;
    }

    /// <summary>
    /// Переключатель аватаров: модель подгружается асинхронно, затем
    /// пересобирается; done — только при успехе.
    /// </summary>
    public void SwitchAvatar(int index, Action done = null)
    {
        // A newer switch cancels a running one, and the cancelled switch's done callback never
        // runs.
        if (_switchCo != null) StopCoroutine(_switchCo);
        _switchCo = StartCoroutine(SwitchRoutine(index, done));
    }

    /// <summary>
    /// FBX entries are loaded asynchronously first. On failure the handle is cleared and done is
    /// not called. _heldModel keeps a reference to the loaded asset. _sliceNext is set only around
    /// SetAvatar and is cleared in finally even if SetAvatar throws.
    /// </summary>
    IEnumerator SwitchRoutine(int index, Action done)
    {
        index = (index % Avatars.Length + Avatars.Length) % Avatars.Length;
        var def = Avatars[index];
        // Пришелец — VRM грузится не здесь.
        if (string.IsNullOrEmpty(def.vrm))
        {
            var req = Resources.LoadAsync<GameObject>(def.resource);
            while (!req.isDone) yield return null;

            if (req.asset == null)
            {
                Debug.LogWarning($"[IxmeroFace] аватара «{def.label}» нет на диске: " +
                          $"положи {def.resource}.fbx в Assets/Models/Resources/");
                _switchCo = null;
                yield break;
            }
            _heldModel = req.asset;
        }

        _sliceNext = true;
        bool ok;
        try { ok = SetAvatar(index); }
        finally { _sliceNext = false; }

        _switchCo = null;
        if (ok) done?.Invoke();
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame. Detaching first keeps the object out of
    /// hierarchy searches made later in the same frame.
    /// </summary>
    static void Kill(GameObject go)
    {
        if (go == null) return;
        // Отцепить сразу, а не в конце кадра.
        go.transform.SetParent(null, false);
        Destroy(go);
    }

    /// <summary>
    /// Non-null while a SwitchRoutine is running; cleared on every exit path of that routine.
    /// </summary>
    Coroutine _switchCo;
    bool _sliceNext;
    UnityEngine.Object _heldModel;

    [Tooltip("Демо-разговор дёргает челюсть (рот открывается). Пока оцениваем ВИД — держим выкл, рот закрыт. Включим с настоящим липсинком.")]
    public bool demoTalk;
    const float FarJawGain = 1.45f;
    const float FarLipGain = 1.25f;
    [Tooltip("Состояние экрана. Ставит ChatUI, здесь видно для отладки.")]
    public Stage stage;
    [Tooltip("Жестикуляция руками и указание на текст. Выключено Олегу 2026-07-31: руки просто опущены, вернём клипами Mixamo.")]
    public bool handGestures;
    [Tooltip("Поворот камеры вокруг головы: тащи 0→360, лицо само выедет")]
    [Range(0f, 360f)]
    public float camYaw;
    [Tooltip("Наклон камеры: + смотрит СВЕРХУ, − снизу")]
    [Range(-80f, 80f)]
    public float camPitch;
    [Tooltip("Оборотов силуэта за трансформацию. 0 = не крутить — вращение Олегу забраковал (2026-07-30, «уродливо крутится»), тело теперь собирается частицами.")]
    public float spinTurns;
    float _walkKeep;
    [Tooltip("НАКЛОН среза шеи, градусы. 0 = ровный горизонтальный срез. ПЛЮС = спереди срез ВЫШЕ (горло убрано сразу под подбородком), сзади ниже — шеи не видно. МИНУС = наоборот. Наклон считается от направления лица (по глазам), НЕ от камеры. Крутится прямо в Play.")]
    [Range(-60f, 60f)]
    public float neckTilt;

    const float WireGlowHead = 0.6f;
    const float WireGlowBody = 0.16f;
    const float RimDimHead = 1f;
    const float RimDimBody = 0.3f;
    const float BloomThreshHead = 0.5f;
    const float BloomThreshBody = 1.05f;
    const float DotGlowHead = 1.6f;
    const float DotGlowBody = 0.8f;

    /// <summary>
    /// Null-checked by the tint and outfit setters, but WearStored uses it directly.
    /// </summary>
    GameObject _model;
    SkinnedMeshRenderer _faceSmr;
    Renderer _boundsRef;
    Transform _head;
    Quaternion _headBaseRot;
    float _headRefY;
    Transform _jawBone;
    Quaternion _jawBaseRot;
    Transform _lUpperArm;
    Transform _rUpperArm;
    Quaternion _lArmBase;
    Quaternion _rArmBase;
    Transform _lForearm;
    Transform _rForearm;
    Quaternion _lForeBase;
    Quaternion _rForeBase;
    Transform _lHand;
    Transform _rHand;
    Transform _lMid;
    Transform _lIndex;
    Transform _lPinky;
    Transform _rMid;
    Transform _rIndex;
    Transform _rPinky;

    SearchGlobe _globe;
    float _globeW;
    float _globeRadius;
    Vector3 _globeAt;
    const bool SearchGlobeOn = false;

    float _clipFeetY;
    float _clipTopY;
    SkinnedMeshRenderer _wireSmr;
    Material _wireMat;
    int[] _wireToFace;
    GameObject _medicalCross;
    GameObject _thirdEye;
    Quaternion _medicalCrossHeadRotation;
    Vector3 _medicalCrossHeadPosition;
    Bloom _bloom;
    Bounds _eyesB;
    bool _hasEyes;
    string[] _accKeys;

    float[] _exprW;
    int _exprIdx;
    float _exprTimer;
    float _exprHold;
    bool _exprPause;
    float _emoteLeft;
    const float EmoteTail = 2f;
    bool _emoteMomentary;
    const float LidHoldS = 1.2f;
    const float LidEaseS = 0.8f;
    const float LidCapLong = 0.25f;
    float _exprHeld;
    const float JawUnderSpeech = 0.15f;
    const float LipsUnderSpeech = 0.25f;
    const float SmileUnderSpeech = 0.7f;
    const float MouthDuckS = 0.15f;
    float _mouthDuck;
    string[] _mouthKeys;
    float[] _mouthW;
    float[] _mouthT;
    float[] _mouthRelease;
    int[][] _poseIdx;
    float[][] _poseW;
    int _poseCur;
    int _poseNext;
    float _poseBlend;
    float _visTimer;
    float _browW;
    float _speechAvg;
    float _browAccent;
    float _breathIn;
    float _silenceFor;
    bool _wasTalking;
    Vector2 _look;
    Vector2 _lookT;
    float _lookTimer;

    const float Overlap = 0.07f;
    const float OverlapMax = 0.45f;
    const int OverlapFrames = 6;

    float _blinkW;
    float _jawW;
    float _swTimer;
    float _blinkTimer;
    float _talkTimer;
    AudioSource _voice;
    ShowMusic _showMusic;
    AgentClient _net;
    Coroutine _danceRoutine;
    float _danceUntil;
    bool? _danceLightForce;
    LipSync.Track _track;
    BodyAnim _body;
    float _gestureW;
    float _blend;
    bool _morphing;
    float _edgeGlow;
    ParticleSystem _dust;

    const float SearchBlend = 0.42f;
    float _presentW;
    Texture2D[] _pack;
    const int ClosurePose = 21;
    bool _voicePaused;
    const float LoopHold = 3600f;
    string _grooveStem;
    bool _tour;
    List<string> _tourPool;
    float _tourNext;
    const float TourStepForeign = 15f;
    int _ownTurn;
    string _dancePending;
    float _bodyUntil;
    bool _picWasUp;
    float _picSlowUntil;
    float _orbitLeft;
    float _orbitLen;
    float _orbitAmp;
    bool _flickerOff;

    Transform _studio;
    Light _sceneSun;
    bool _envSaved;
    AmbientMode _envMode;
    Color _envColor;
    float _envReflect;
    DefaultReflectionMode _envReflectMode;

    /// <summary>
    /// SetLook starts BuildWire only when neither _wireSmr exists nor _wirePending is set, so two
    /// wire builds never overlap from that path.
    /// </summary>
    Coroutine _wireCo;
    bool _wirePending;
    const float WireSliceMs = 12f;
    const float DotTopCell = 0.128f;
    const float DotMinCell = 0.0004f;
    MeshRenderer _rain;
    Material _rainMat;
    Transform _lFoot;
    Transform _rFoot;
    float _stepAcc;
    int _stepLog;
    Bounds _rig;
    bool _rigSet;
    Bounds _stand;
    bool _standSet;
    Transform _hipBone;
    Vector3 _follow;
    Vector3 _hipRest;
    Vector3 _rigFollow;
    const float BodyZoom = 0.77f;
    const float BodyDrop = 0.16f;
    HashSet<string> _warnedMissing;
}
}
